/*
 * Checks that a StickTest form logs the raw bytes and the converted stick values, and that closing
 * it disconnects the pad.
 */
using Xunit;

namespace DirectInputToXInput.Tests;

public class StickTestTests
{
    [Fact]
    public void ShowsRawBytesAndConvertedSticks()
    {
        using var devices = new TestDevices();
        var device = devices.Add("pad1");
        var form = new StickTest(device);
        form.Show();
        var log = TestDevices.AllControls(form).OfType<TextBox>().Single();
        devices.Send("pad1", 0, x: 0x10, y: 0x20, z: 0x30, rz: 0x40);

        // 0x30 at offset 11 becomes 48*257-32768 = -20432 as right-stick Y, and 0x10 at offset 7
        // becomes -28656 as left X.
        Assert.True(TestDevices.WaitFor(() => log.Text.Contains("右スティックY: -20432")), log.Text);
        Assert.Contains("01 00 00 00 00 00 00 10 00 20", log.Text);
        Assert.Contains("左スティックX: -28656", log.Text);
        form.Close();
        Assert.Contains("切断", devices.Output);
    }
}
