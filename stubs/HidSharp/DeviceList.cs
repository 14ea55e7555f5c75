// HidSharp パッケージの代役（MH-Device本体のないWindows以外の環境用）。
// 環境変数 HIDSHARP_DEVICES のフォルダにある NAME.device ファイルを1台のデバイスとして扱う。
namespace HidSharp;

public class DeviceList
{
    public static DeviceList Local { get; } = new DeviceList();

    // 呼ばれるたびにフォルダを読み直す（未設定ならデバイスなし）
    public IEnumerable<HidDevice> GetHidDevices()
    {
        var folder = Environment.GetEnvironmentVariable("HIDSHARP_DEVICES");
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
        {
            return new List<HidDevice>();
        }
        return Directory.GetFiles(folder, "*.device").OrderBy(f => f).Select(f => new HidDevice(f)).ToList();
    }
}
