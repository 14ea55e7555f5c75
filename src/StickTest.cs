/*
 * Opens a HID device, connects a virtual Xbox 360 controller through ViGEm, and forwards four
 * report bytes to its thumbstick axes while showing raw and converted values. StartTest picks and
 * opens the device, connects the controller, then starts Poll on a background thread and a 100 ms
 * UI timer. Poll writes the latest values into the debug fields; UpdateLog reads them on the UI
 * thread and rewrites the text box. ApplyStickSettings applies the per-device swap and inversion
 * flags, and StopTest tears everything down in reverse order.
 */
using Nefarius.ViGEm.Client.Targets.Xbox360;

namespace DirectInputToXInput;

public class StickTest : Form
{
    private HidSharp.HidDevice? hidDevice;
    private HidSharp.HidStream? hidStream;
    private Nefarius.ViGEm.Client.ViGEmClient? vigemClient;
    private Nefarius.ViGEm.Client.Targets.IXbox360Controller? xbox;
    private Thread? thread;
    private bool running;
    private TextBox logBox;
    private System.Windows.Forms.Timer updateTimer;
    private HidSharp.HidDevice? selectedDevice;
    
    // デバッグ用
    private ushort lastX, lastY, lastZ, lastRZ;
    /// <summary>
    /// Debug snapshot written by Poll and read by UpdateLog: raw bytes, their 16-bit scaling and
    /// the final signed axis values.
    /// </summary>
    private short lastXboxLX, lastXboxLY, lastXboxRX, lastXboxRY;
    private byte lastRawX, lastRawY, lastRawZ, lastRawRZ;
    /// <summary>
    /// readCount counts completed reads; errorCount counts timeouts as well as other read
    /// exceptions.
    /// </summary>
    private int readCount = 0;
    private int errorCount = 0;
    private byte lastReportId;
    private byte[]? lastRawData;
    private string lastRawBytes = "";

    /// <summary>
    /// A null device makes StartTest search for candidates itself; no work starts until Load.
    /// </summary>
    public StickTest(HidSharp.HidDevice? device = null)
    {
        selectedDevice = device;
        this.Text = "アナログスティックテスト";
        this.Width = 600;
        this.Height = 400;

        logBox = new TextBox
        {
            Multiline = true,
            Dock = DockStyle.Fill,
            ScrollBars = ScrollBars.Vertical,
            Font = new Font("Consolas", 9)
        };
        this.Controls.Add(logBox);

        // Redraws the log every 100 ms on the UI thread; started only once the stream and the
        // controller are ready.
        updateTimer = new System.Windows.Forms.Timer { Interval = 100 };
        updateTimer.Tick += (s, e) => UpdateLog();

        this.Load += (s, e) => StartTest();
        this.FormClosing += (s, e) => StopTest();
    }

