/*
 * Builds a fixed-size dialog that edits one device's stick swap and inversion flags and the
 * assignment of XInput buttons to raw HID button numbers, then saves them under the device's
 * unique id. The constructor loads the mapping and wires each control to write straight into the
 * mapping field. On Load, StartListening opens a HID stream and runs Poll on a background thread.
 * A Change click stores the target name in waitingForButton, and Poll assigns the next newly
 * pressed bit, handing label and button updates back to the UI thread through Invoke. Closing the
 * form stops the thread and closes the stream.
 */
using System.Drawing;
using System.Windows.Forms;

namespace DirectInputToXInput;

public class MappingConfig : Form
{
    /// <summary>
    /// Edited in place by the checkboxes and by Poll, and replaced as a whole by the reset button;
    /// the save handler writes whichever object is current at that moment.
    /// </summary>
    private ButtonMapping mapping;
    /// <summary>
    /// Keyed by XInput button name, so UpdateLabels can refresh every "current setting" label from
    /// the mapping without rebuilding the table.
    /// </summary>
    private Dictionary<string, Label> buttonLabels = new Dictionary<string, Label>();
    private HidSharp.HidDevice? hidDevice;
    private HidSharp.HidStream? hidStream;
    private Thread? thread;
    private bool running;
    /// <summary>
    /// Button bits from the latest usable report, written only by Poll.
    /// </summary>
    private uint lastButtons;
    private HidSharp.HidDevice? selectedDevice;
    /// <summary>
    /// XInput button name waiting for a press, or null when no assignment is pending. It is set on
    /// the UI thread by ChangeButton_Click and cleared inside the Invoke callback from Poll.
    /// </summary>
    private string? waitingForButton;
    
