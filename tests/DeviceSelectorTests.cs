/*
 * Puts a keyboard-sized interface, a device with another product name and one MH-Device joystick
 * in the test folder. It then checks that the selector lists only the joystick, and that OK closes
 * the dialog only once an item is selected, returning that device.
 */
using Xunit;

namespace DirectInputToXInput.Tests;

public class DeviceSelectorTests
{
    [Fact]
    public void ListsJoystickInterfaces_AndOkNeedsAChoice()
    {
        using var devices = new TestDevices();
        devices.Add("keyboard", maxInputReportLength: 8);
        devices.Add("mouse", productName: "Other Device");
        var joystick = devices.Add("pad1");
        using var selector = new DeviceSelector();
        selector.Show();
        var list = TestDevices.AllControls(selector).OfType<ListBox>().Single();
        var ok = TestDevices.AllControls(selector).OfType<Button>().Single(b => b.Text == "OK");

        Assert.Equal(new object[] { "MH-Device" }, list.Items.Cast<object>());
        ok.PerformClick();
        Assert.Equal(DialogResult.None, selector.DialogResult);
        Assert.True(selector.Visible);

        list.SelectedIndex = 0;
        ok.PerformClick();
        Assert.Equal(DialogResult.OK, selector.DialogResult);
        Assert.Equal(joystick.DevicePath, selector.SelectedDevice?.DevicePath);
    }
}