    /// <summary>
    /// Uses the given device if it opens; otherwise it lists devices whose product name contains
    /// the fixed substring and keeps the openable one with the largest input report. Every failure
    /// path ends in a log message instead of an exception.
    /// </summary>
    private void StartTest()
    {
        try
        {
            // 指定されたデバイスがある場合はそれを使用
            if (selectedDevice != null)
            {
                if (selectedDevice.TryOpen(out hidStream))
                {
                    hidDevice = selectedDevice;
                    hidStream.ReadTimeout = 100;
                    Log($"✓ 指定されたデバイスを使用: {selectedDevice.GetProductName()}");
                    Log($"  最大入力: {selectedDevice.GetMaxInputReportLength()} bytes\n");
                }
                else
                {
                    Log("✗ 指定されたデバイスを開けませんでした");
                    return;
                }
            }
            else
            {
                // すべてのMH-Deviceインターフェースを列挙
                var devices = HidSharp.DeviceList.Local.GetHidDevices();
                // Each matching device is opened once as a test and closed again; only devices
                // that open become candidates.
                var openableDevices = new List<HidSharp.HidDevice>();
                
                Log("=== 検出されたMH-Deviceインターフェース ===");
                foreach (var dev in devices)
                {
                    try
                    {
                        if (dev.GetProductName().Contains("MH-Device", StringComparison.OrdinalIgnoreCase))
                        {
                            Log($"製品名: {dev.GetProductName()}");
                            
                            // 最大入力長は参考情報として表示のみ
                            try
                            {
                                int maxInput = dev.GetMaxInputReportLength();
                                Log($"  最大入力: {maxInput} bytes");
                            }
                            catch (Exception ex)
                            {
                                Log($"  最大入力: 取得エラー ({ex.Message})");
                            }
                            
                            Log($"  VID: 0x{dev.VendorID:X4}, PID: 0x{dev.ProductID:X4}");
                            
                            // 実際に開けるか確認
                            if (dev.TryOpen(out var testStream))
                            {
                                int actualSize = 0;
                                // A failure reading the length leaves the displayed size at 0.
                                try { actualSize = dev.GetMaxInputReportLength(); } catch { }
                                
                                Log($"  ✓ 開けました (実際のサイズ: {actualSize} bytes)");
                                testStream.Close();
                                openableDevices.Add(dev);
                            }
                            else
                            {
                                Log($"  ✗ 開けませんでした（ロック中）");
                            }
                            Log("");
                        }
                    }
                    catch (Exception ex)
                    {
                        Log($"デバイス列挙エラー: {ex.Message}");
                    }
                }

                Log($"開けたデバイス数: {openableDevices.Count}");

                // 最大入力長が最大のデバイスを選択（最も情報量が多い）
                HidSharp.HidDevice? bestDevice = null;
                // The strict comparison keeps the first candidate on a tie, and a device reporting
                // length 0 is never chosen.
                int maxSize = 0;
                foreach (var dev in openableDevices)
                {
                    int size = dev.GetMaxInputReportLength();
                    if (size > maxSize)
                    {
                        maxSize = size;
                        bestDevice = dev;
                    }
                }

                // Opened a second time here because the test stream was closed.
                if (bestDevice != null && bestDevice.TryOpen(out hidStream))
                {
                    hidDevice = bestDevice;
                    hidStream.ReadTimeout = 100;
                    Log($"\n✓ Joystickインターフェースを選択: {maxSize} bytes");
                    Log("スティックを動かしてください...\n");
                }
                else
                {
                    Log("\n✗ Joystickインターフェースを開けませんでした");
                }
            }

            // Reached on every path where no stream was opened, including right after the failure
            // message above.
            if (hidDevice == null || hidStream == null)
            {
                Log("✗ MH-Deviceが見つかりません");
                return;
            }

            // The controller is created only after a device is open, so a failed device search
            // never creates a virtual pad.
            vigemClient = new Nefarius.ViGEm.Client.ViGEmClient();
            xbox = vigemClient.CreateXbox360Controller();
            xbox.Connect();
            Log("✓ 仮想Xbox 360コントローラー接続");

            running = true;
            thread = new Thread(Poll);
            thread.Start();

            updateTimer.Start();
            Log("\nスティックを動かしてください...\n");
        }
        catch (Exception ex)
        {
            Log($"✗ エラー: {ex.Message}");
            Log($"詳細: {ex.GetType().Name}");
            if (ex.InnerException != null)
                Log($"内部エラー: {ex.InnerException.Message}");
        }
    }

