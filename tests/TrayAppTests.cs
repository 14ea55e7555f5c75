using Xunit;

namespace DirectInputToXInput.Tests;

public class TrayAppTests
{
    [Fact]
    public void AutoStart_ConvertsLastDeviceUntilStopped()
    {
        using var devices = new TestDevices();
        devices.Add("pad1");
        var last = devices.Add("pad2");
        var settings = new AppSettings
        {
            AutoStart = true,
            LastDeviceVendorId = last.VendorID,
            LastDeviceProductId = last.ProductID,
            LastDeviceUniqueId = new DeviceInfo(last).GetUniqueId()
        };
        settings.Save();

        var app = new TrayApp();
        var tray = (NotifyIcon)typeof(TrayApp).GetField("tray", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(app)!;
        var startStop = tray.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().Single(i => i.Text.StartsWith("X-INPUTを"));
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
}
