/*
 * Derives a display name and a device ID that is safe to use as a file name from a HID device.
 */
namespace DirectInputToXInput;

public class DeviceInfo
{
    private readonly HidSharp.HidDevice device;

    public DeviceInfo(HidSharp.HidDevice device)
    {
        this.device = device;

        // デバイスパス \\?\hid#vid_xxxx&pid_xxxx&mi_00#<インスタンスID>#{guid} のインスタンスID部分
        var parts = device.DevicePath.Split('#');
        // With fewer than three '#'-separated parts, the whole path is used, and GetUniqueId later
        // replaces any characters it has that are invalid in file names.
        HidInstanceId = parts.Length > 2 ? parts[2] : device.DevicePath;

        try
        {
            Nickname = device.GetProductName() ?? "";
        }
        catch
        {
            // 製品名を返さないデバイス
            Nickname = "";
        }
    }

    public string HidInstanceId { get; }

    public string Nickname { get; }

    // VID・PID・インスタンスIDによるデバイス固有のID（ファイル名に使える）
    public string GetUniqueId()
    {
        // Vendor 0x1234, product 0xAB and instance 7&1 give 1234_00AB_7&1.
        var id = $"{device.VendorID:X4}_{device.ProductID:X4}_{HidInstanceId}";
        var invalid = Path.GetInvalidFileNameChars();
        return new string(id.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }
}
