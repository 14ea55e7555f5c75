/*
 * Stores, for each device unique ID, which zero-based DirectInput button each Xbox button name
 * reads from, plus invert and swap flags for each stick, as one indented JSON file in a mappings
 * folder under AppSettings.Folder. Load returns the defaults on any read or parse error, and Save
 * creates the folder before writing.
 */
using Newtonsoft.Json;

namespace DirectInputToXInput;

public class ButtonMapping
{
    // XInputボタン名 → DirectInputボタン番号（0始まり）
    public Dictionary<string, int> XInputToDirectInput { get; set; } = new Dictionary<string, int>
    {
        { "A", 0 },
        { "B", 1 },
        { "X", 2 },
        { "Y", 3 },
        { "LeftShoulder", 4 },
        { "RightShoulder", 5 },
        { "LeftTrigger", 6 },
        { "RightTrigger", 7 },
        { "Back", 8 },
        { "Start", 9 },
        { "LeftThumb", 10 },
        { "RightThumb", 11 }
    };

    public StickSettings LeftStick { get; set; } = new StickSettings();
    public StickSettings RightStick { get; set; } = new StickSettings();

    // デバイスごとに1ファイル（%APPDATA%\MH-DtoX\mappings\<デバイスID>.json）
    private static string FilePath(string uniqueId) => Path.Combine(AppSettings.Folder, "mappings", uniqueId + ".json");

    public static ButtonMapping Load(string uniqueId)
    {
        try
        {
            // By default Newtonsoft reuses the existing dictionary and merges the file's entries
            // into it, so a button missing from the saved file keeps its default number.
            return JsonConvert.DeserializeObject<ButtonMapping>(File.ReadAllText(FilePath(uniqueId))) ?? new ButtonMapping();
        }
        catch
        {
            // 保存された設定がなければデフォルト
            return new ButtonMapping();
        }
    }

    public static void Save(string uniqueId, ButtonMapping mapping)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath(uniqueId))!);
        File.WriteAllText(FilePath(uniqueId), JsonConvert.SerializeObject(mapping, Formatting.Indented));
    }
}
