/*
 * Drives the MappingConfig form against stub devices. One test captures a new button for B from a
 * sent report and saves it, checking that only that device's stored mapping changes. The other
 * test checks that resetting to defaults unticks a stick check box. Modal message boxes are
 * answered by WinForms timers that fire while the clicked handler waits.
 */
using Xunit;

namespace DirectInputToXInput.Tests;

public class MappingConfigTests
{
    [Fact]
    public void ChangeThenPressedButton_IsSavedForThatDeviceOnly()
    {
        using var devices = new TestDevices();
        var device = devices.Add("pad1");
        var other = devices.Add("pad2");
        using var form = new MappingConfig(device);
        form.Show();

        var change = TestDevices.AllControls(form).OfType<Button>().Single(b => "B".Equals(b.Tag));
        change.PerformClick();
        // The test takes the Change button's text reading 変更 as the sign that the press of bit 9
        // was captured.
        devices.Send("pad1", 1u << 9);
        Assert.True(TestDevices.WaitFor(() => change.Text == "変更"));

        // 保存後の確認メッセージを閉じる
        using var closer = new System.Windows.Forms.Timer { Interval = 100 };
        // The confirmation box shown by Save is modal, so PerformClick below returns only after
        // this timer closes every form other than the mapping form.
        closer.Tick += (s, e) => Application.OpenForms.Cast<Form>().Where(f => f != form).ToList().ForEach(f => f.Close());
        closer.Start();
        TestDevices.AllControls(form).OfType<Button>().Single(b => b.Text == "保存").PerformClick();

        Assert.Equal(DialogResult.OK, form.DialogResult);
        Assert.Equal(9, ButtonMapping.Load(new DeviceInfo(device).GetUniqueId()).XInputToDirectInput["B"]);
        // pad2 keeps 1 for B, which the test treats as the default, showing that the save was
        // keyed by pad1's unique id alone.
        Assert.Equal(1, ButtonMapping.Load(new DeviceInfo(other).GetUniqueId()).XInputToDirectInput["B"]);
    }

    [Fact]
    public void ResetToDefaults_AlsoClearsStickCheckBoxes()
    {
        using var devices = new TestDevices();
        using var form = new MappingConfig(devices.Add("pad1"));
        form.Show();
        var invertX = TestDevices.AllControls(form).OfType<CheckBox>().First();
        invertX.Checked = true;

        // 確認に「はい」（最初のボタン）で答える
        using var yes = new System.Windows.Forms.Timer { Interval = 100 };
        // Clicks the first button of every other open form, which answers the reset confirmation
        // with yes.
        yes.Tick += (s, e) => Application.OpenForms.Cast<Form>().Where(f => f != form).ToList().ForEach(f => TestDevices.AllControls(f).OfType<Button>().First().PerformClick());
        yes.Start();
        TestDevices.AllControls(form).OfType<Button>().Single(b => b.Text == "デフォルトに戻す").PerformClick();

        Assert.False(invertX.Checked);
    }
}