    /// <summary>
    /// A null device gives a fresh default mapping and the plain title, makes the save button only
    /// report an error, and makes StartListening scan for a device itself.
    /// </summary>
    public MappingConfig(HidSharp.HidDevice? device = null)
    {
        selectedDevice = device;
        
        // デバイス固有の設定を読み込む
        if (device != null)
        {
            var deviceInfo = new DeviceInfo(device);
            mapping = ButtonMapping.Load(deviceInfo.GetUniqueId());
            // Uses the HID instance id when the nickname is null or empty.
            var deviceName = !string.IsNullOrEmpty(deviceInfo.Nickname) ? deviceInfo.Nickname : $"HID:{deviceInfo.HidInstanceId}";
            this.Text = "ボタンマッピング設定 - " + deviceName;
        }
        else
        {
            mapping = new ButtonMapping();
            this.Text = "ボタンマッピング設定";
        }
        
        this.Width = 500;
        this.Height = 700;
        this.FormBorderStyle = FormBorderStyle.FixedDialog;
        this.MaximizeBox = false;
        this.StartPosition = FormStartPosition.CenterScreen;
        
        // Holds both group boxes and scrolls when their contents do not fit.
        var panel = new Panel 
        { 
            Dock = DockStyle.Fill,
            AutoScroll = true,
            Padding = new Padding(10)
        };
        this.Controls.Add(panel);
        
        // スティック設定セクション
        var stickGroup = new GroupBox
        {
            Text = "スティック設定",
            Dock = DockStyle.Top,
            Height = 150,
            Padding = new Padding(10)
        };
        panel.Controls.Add(stickGroup);
        
        // A TableLayoutPanel fills cells left to right and then row by row, so the header row and
        // each stick row must add exactly four controls in this order: label, invert X, invert Y,
        // swap.
        var stickTable = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 4,
            RowCount = 4,
            Padding = new Padding(5)
        };
        stickGroup.Controls.Add(stickTable);
        stickTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
        stickTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80));
        stickTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80));
        stickTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
        
        // ヘッダー行
        stickTable.Controls.Add(new Label { Text = "", AutoSize = true });
        stickTable.Controls.Add(new Label { Text = "X反転", Font = new Font(this.Font, FontStyle.Bold), AutoSize = true });
        stickTable.Controls.Add(new Label { Text = "Y反転", Font = new Font(this.Font, FontStyle.Bold), AutoSize = true });
        stickTable.Controls.Add(new Label { Text = "X-Y入れ替え", Font = new Font(this.Font, FontStyle.Bold), AutoSize = true });
        
        // 左スティック行
        stickTable.Controls.Add(new Label { Text = "左スティック", AutoSize = true });
        var leftInvertX = new CheckBox { Checked = mapping.LeftStick.InvertX };
        // Each handler writes through the mapping field rather than a captured object, so after a
        // reset replaces mapping the same handlers update the new instance.
        leftInvertX.CheckedChanged += (s, e) => { mapping.LeftStick.InvertX = leftInvertX.Checked; };
        stickTable.Controls.Add(leftInvertX);
        var leftInvertY = new CheckBox { Checked = mapping.LeftStick.InvertY };
        leftInvertY.CheckedChanged += (s, e) => { mapping.LeftStick.InvertY = leftInvertY.Checked; };
        stickTable.Controls.Add(leftInvertY);
        var leftSwapXY = new CheckBox { Checked = mapping.LeftStick.SwapXY };
        leftSwapXY.CheckedChanged += (s, e) => { mapping.LeftStick.SwapXY = leftSwapXY.Checked; };
        stickTable.Controls.Add(leftSwapXY);
        
        // 右スティック行
        stickTable.Controls.Add(new Label { Text = "右スティック", AutoSize = true });
        var rightInvertX = new CheckBox { Checked = mapping.RightStick.InvertX };
        rightInvertX.CheckedChanged += (s, e) => { mapping.RightStick.InvertX = rightInvertX.Checked; };
        stickTable.Controls.Add(rightInvertX);
        var rightInvertY = new CheckBox { Checked = mapping.RightStick.InvertY };
        rightInvertY.CheckedChanged += (s, e) => { mapping.RightStick.InvertY = rightInvertY.Checked; };
        stickTable.Controls.Add(rightInvertY);
        var rightSwapXY = new CheckBox { Checked = mapping.RightStick.SwapXY };
        rightSwapXY.CheckedChanged += (s, e) => { mapping.RightStick.SwapXY = rightSwapXY.Checked; };
        stickTable.Controls.Add(rightSwapXY);
        
        // ボタンマッピングセクション
        var buttonGroup = new GroupBox
        {
            Text = "ボタンマッピング",
            Dock = DockStyle.Top,
            Height = 400,
            Padding = new Padding(10)
        };
        panel.Controls.Add(buttonGroup);
        
        // Three columns filled left to right: XInput name, current assignment, Change button; each
        // loop pass below adds one row.
        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            AutoSize = true,
            Padding = new Padding(5)
        };
        buttonGroup.Controls.Add(table);
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 200));
        
        // ヘッダー
        table.Controls.Add(new Label { Text = "XInputボタン", Font = new Font(this.Font, FontStyle.Bold), AutoSize = true });
        table.Controls.Add(new Label { Text = "現在の設定", Font = new Font(this.Font, FontStyle.Bold), AutoSize = true });
        table.Controls.Add(new Label { Text = "操作", Font = new Font(this.Font, FontStyle.Bold), AutoSize = true });
        
        // buttons holds the keys used in XInputToDirectInput and buttonNames the matching display
        // text; the loop pairs them by index, so both arrays must keep the same length and order.
        var buttons = new[] { "A", "B", "X", "Y", "LeftShoulder", "RightShoulder", "Back", "Start", "LeftThumb", "RightThumb", "LeftTrigger", "RightTrigger" };
        var buttonNames = new[] { "A", "B", "X", "Y", "LB", "RB", "Back", "Start", "L3", "R3", "LT", "RT" };
        
        for (int i = 0; i < buttons.Length; i++)
        {
            var xButton = buttons[i];
            var buttonName = buttonNames[i];
            
            // XInputボタン名
            var nameLabel = new Label { Text = buttonName, AutoSize = true, Anchor = AnchorStyles.Left };
            table.Controls.Add(nameLabel);
            
            // 現在の設定値
            var currentLabel = new Label 
            { 
                Text = mapping.XInputToDirectInput.ContainsKey(xButton) ? $"ボタン {mapping.XInputToDirectInput[xButton] + 1}" : "未設定",
                AutoSize = true,
                Anchor = AnchorStyles.Left
            };
            // The label shows the stored zero-based bit index plus one, so index 2 displays as
            // button 3; keeping a reference here lets UpdateLabels rewrite it later.
            buttonLabels[xButton] = currentLabel;
            table.Controls.Add(currentLabel);
            
            // 変更ボタン
            var btnChange = new Button { Text = "変更", Width = 80, Tag = xButton };
            // Tag carries the XInput key, which ChangeButton_Click reads and ResetButtonRecursive
            // matches to find this button again.
            btnChange.Click += ChangeButton_Click;
            table.Controls.Add(btnChange);
        }
        
        // ボタンパネル
        var btnPanel = new Panel { Dock = DockStyle.Bottom, Height = 50, Padding = new Padding(10) };
        this.Controls.Add(btnPanel);
        
        var btnSave = new Button { Text = "保存", Width = 100, Height = 30, Location = new Point(10, 10) };
        // Both branches set DialogResult to OK and close, so a caller sees OK even when no device
        // was selected and nothing was saved.
        btnSave.Click += (s, e) => 
        {
            if (selectedDevice != null)
            {
                var deviceInfo = new DeviceInfo(selectedDevice);
                ButtonMapping.Save(deviceInfo.GetUniqueId(), mapping);
                var deviceName = !string.IsNullOrEmpty(deviceInfo.Nickname) ? deviceInfo.Nickname : $"HID:{deviceInfo.HidInstanceId}";
                MessageBox.Show("設定を保存しました\nデバイス: " + deviceName, "保存完了", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                MessageBox.Show("デバイスが選択されていません", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            this.DialogResult = DialogResult.OK;
            this.Close();
        };
        btnPanel.Controls.Add(btnSave);
        
        var btnCancel = new Button { Text = "キャンセル", Width = 100, Height = 30, Location = new Point(120, 10) };
        btnCancel.Click += (s, e) => { this.DialogResult = DialogResult.Cancel; this.Close(); };
        btnPanel.Controls.Add(btnCancel);
        
        var btnReset = new Button { Text = "デフォルトに戻す", Width = 120, Height = 30, Location = new Point(230, 10) };
        // Replaces the whole mapping with a default instance, then resyncs labels and checkboxes
        // from it. Setting Checked raises CheckedChanged only when the value changes, and that
        // handler writes the same default value back.
        btnReset.Click += (s, e) => 
        {
            if (MessageBox.Show("デフォルト設定に戻しますか？", "確認", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                mapping = new ButtonMapping();
                UpdateLabels();
                leftInvertX.Checked = mapping.LeftStick.InvertX;
                leftInvertY.Checked = mapping.LeftStick.InvertY;
                leftSwapXY.Checked = mapping.LeftStick.SwapXY;
                rightInvertX.Checked = mapping.RightStick.InvertX;
                rightInvertY.Checked = mapping.RightStick.InvertY;
                rightSwapXY.Checked = mapping.RightStick.SwapXY;
            }
        };
        btnPanel.Controls.Add(btnReset);
        
        // 入力監視開始
        this.Load += (s, e) => StartListening();
        // Listening starts on Load, once the window handle exists for Poll's Invoke calls;
        // FormClosing stops the thread and closes the stream whichever button closed the form.
        this.FormClosing += (s, e) => StopListening();
    }
    
    /// <summary>
    /// Only arms the assignment; the mapping changes later in Poll when a fresh press arrives. The
    /// button stays disabled with the prompt text until ResetButton restores it.
    /// </summary>
    private void ChangeButton_Click(object? sender, EventArgs e)
    {
        if (sender is Button btn && btn.Tag is string xButton)
        {
            waitingForButton = xButton;
            btn.Text = "押してください...";
            btn.Enabled = false;
        }
    }
    
    /// <summary>
    /// Shows "未設定" for keys with no entry; called after a Poll assignment and after a reset.
    /// </summary>
    private void UpdateLabels()
    {
        foreach (var kvp in buttonLabels)
        {
            kvp.Value.Text = mapping.XInputToDirectInput.ContainsKey(kvp.Key) 
                ? $"ボタン {mapping.XInputToDirectInput[kvp.Key] + 1}" 
                : "未設定";
        }
    }
    
    private void ResetButton(string xButton)
    {
        // 認識中の表示を元に戻す
        ResetButtonRecursive(this, xButton);
    }
    
    /// <summary>
    /// Walks the control tree depth-first for the button whose Tag equals xButton and restores its
    /// text and enabled state; the return ends only the level where the match was found.
    /// </summary>
    private void ResetButtonRecursive(Control parent, string xButton)
    {
        foreach (Control control in parent.Controls)
        {
            if (control is Button btn && btn.Tag is string tag && tag == xButton)
            {
                btn.Text = "変更";
                btn.Enabled = true;
                return;
            }
            if (control.HasChildren)
            {
                ResetButtonRecursive(control, xButton);
            }
        }
    }
    
    /// <summary>
    /// With a given device only that device is tried; otherwise the first device whose product name
    /// contains the fixed substring and that opens is used. The 100 ms read timeout makes Read in
    /// Poll give up regularly so the loop can see running turn false. The thread starts only when
    /// both device and stream are set, and any exception is swallowed, leaving the dialog usable
    /// without live input.
    /// </summary>
    private void StartListening()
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
                }
            }
            else
            {
                // フォールバック: 最初に見つかったデバイスを使用
                var devices = HidSharp.DeviceList.Local.GetHidDevices();
                foreach (var device in devices)
                {
                    try
                    {
                        if (device.GetProductName().Contains("MH-Device", StringComparison.OrdinalIgnoreCase))
                        {
                            if (device.TryOpen(out hidStream))
                            {
                                hidDevice = device;
                                hidStream.ReadTimeout = 100;
                                break;
                            }
                        }
                    }
                    catch { }
                }
            }
            
            if (hidDevice != null && hidStream != null)
            {
                running = true;
                thread = new Thread(Poll);
                thread.Start();
            }
        }
        catch { }
    }
    
    /// <summary>
    /// Reads reports in a loop and compares each button word with the previous one to detect
    /// presses.
    /// </summary>
    private void Poll()
    {
        var inputBuffer = new byte[64];
        uint prevButtons = 0;
        
        while (running && hidStream != null)
        {
            try
            {
                // A timeout throws TimeoutException, which is ignored so the loop rechecks
                // running; any other exception ends polling for the rest of the form's life.
                int bytesRead = hidStream.Read(inputBuffer, 0, inputBuffer.Length);
                
                // Only reports of at least six bytes are used; byte 0 is skipped and bytes 1 to 4
                // give the 32 button bits in the machine's byte order.
                if (bytesRead >= 6)
                {
                    lastButtons = BitConverter.ToUInt32(inputBuffer, 1);
                    
                    // ボタン割り当て待機中
                    if (waitingForButton != null)
                    {
                        // Example: previous 0b0001 and current 0b0101 give 0b0100, so a button
                        // already held when Change was clicked is not assigned; only a fresh press
                        // counts.
                        uint newButtons = lastButtons & ~prevButtons; // 新しく押されたボタン
                        
                        if (newButtons != 0)
                        {
                            // 最初に押されたボタンを割り当て
                            for (int i = 0; i < 32; i++)
                            {
                                // The lowest set bit wins when several appear in one report; bit 2
                                // is stored as 2 and shown as button 3.
                                if ((newButtons & (1u << i)) != 0)
                                {
                                    // Copied to a local so the Invoke callback still has the name
                                    // after the field is cleared inside it.
                                    string xButton = waitingForButton;
                                    mapping.XInputToDirectInput[xButton] = i;
                                    // Invoke blocks this thread until the UI runs the callback, so
                                    // waitingForButton is already null when the next report is
                                    // read and the same press cannot be assigned twice.
                                    Invoke(() => 
                                    {
                                        UpdateLabels();
                                        ResetButton(xButton);
                                        waitingForButton = null;
                                    });
                                    break;
                                }
                            }
                        }
                    }
                    
                    // Updated on every usable report, pending or not, so the edge check always
                    // compares consecutive reports.
                    prevButtons = lastButtons;
                }
            }
            catch (TimeoutException) { }
            catch { break; }
        }
    }
    
    /// <summary>
    /// Clears running first so Poll exits at its next check, waits up to one second for it, then
    /// closes the stream.
    /// </summary>
    private void StopListening()
    {
        running = false;
        thread?.Join(1000);
        hidStream?.Close();
    }
}
