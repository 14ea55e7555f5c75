/*
 * Runs TrayApp against stub devices and watches its start/stop menu item, which is reached through
 * the private tray field by reflection. The tests check auto-start on the last saved device,
 * stopping when that device is unplugged, and recovery after a start that fails. SaveAutoStart
 * writes the settings that make TrayApp convert the saved device without any click.
 */
using Xunit;

namespace DirectInputToXInput.Tests;

public class TrayAppTests
{
    [Fact]
    public void AutoStart_ConvertsLastDeviceUntilStopped()
    {
        using var devices = new TestDevices();
        devices.Add("pad1");
        SaveAutoStart(devices.Add("pad2"));

        var startStop = StartStopItem(new TrayApp(), out var tray);
        // 前回のデバイス（pad2）だけが変換される
        devices.Send("pad1", 1u << 1);
        devices.Send("pad2", 1u << 0);

        Assert.True(TestDevices.WaitFor(() => devices.Output.Contains("[A] ")), devices.Output);
        Assert.DoesNotContain("[B] ", devices.Output);
        Assert.Equal("X-INPUTを停止", startStop.Text);
        startStop.PerformClick();
        Assert.Contains("切断", devices.Output);
        Assert.Equal("X-INPUTを開始", startStop.Text);
        tray.Visible = false;
    }

    [Fact]
    public void Unplugged_StopsConversion()
    {
        using var devices = new TestDevices();
        SaveAutoStart(devices.Add("pad1"));
        var startStop = StartStopItem(new TrayApp(), out var tray);
        devices.Send("pad1", 1u << 0);
        Assert.True(TestDevices.WaitFor(() => devices.Output.Contains("[A] ")), devices.Output);

        // Deleting the .device file makes the stub Read throw IOException, which ends Controller's
        // polling and raises Failed; the test then waits for the menu to read 開始.
        devices.Remove("pad1");

        Assert.True(TestDevices.WaitFor(() => startStop.Text == "X-INPUTを開始"), devices.Output);
        Assert.Contains("切断", devices.Output);
        tray.Visible = false;
    }

    [Fact]
    public void FailedStart_NextClickStartsAgain()
    {
        using var devices = new TestDevices();
        devices.Add("pad1");
        var startStop = StartStopItem(new TrayApp(), out var tray);
        // 選んだデバイスをOKの前に抜く。エラーは閉じ、次のクリックで選択が（空で）また出るかを見る
        var selectedAgain = false;
        using var answer = new System.Windows.Forms.Timer { Interval = 100 };
        // The timer answers every dialog. A form whose list has entries gets its first item
        // chosen, the device removed and OK clicked. Any other form, such as the error box or an
        // empty selector, is closed.
        answer.Tick += (s, e) =>
        {
            foreach (var form in Application.OpenForms.Cast<Form>().ToList())
            {
                var list = TestDevices.AllControls(form).OfType<ListBox>().SingleOrDefault();
                if (list != null && list.Items.Count > 0)
                {
                    list.SelectedIndex = 0;
                    devices.Remove("pad1");
                    TestDevices.AllControls(form).OfType<Button>().Single(b => b.Text == "OK").PerformClick();
                }
                else
                {
                    // A selector with an empty list means the selection dialog came back on the
                    // second click, after pad1 was removed.
                    selectedAgain |= list != null;
                    form.Close();
                }
            }
        };
        answer.Start();

        // Each click blocks on its modal dialogs until the timer has closed them.
        startStop.PerformClick();
        startStop.PerformClick();

        Assert.True(selectedAgain);
        Assert.Equal("X-INPUTを開始", startStop.Text);
        tray.Visible = false;
    }

    private static void SaveAutoStart(HidSharp.HidDevice last)
    {
        new AppSettings
        {
            AutoStart = true,
            LastDeviceVendorId = last.VendorID,
            LastDeviceProductId = last.ProductID,
            LastDeviceUniqueId = new DeviceInfo(last).GetUniqueId()
        }.Save();
    }

    private static ToolStripMenuItem StartStopItem(TrayApp app, out NotifyIcon tray)
    {
        tray = (NotifyIcon)typeof(TrayApp).GetField("tray", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(app)!;
        return tray.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().Single(i => i.Text.StartsWith("X-INPUTを"));
    }
}
