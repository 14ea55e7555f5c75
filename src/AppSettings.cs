/*
 * Keeps app-wide settings, auto start and the last device's vendor, product and unique IDs, as
 * indented JSON in settings.json under the per-user app data folder, whose path ButtonMapping also
 * builds on.
 */
using Newtonsoft.Json;

namespace DirectInputToXInput;

public class AppSettings
{
    public bool AutoStart { get; set; }
    public int LastDeviceVendorId { get; set; }
    public int LastDeviceProductId { get; set; }
    public string LastDeviceUniqueId { get; set; } = "";

    // 設定フォルダ（%APPDATA%\MH-DtoX）
    internal static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MH-DtoX");

    private static string FilePath => Path.Combine(Folder, "settings.json");

    public static AppSettings Load()
    {
        try
        {
            // A file holding just the JSON literal null deserializes to null, so the ?? gives
            // defaults in that case too.
            return JsonConvert.DeserializeObject<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
        }
        catch
        {
            // ファイルがない、または読めない場合は既定値
            return new AppSettings();
        }
    }

    public void Save()
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(FilePath, JsonConvert.SerializeObject(this, Formatting.Indented));
    }
}
