// HidSharp パッケージの代役（MH-Device本体のないWindows以外の環境用）。
// NAME.device の key=value 行がデバイスの情報、NAME.reports に追記された行が入力レポートになる。
namespace HidSharp;

public class HidDevice
{
    private readonly string deviceFile;
    private readonly Dictionary<string, string> values = new Dictionary<string, string>();

    internal HidDevice(string deviceFile)
    {
        this.deviceFile = deviceFile;
        foreach (var line in File.ReadAllLines(deviceFile))
        {
            var pair = line.Split(new[] { '=' }, 2);
            if (pair.Length == 2 && !line.TrimStart().StartsWith("#"))
            {
                values[pair[0].Trim()] = pair[1].Trim();
            }
        }
    }

    public int VendorID => Number("VendorID");

    public int ProductID => Number("ProductID");

    public string DevicePath => values["DevicePath"];

    public string GetProductName() => values["ProductName"];

    public int GetMaxInputReportLength() => Number("MaxInputReportLength");

    // .device ファイルが消えていれば（抜かれたデバイス）開けない
    public bool TryOpen(out HidStream stream)
    {
        stream = new HidStream(Path.ChangeExtension(deviceFile, ".reports"));
        return File.Exists(deviceFile);
    }

    /// <summary>
    /// A key missing from the .device file throws KeyNotFoundException here, whereas real HidSharp
    /// reads these values from the operating system's device information.
    /// </summary>
    private int Number(string key)
    {
        var value = values[key];
        return value.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? Convert.ToInt32(value.Substring(2), 16) : int.Parse(value);
    }
}
