// ViGEmバスドライバとそのクライアント（Nefarius.ViGEm.Client パッケージ）の代役（Windows以外の環境用）。
// 送られたレポートが前回と違えば、押されたボタンと LT, RT, LX, LY, RX, RY を1行で標準出力に書く。
using Nefarius.ViGEm.Client.Targets.Xbox360;

namespace Nefarius.ViGEm.Client.Targets;

public interface IXbox360Controller
{
    bool AutoSubmitReport { get; set; }

    void Connect();

    void Disconnect();

    void SetButtonState(Xbox360Button button, bool pressed);

    void SetAxisValue(Xbox360Axis axis, short value);

    void SetSliderValue(Xbox360Slider slider, byte value);

    void SubmitReport();
}

internal class Xbox360Controller : IXbox360Controller
{
    private static int count;
    private readonly int number = Interlocked.Increment(ref count);
    private readonly SortedSet<string> pressedButtons = new SortedSet<string>();
    private readonly Dictionary<string, int> values = new Dictionary<string, int>
    {
        { "LT", 0 }, { "RT", 0 }, { "LX", 0 }, { "LY", 0 }, { "RX", 0 }, { "RY", 0 }
    };
    private string? lastReport;
    private bool connected;

    public bool AutoSubmitReport { get; set; } = true;

    public void Connect()
    {
        connected = true;
        // Connecting only sets a flag and prints a line, whereas the real client plugs a virtual
        // pad into the ViGEm bus driver.
        Console.WriteLine($"ViGEm: Xbox 360 #{number} 接続");
    }

    public void Disconnect()
    {
        if (connected)
        {
            connected = false;
            Console.WriteLine($"ViGEm: Xbox 360 #{number} 切断");
        }
    }

    public void SetButtonState(Xbox360Button button, bool pressed)
    {
        if (pressed)
        {
            pressedButtons.Add(button.Name);
        }
        else
        {
            pressedButtons.Remove(button.Name);
        }
        Changed();
    }

    public void SetAxisValue(Xbox360Axis axis, short value)
    {
        values[axis.Name] = value;
        Changed();
    }

    public void SetSliderValue(Xbox360Slider slider, byte value)
    {
        values[slider.Name] = value;
        Changed();
    }

    public void SubmitReport()
    {
        var report = $"[{string.Join(" ", pressedButtons)}] " + string.Join(" ", values.Select(v => $"{v.Key}={v.Value}"));
        if (report != lastReport)
        {
            lastReport = report;
            Console.WriteLine($"ViGEm: Xbox 360 #{number} {report}");
        }
    }

    private void Changed()
    {
        if (AutoSubmitReport)
        {
            SubmitReport();
        }
    }
}