    private void Poll()
    {
        var inputBuffer = new byte[64];

        // Runs until StopTest clears running; the 100 ms read timeout surfaces as
        // TimeoutException, so the loop rechecks the flag regularly.
        while (running && hidStream != null && xbox != null)
        {
            try
            {
                int bytesRead = hidStream.Read(inputBuffer, 0, inputBuffer.Length);
                readCount++;

                if (bytesRead > 0)
                {
                    // Report IDを記録
                    lastReportId = inputBuffer[0];
                    
                    // 生データを記録
                    lastRawData = new byte[bytesRead];
                    // A separate copy sized to this read, so UpdateLog indexes only bytes from the
                    // latest report.
                    Array.Copy(inputBuffer, lastRawData, bytesRead);
                    
                    // 16進数表示
                    lastRawBytes = "";
                    // Hex dump of at most the first 30 bytes, with a line break after every tenth.
                    for (int i = 0; i < Math.Min(30, bytesRead); i++)
                    {
                        lastRawBytes += $"{inputBuffer[i]:X2} ";
                        if ((i + 1) % 10 == 0) lastRawBytes += "\n";
                    }
                    
                    // Offset 13 is the highest index read, so at least 14 bytes are required;
                    // shorter reports update only the dump.
                    if (bytesRead >= 14)
                    {
                        // HIDレポートから直接読み取り（offset 7, 9, 11, 13）
                        lastRawX = inputBuffer[7];
                        lastRawY = inputBuffer[9];
                        lastRawZ = inputBuffer[11];
                        lastRawRZ = inputBuffer[13];

                        // 16ビットに拡張
                        lastX = (ushort)(lastRawX * 257);
                        // Multiplying by 257 maps 0–255 onto 0–65535: 0 gives 0, 128 gives 32896,
                        // 255 gives 65535.
                        lastY = (ushort)(lastRawY * 257);
                        lastZ = (ushort)(lastRawZ * 257);
                        lastRZ = (ushort)(lastRawRZ * 257);

                        // Xbox 360用に変換
                        lastXboxLX = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, lastX - 32768));
                        // Subtracting 32768 centres the range: raw 0 gives −32768, raw 128 gives
                        // 128, raw 255 gives 32767, all inside short. The right stick takes X from
                        // RZ and Y from Z.
                        lastXboxLY = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, lastY - 32768));
                        lastXboxRX = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, lastRZ - 32768));
                        lastXboxRY = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, lastZ - 32768));
                        
                        // デバイス設定を適用
                        if (hidDevice != null)
                        {
                            // The mapping is fetched again for every report, so each report uses
                            // whatever Load returns at that moment.
                            var deviceInfo = new DeviceInfo(hidDevice);
                            var mapping = ButtonMapping.Load(deviceInfo.GetUniqueId());
                            
                            ApplyStickSettings(ref lastXboxLX, ref lastXboxLY, mapping.LeftStick);
                            ApplyStickSettings(ref lastXboxRX, ref lastXboxRY, mapping.RightStick);
                        }

                        // The virtual controller receives the values after swap and inversion.
                        xbox.SetAxisValue(Xbox360Axis.LeftThumbX, lastXboxLX);
                        xbox.SetAxisValue(Xbox360Axis.LeftThumbY, lastXboxLY);
                        xbox.SetAxisValue(Xbox360Axis.RightThumbX, lastXboxRX);
                        xbox.SetAxisValue(Xbox360Axis.RightThumbY, lastXboxRY);
                    }
                }
            }
            catch (TimeoutException)
            {
                errorCount++;
            }
            catch (Exception ex)
            {
                // Other errors are logged and followed by a 100 ms pause so a failing read does
                // not flood the log.
                errorCount++;
                Log($"読み取りエラー: {ex.Message}");
                Thread.Sleep(100);
            }
        }
    }

    private void UpdateLog()
    {
        // Skips redraws until Poll is running and after StopTest.
        if (!running) return;

        string log = $"読み取り回数: {readCount}, エラー: {errorCount}\n";
        log += $"Report ID: 0x{lastReportId:X2}\n\n";
        
        log += "=== 生HIDデータ（16進数） ===\n";
        log += lastRawBytes + "\n";
        
        // The offset 6–11 detail needs at least 12 bytes.
        if (lastRawData != null && lastRawData.Length >= 12)
        {
            log += $"\nオフセット 6-11の詳細:\n";
            log += $"[6]={lastRawData[6]:X2} [7]={lastRawData[7]:X2} [8]={lastRawData[8]:X2} ";
            log += $"[9]={lastRawData[9]:X2} [10]={lastRawData[10]:X2} [11]={lastRawData[11]:X2}\n\n";
        }
        
        log += "=== HIDレポート（生の8ビット値） ===\n";
        log += $"X軸 (offset 7):  0x{lastRawX:X2} = {lastRawX,3} (0-255)\n";
        log += $"Y軸 (offset 9):  0x{lastRawY:X2} = {lastRawY,3} (0-255)\n";
        log += $"Z軸 (offset 11): 0x{lastRawZ:X2} = {lastRawZ,3} (0-255)\n";
        log += $"RZ軸 (offset 13): 0x{lastRawRZ:X2} = {lastRawRZ,3} (0-255)\n\n";
        
        log += "=== 16ビット拡張後 ===\n";
        log += $"X軸:  {lastX,5} (0-65535)\n";
        log += $"Y軸:  {lastY,5} (0-65535)\n";
        log += $"Z軸:  {lastZ,5} (0-65535)\n";
        log += $"RZ軸: {lastRZ,5} (0-65535)\n\n";

        log += "=== XInput変換後 ===\n";
        log += $"左スティックX: {lastXboxLX,6} (-32768 to 32767)\n";
        log += $"左スティックY: {lastXboxLY,6} (-32768 to 32767)\n";
        log += $"右スティックX: {lastXboxRX,6} (-32768 to 32767)\n";
        log += $"右スティックY: {lastXboxRY,6} (-32768 to 32767)\n\n";

        log += "スティックを動かして、オフセット6-11の値が変化するか確認";

        // Replaces the whole text on every tick, so messages appended earlier by Log are
        // overwritten by the first redraw.
        logBox.Text = log;
    }

    /// <summary>
    /// Marshals calls from the poll thread onto the UI thread with Invoke before appending.
    /// </summary>
    private void Log(string message)
    {
        if (InvokeRequired)
        {
            Invoke(() => Log(message));
            return;
        }
        logBox.AppendText(message + "\r\n");
    }

    /// <summary>
    /// Swaps first and then inverts, so the flags act on swapped values: x=1000, y=−2000 with
    /// SwapXY and InvertX gives x=2000, y=1000. Negation happens in int, so −(−32768) is 32768,
    /// which the clamp turns into 32767.
    /// </summary>
    internal static void ApplyStickSettings(ref short x, ref short y, StickSettings settings)
    {
        // X-Y入れ替え
        if (settings.SwapXY)
        {
            short temp = x;
            x = y;
            y = temp;
        }
        
        // X反転
        if (settings.InvertX)
        {
            x = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, -x));
        }
        
        // Y反転
        if (settings.InvertY)
        {
            y = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, -y));
        }
    }

    /// <summary>
    /// Stops the timer and clears the poll flag first, waits up to one second for Poll, then closes
    /// the stream, disconnects the virtual controller and disposes the client.
    /// </summary>
    private void StopTest()
    {
        running = false;
        updateTimer.Stop();
        thread?.Join(1000);
        hidStream?.Close();
        xbox?.Disconnect();
        vigemClient?.Dispose();
    }
}
