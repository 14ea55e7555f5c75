// ViGEmバスドライバとそのクライアント（Nefarius.ViGEm.Client パッケージ）の代役（Windows以外の環境用）。
// 仮想Xbox 360コントローラーのボタン、軸、トリガー（使われるものだけ）。
namespace Nefarius.ViGEm.Client.Targets.Xbox360;

/// <summary>
/// Each button here carries only a name, while the real Xbox360Button also holds the bit value it
/// sets in the report's button field.
/// </summary>
public class Xbox360Button
{
    public static readonly Xbox360Button A = new Xbox360Button("A");
    public static readonly Xbox360Button B = new Xbox360Button("B");
    public static readonly Xbox360Button X = new Xbox360Button("X");
    public static readonly Xbox360Button Y = new Xbox360Button("Y");
    public static readonly Xbox360Button LeftShoulder = new Xbox360Button("LeftShoulder");
    public static readonly Xbox360Button RightShoulder = new Xbox360Button("RightShoulder");
    public static readonly Xbox360Button Back = new Xbox360Button("Back");
    public static readonly Xbox360Button Start = new Xbox360Button("Start");
    public static readonly Xbox360Button LeftThumb = new Xbox360Button("LeftThumb");
    public static readonly Xbox360Button RightThumb = new Xbox360Button("RightThumb");

    private Xbox360Button(string name)
    {
        Name = name;
    }

    public string Name { get; }
}

public class Xbox360Axis
{
    public static readonly Xbox360Axis LeftThumbX = new Xbox360Axis("LX");
    public static readonly Xbox360Axis LeftThumbY = new Xbox360Axis("LY");
    public static readonly Xbox360Axis RightThumbX = new Xbox360Axis("RX");
    public static readonly Xbox360Axis RightThumbY = new Xbox360Axis("RY");

    private Xbox360Axis(string name)
    {
        Name = name;
    }

    public string Name { get; }
}

public class Xbox360Slider
{
    public static readonly Xbox360Slider LeftTrigger = new Xbox360Slider("LT");
    public static readonly Xbox360Slider RightTrigger = new Xbox360Slider("RT");

    private Xbox360Slider(string name)
    {
        Name = name;
    }

    public string Name { get; }
}
