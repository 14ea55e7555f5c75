/*
 * Checks that Controller applies the mapping saved for the chosen device, and that Start throws
 * when only a keyboard-sized interface exists.
 */
using Xunit;

namespace DirectInputToXInput.Tests;

public class ControllerTests
{
    [Fact]
    public void Start_TurnsReportIntoPadReportWithDeviceMapping()
    {
        using var devices = new TestDevices();
        var device = devices.Add("pad1");
        var mapping = new ButtonMapping();
        mapping.XInputToDirectInput["A"] = 12;
        mapping.LeftStick.SwapXY = true;
        mapping.LeftStick.InvertY = true;
        ButtonMapping.Save(new DeviceInfo(device).GetUniqueId(), mapping);

        var controller = new Controller();
        controller.Start(device);
        // ボタン13 → A、ボタン8 → RT、左スティックは入れ替えてY反転
        devices.Send("pad1", (1u << 12) | (1u << 7), x: 0xFF, y: 0x00, z: 0x40);

        // Left X gets 0xFF, giving 32767, and Y gets 0x00, giving -32768. Swapping gives -32768
        // and 32767, and inverting Y gives -32767. RX is the default 0x80, giving 128, and RY is
        // 0x40, giving 64*257-32768 = -16320.
        Assert.True(TestDevices.WaitFor(() => devices.Output.Contains("[A] LT=0 RT=255 LX=-32768 LY=-32767 RX=128 RY=-16320")), devices.Output);
        controller.Dispose();
        Assert.Contains("切断", devices.Output);
    }

    [Fact]
    public void Start_WithoutJoystickInterface_Throws()
    {
        using var devices = new TestDevices();
        devices.Add("keyboard", maxInputReportLength: 8);

        Assert.Throws<InvalidOperationException>(() => new Controller().Start(null));
    }
}
