/*
 * Gives each test a fresh temporary folder, which the stub HidSharp reads devices and reports from
 * and which also serves as the configuration home. It captures console output, where the stub pad
 * prints its reports. Add writes a .device file, Send appends a report, Remove simulates
 * unplugging, and Dispose restores the console and deletes the folder. Parallel runs are disabled
 * because the environment variables and Console.Out are shared by the whole process.
 */
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DirectInputToXInput.Tests;

// 試験ごとの代役デバイスのフォルダと設定フォルダ（利用者の設定フォルダには書かない）。
// 仮想Xbox 360コントローラーの代役が標準出力に書くレポートを集める。
internal sealed class TestDevices : IDisposable
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), "mh-dtox-test-" + Guid.NewGuid().ToString("N"));
    private readonly StringWriter output = new StringWriter();
    private readonly TextWriter originalOutput = Console.Out;

    public TestDevices()
    {
        Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable("HIDSHARP_DEVICES", folder);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(folder, "config"));
        // Construction stops here unless ApplicationData now lies inside the test folder, so
        // settings are never written to the user's own folder.
        if (!Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData).StartsWith(folder))
        {
            throw new InvalidOperationException("設定フォルダを試験用に切り替えられません");
        }
        // The writer is synchronized because the polling thread writes to it while the test reads
        // Output.
        Console.SetOut(TextWriter.Synchronized(output));
    }

    public string Output => output.ToString();

    // NAME.device を置き、そのデバイスを返す
    public HidSharp.HidDevice Add(string name, string productName = "MH-Device", int maxInputReportLength = 27)
    {
        File.WriteAllLines(Path.Combine(folder, name + ".device"), new[]
        {
            "ProductName=" + productName,
            "VendorID=0x0079",
            "ProductID=0x0006",
            $"DevicePath=\\\\?\\hid#vid_0079&pid_0006&mi_00#{name}#{{4d1e55b2-f16f-11cf-88cb-001111000030}}",
            "MaxInputReportLength=" + maxInputReportLength
        });
        return HidSharp.DeviceList.Local.GetHidDevices().Single(d => d.DevicePath.Contains("#" + name + "#"));
    }

    // NAME.device を消す（デバイスを抜く）
    public void Remove(string name)
    {
        File.Delete(Path.Combine(folder, name + ".device"));
    }

    // 入力レポート（[1..4] ボタン, [7] X, [9] Y, [11] Z, [13] RZ）を NAME.reports に追記する
    public void Send(string name, uint buttons, byte x = 0x80, byte y = 0x80, byte z = 0x80, byte rz = 0x80)
    {
        var report = new byte[27];
        // Byte 0 is set to 1, and the button bits go to bytes 1 to 4 in the same BitConverter
        // order in which Controller reads them back.
        report[0] = 1;
        BitConverter.GetBytes(buttons).CopyTo(report, 1);
        report[7] = x;
        report[9] = y;
        report[11] = z;
        report[13] = rz;
        // Each report becomes one line of space-separated hex bytes ending in a newline, which is
        // the form HidStream reads one line at a time.
        File.AppendAllText(Path.Combine(folder, name + ".reports"), BitConverter.ToString(report).Replace('-', ' ') + "\n");
    }

    // UIのメッセージを処理しながら条件が満たされるのを待つ
    public static bool WaitFor(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
            {
                return false;
            }
            // DoEvents lets WinForms timers and queued UI work run while the test thread waits,
            // for up to 10 seconds.
            Application.DoEvents();
            Thread.Sleep(10);
        }
        return true;
    }

    public static IEnumerable<Control> AllControls(Control parent)
    {
        return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(AllControls(c)));
    }

    public void Dispose()
    {
        Console.SetOut(originalOutput);
        Environment.SetEnvironmentVariable("HIDSHARP_DEVICES", null);
        Directory.Delete(folder, true);
    }
}
