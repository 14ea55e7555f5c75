/*
 * Dialog that lists the connected MH-Device joystick interfaces and hands the chosen one back
 * through SelectedDevice with DialogResult.OK, while Cancel closes with DialogResult.Cancel and
 * leaves SelectedDevice null. The device list is scanned once in the constructor, so a device
 * plugged in later needs a new dialog. FindDevices is internal and can also be called without
 * showing the dialog.
 */
namespace DirectInputToXInput;

public class DeviceSelector : Form
{
    private List<HidSharp.HidDevice> devices;
    private ListBox deviceList;
    private Label messageLabel;

    public HidSharp.HidDevice? SelectedDevice { get; private set; }

    public DeviceSelector()
    {
        this.Text = "デバイス選択";
        this.Width = 400;
        this.Height = 300;
        this.FormBorderStyle = FormBorderStyle.FixedDialog;
        this.MaximizeBox = false;
        this.StartPosition = FormStartPosition.CenterScreen;

        // デバイス一覧（表示名はニックネーム、なければHIDインスタンスID）
        devices = FindDevices();
        deviceList = new ListBox { Dock = DockStyle.Fill };
        foreach (var device in devices)
        {
            var info = new DeviceInfo(device);
            // Items are added in the same order as devices, which lets the OK handler map
            // SelectedIndex straight back to a device.
            deviceList.Items.Add(!string.IsNullOrEmpty(info.Nickname) ? info.Nickname : $"HID:{info.HidInstanceId}");
        }
        this.Controls.Add(deviceList);

        messageLabel = new Label
        {
            Text = devices.Count == 0 ? "MH-Deviceが見つかりません" : "使用するデバイスを選択してください",
            Dock = DockStyle.Top,
            Height = 30
        };
        this.Controls.Add(messageLabel);

        // ボタンパネル
        var btnPanel = new Panel { Dock = DockStyle.Bottom, Height = 50, Padding = new Padding(10) };
        this.Controls.Add(btnPanel);

        var btnOk = new Button { Text = "OK", Width = 100, Height = 30, Location = new Point(10, 10) };
        btnOk.Click += (s, e) =>
        {
            // With nothing selected, the dialog stays open and only the message changes.
            if (deviceList.SelectedIndex < 0)
            {
                messageLabel.Text = "デバイスが選択されていません";
                return;
            }
            SelectedDevice = devices[deviceList.SelectedIndex];
            this.DialogResult = DialogResult.OK;
            this.Close();
        };
        btnPanel.Controls.Add(btnOk);

        var btnCancel = new Button { Text = "キャンセル", Width = 100, Height = 30, Location = new Point(120, 10) };
        btnCancel.Click += (s, e) => { this.DialogResult = DialogResult.Cancel; this.Close(); };
        btnPanel.Controls.Add(btnCancel);
    }

    // MH-Deviceのジョイスティックインターフェース（最大入力レポート25バイト以上）を列挙
    internal static List<HidSharp.HidDevice> FindDevices()
    {
        var found = new List<HidSharp.HidDevice>();
        foreach (var device in HidSharp.DeviceList.Local.GetHidDevices())
        {
            try
            {
                // Any exception while querying a device skips only that device, including a null
                // product name that reaches Contains.
                if (device.GetProductName().Contains("MH-Device", StringComparison.OrdinalIgnoreCase) &&
                    device.GetMaxInputReportLength() >= 25)
                {
                    found.Add(device);
                }
            }
            catch
            {
                continue;
            }
        }
        return found;
    }
}
