/*
 * Turns HID joystick input reports into a virtual Xbox 360 pad through the ViGEm client. Start
 * opens the device, loads that device's mapping, connects the pad and starts Poll on a background
 * thread. Poll decodes each report into buttons, triggers and sticks, and submits one pad report
 * per HID report. Dispose stops the loop and releases the stream and the pad. Errors other than
 * read timeouts end polling and are passed to Failed.
 */
using Nefarius.ViGEm.Client.Targets.Xbox360;

namespace DirectInputToXInput;

// MH-DeviceのHIDレポートを仮想Xbox 360コントローラーに変換する
public class Controller : IDisposable
{
    private static readonly Dictionary<string, Xbox360Button> xboxButtons = new Dictionary<string, Xbox360Button>
    {
        { "A", Xbox360Button.A },
        { "B", Xbox360Button.B },
        { "X", Xbox360Button.X },
        { "Y", Xbox360Button.Y },
        { "LeftShoulder", Xbox360Button.LeftShoulder },
        { "RightShoulder", Xbox360Button.RightShoulder },
        { "Back", Xbox360Button.Back },
        { "Start", Xbox360Button.Start },
        { "LeftThumb", Xbox360Button.LeftThumb },
        { "RightThumb", Xbox360Button.RightThumb }
    };

    /// <summary>
    /// Triggers are driven as digital inputs: a mapped bit gives 255 when it is set and 0 when it
    /// is clear.
    /// </summary>
    private static readonly Dictionary<string, Xbox360Slider> xboxSliders = new Dictionary<string, Xbox360Slider>
    {
        { "LeftTrigger", Xbox360Slider.LeftTrigger },
        { "RightTrigger", Xbox360Slider.RightTrigger }
    };

    private HidSharp.HidStream? hidStream;
    private Nefarius.ViGEm.Client.ViGEmClient? vigemClient;
    private Nefarius.ViGEm.Client.Targets.IXbox360Controller? xbox;
    private ButtonMapping mapping = new ButtonMapping();
    private Thread? thread;
    private bool running;

    public HidSharp.HidDevice? CurrentDevice { get; private set; }

    // 読み取りやレポートの送信に失敗して変換が止まったときに、変換のスレッドから呼ばれる
    public event Action<Exception>? Failed;

    public void Start(HidSharp.HidDevice? device)
    {
        // 指定がなければ最初に見つかったジョイスティックインターフェースを使用
        device ??= DeviceSelector.FindDevices().FirstOrDefault() ?? throw new InvalidOperationException("MH-Deviceが見つかりません");
        if (!device.TryOpen(out var stream))
        {
            throw new InvalidOperationException("デバイスを開けませんでした");
        }
        hidStream = stream;
        // Read then returns every 100 ms even with no input, so Poll sees running go false well
        // within the one-second Join in Dispose.
        hidStream.ReadTimeout = 100;
        CurrentDevice = device;

        // デバイス固有のマッピングを読み込む
        mapping = ButtonMapping.Load(new DeviceInfo(device).GetUniqueId());

        vigemClient = new Nefarius.ViGEm.Client.ViGEmClient();
        xbox = vigemClient.CreateXbox360Controller();
        // With auto-submit off, the several Set calls in one Poll pass are sent together by the
        // single SubmitReport at the end of that pass.
        xbox.AutoSubmitReport = false;
        xbox.Connect();

        running = true;
        thread = new Thread(Poll) { IsBackground = true };
        thread.Start();
    }

    private void Poll()
    {
        var inputBuffer = new byte[64];

        while (running && hidStream != null && xbox != null)
        {
            try
            {
                int bytesRead = hidStream.Read(inputBuffer, 0, inputBuffer.Length);
                // Bytes up to offset 13 are read below, so shorter reports are dropped.
                if (bytesRead < 14)
                {
                    continue;
                }

                // ボタン（DirectInputボタン i = ビット i）とトリガー
                uint buttons = BitConverter.ToUInt32(inputBuffer, 1);
                foreach (var kvp in mapping.XInputToDirectInput)
                {
                    // Each mapping value is a bit index into the button word taken from bytes 1 to
                    // 4; for example, a value of 12 tests 0x1000.
                    bool pressed = (buttons & (1u << kvp.Value)) != 0;
                    if (xboxButtons.TryGetValue(kvp.Key, out var button))
                    {
                        xbox.SetButtonState(button, pressed);
                    }
                    else if (xboxSliders.TryGetValue(kvp.Key, out var slider))
                    {
                        xbox.SetSliderValue(slider, (byte)(pressed ? 255 : 0));
                    }
                }

                // スティック（offset 7, 9, 11, 13 を16ビットに拡張してXbox 360用に変換）
                short lx = ToAxis(inputBuffer[7]);
                short ly = ToAxis(inputBuffer[9]);
                short rx = ToAxis(inputBuffer[13]);
                short ry = ToAxis(inputBuffer[11]);
                StickTest.ApplyStickSettings(ref lx, ref ly, mapping.LeftStick);
                StickTest.ApplyStickSettings(ref rx, ref ry, mapping.RightStick);
                xbox.SetAxisValue(Xbox360Axis.LeftThumbX, lx);
                xbox.SetAxisValue(Xbox360Axis.LeftThumbY, ly);
                xbox.SetAxisValue(Xbox360Axis.RightThumbX, rx);
                xbox.SetAxisValue(Xbox360Axis.RightThumbY, ry);

                xbox.SubmitReport();
            }
            catch (TimeoutException) { }
            catch (Exception ex)
            {
                // Handlers run on this polling thread. After this the loop ends, but the stream
                // and the pad stay open until Dispose.
                Failed?.Invoke(ex);
                break;
            }
        }
    }

    private static short ToAxis(byte raw)
    {
        // Multiplying by 257 spreads 0..255 over 0..65535, and subtracting 32768 centres the
        // range. So 0 gives -32768, 255 gives 32767, and 0x80 gives 128, which leaves a centred
        // stick slightly off zero.
        return (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, raw * 257 - 32768));
    }

    public void Dispose()
    {
        running = false;
        // Joining first lets the loop stop before its stream is closed; if it has not stopped
        // after a second, closing goes ahead anyway.
        thread?.Join(1000);
        hidStream?.Close();
        xbox?.Disconnect();
        vigemClient?.Dispose();
    }
}
