/*
 * Runs the app as a tray icon whose context menu starts and stops a Controller for a chosen HID
 * device, opens the mapping, stick-test and version dialogs, toggles auto-start, and exits. The
 * controller field holds the running state: null means stopped, ToggleController is the only place
 * that creates one, and the start/stop text and device entry are kept in step with it. Each
 * successful start saves the device's vendor, product and unique ID in AppSettings. TryAutoStart
 * reads those at construction to reconnect without prompting. A Failed event from the running
 * controller is posted back to the captured synchronization context and stops it as a silent
 * toggle followed by an error balloon.
 */
namespace DirectInputToXInput;

public class TrayApp : ApplicationContext
{
    private NotifyIcon tray;
    /// <summary>
    /// Null while stopped; every handler below checks it to decide between the start and stop
    /// paths.
    /// </summary>
    private Controller? controller;
    private AppSettings settings;
    private ToolStripMenuItem autoStartItem;
    private ToolStripMenuItem startStopItem;
    private ToolStripMenuItem deviceInfoItem;

    public TrayApp()
    {
        // 設定を読み込み
        settings = AppSettings.Load();
        
        // アイコンを読み込み
        Icon? appIcon = null;
        // Any exception while loading either icon source is swallowed, leaving appIcon null so the
        // tray falls back to SystemIcons.Application.
        try
        {
            // 埋め込みリソースから読み込みを試みる
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            var resourceName = "DirectInputToXInput.app.ico";
            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream != null)
                {
                    appIcon = new Icon(stream);
                }
            }
            
            // 埋め込みリソースから読み込めない場合は、ファイルシステムから読み込みを試みる
            if (appIcon == null)
            {
                // Only tried when the embedded resource is absent, so a file next to the
                // executable is the second choice.
                var iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app.ico");
                if (File.Exists(iconPath))
                {
                    appIcon = new Icon(iconPath);
                }
            }
        }
        catch
        {
            // アイコンの読み込みに失敗した場合はデフォルトアイコンを使用
        }
        
        tray = new NotifyIcon()
        {
            Icon = appIcon ?? SystemIcons.Application,
            Text = "MH-DtoX",
            Visible = true,
            ContextMenuStrip = new ContextMenuStrip()
        };

        // 左クリックでもメニューを表示
        tray.MouseClick += (s, e) => {
            if (e.Button == MouseButtons.Left)
            {
                // ShowContextMenu is a non-public NotifyIcon method found by reflection; if it is
                // not found, method is null and a left click does nothing.
                var method = typeof(NotifyIcon).GetMethod("ShowContextMenu", 
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                method?.Invoke(tray, null);
            }
        };

        // Hidden and disabled until a start succeeds; it only displays the current device name.
        deviceInfoItem = new ToolStripMenuItem("デバイス: なし")
        {
            Enabled = false,
            Visible = false
        };
        tray.ContextMenuStrip.Items.Add(deviceInfoItem);
        tray.ContextMenuStrip.Items.Add(new ToolStripSeparator());

        startStopItem = new ToolStripMenuItem("X-INPUTを開始");
        startStopItem.Click += (s, e) => 
        {
            // Starting always asks for a device first; cancelling or getting no SelectedDevice
            // leaves the app stopped.
            if (controller == null)
            {
                var deviceSelector = new DeviceSelector();
                if (deviceSelector.ShowDialog() == DialogResult.OK && deviceSelector.SelectedDevice != null)
                {
                    ToggleController(deviceSelector.SelectedDevice);
                }
                // キャンセルされた場合は何もしない
            }
            else
            {
                // A click while running stops the controller, with a balloon.
                ToggleController(showNotification: true);
            }
        };
        tray.ContextMenuStrip.Items.Add(startStopItem);
        tray.ContextMenuStrip.Items.Add(new ToolStripSeparator());

        tray.ContextMenuStrip.Items.Add("ボタンマッピング設定", null, (s, e) => 
        {
            // コントローラーが動いていない場合は、デバイスを選択
            HidSharp.HidDevice? deviceToUse = controller?.CurrentDevice;
            // While running, the mapping dialog uses the active device; otherwise the user picks
            // one, and cancelling aborts without opening the dialog.
            if (deviceToUse == null)
            {
                var deviceSelector = new DeviceSelector();
                if (deviceSelector.ShowDialog() == DialogResult.OK && deviceSelector.SelectedDevice != null)
                {
                    deviceToUse = deviceSelector.SelectedDevice;
                }
                else
                {
                    // キャンセルされた場合は何もしない
                    return;
                }
            }
            
            var configForm = new MappingConfig(deviceToUse);
            // When the mapping is saved while running, the controller is stopped directly rather
            // than through ToggleController, so no stop balloon appears. The user must start again
            // for the new mapping to apply.
            if (configForm.ShowDialog() == DialogResult.OK && controller != null)
            {
                // 設定を変更した場合は、停止して再開始が必要であることを通知
                controller.Dispose();
                controller = null;
                startStopItem.Text = "X-INPUTを開始";
                deviceInfoItem.Text = "デバイス: なし";
                deviceInfoItem.Visible = false;
                MessageBox.Show("マッピングを反映するには「X-INPUTを開始」を押してください", "設定完了", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        });

        // アナログスティックテスト（動作中のデバイスがなければStickTestが自分で選ぶ）
        tray.ContextMenuStrip.Items.Add("スティックテスト", null, (s, e) =>
        {
            // Passes null when stopped.
            new StickTest(controller?.CurrentDevice).ShowDialog();
        });

        tray.ContextMenuStrip.Items.Add(new ToolStripSeparator());
        
        // 自動起動チェックボックス
        autoStartItem = new ToolStripMenuItem("自動でX-INPUTを開始")
        {
            CheckOnClick = true,
            Checked = settings.AutoStart
        };
        // CheckOnClick flips Checked before this runs, and each change is saved right away to the
        // current settings object.
        autoStartItem.CheckedChanged += (s, e) =>
        {
            settings.AutoStart = autoStartItem.Checked;
            settings.Save();
        };
        tray.ContextMenuStrip.Items.Add(autoStartItem);
        
        tray.ContextMenuStrip.Items.Add(new ToolStripSeparator());

        // バージョン情報メニュー
        tray.ContextMenuStrip.Items.Add("バージョン情報", null, (s, e) =>
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            var version = assembly.GetName().Version;
            // Shows Major.Minor.Build, or 1.0.0 when the assembly has no version.
            var versionString = version != null ? $"{version.Major}.{version.Minor}.{version.Build}" : "1.0.0";
            
            var message = $"MH-DtoX\n" +
                         $"バージョン: {versionString}" +
                         $"\nMH-Device DirectInput to XInput Convertern";
            
            MessageBox.Show(message, "バージョン情報", MessageBoxButtons.OK, MessageBoxIcon.Information);
        });

        tray.ContextMenuStrip.Items.Add(new ToolStripSeparator());

        tray.ContextMenuStrip.Items.Add("終了", null, (s, e) =>
        {
            // Disposes any running controller and hides the icon before ending the message loop.
            controller?.Dispose();
            tray.Visible = false;
            Application.Exit();
        });
        
        // 自動起動が有効で前回のデバイスが記録されていれば開始する
        if (settings.AutoStart && settings.LastDeviceVendorId != 0 && settings.LastDeviceProductId != 0)
        {
            TryAutoStart();
        }
        else
        {
            tray.ShowBalloonTip(2000, "起動", "X-INPUTを開始をクリックしてください。", ToolTipIcon.Info);
        }
    }

    // X-INPUT開始の切り替え(showNotificationがデフォルトでtrue)
    private void ToggleController(HidSharp.HidDevice? selectedDevice = null, bool showNotification = true)
    {
        if (controller == null)
        {
            try
            {
                // The new controller is assigned before Start, so the catch below can dispose it
                // if Start throws.
                controller = new Controller();
                // 変換が途中で止まったら（デバイスが抜かれたなど）停止の状態に戻して知らせる
                var started = controller;
                // The context is captured on the calling thread so the Failed handler's menu and
                // tray updates are posted back to it.
                var ui = SynchronizationContext.Current;
                started.Failed += ex => ui.Post(_ =>
                {
                    // Ignores a failure from an earlier controller that has already been stopped
                    // or replaced. Only the one still held in the field is toggled off.
                    if (controller == started)
                    {
                        // With controller non-null this takes the stop branch without its balloon;
                        // the error balloon that follows replaces it.
                        ToggleController(showNotification: false);
                        tray.ShowBalloonTip(2000, "エラー", $"X-INPUTが停止しました: {ex.Message}", ToolTipIcon.Error);
                    }
                }, null);
                controller.Start(selectedDevice);
                startStopItem.Text = "X-INPUTを停止";
                
                // デバイス情報を表示
                if (controller.CurrentDevice != null)
                {
                    var info = new DeviceInfo(controller.CurrentDevice);
                    // Falls back to HID:<instance id> when the device has no nickname.
                    var displayName = !string.IsNullOrEmpty(info.Nickname) 
                        ? info.Nickname 
                        : $"HID:{info.HidInstanceId}";
                    deviceInfoItem.Text = $"デバイス: {displayName}";
                    deviceInfoItem.Visible = true;
                    
                    // 最後に使用したデバイスを保存
                    settings = AppSettings.Load();
                    settings.LastDeviceVendorId = controller.CurrentDevice.VendorID;
                    settings.LastDeviceProductId = controller.CurrentDevice.ProductID;
                    settings.LastDeviceUniqueId = info.GetUniqueId();
                    settings.Save();
                }
                
                if (showNotification)
                {
                    tray.ShowBalloonTip(2000, "起動", "X-INPUTを開始しました", ToolTipIcon.Info);
                }
            }
            catch (Exception ex)
            {
                // 開始できなかったコントローラーは破棄し、次のクリックで開始からやり直す
                controller?.Dispose();
                controller = null;
                if (showNotification)
                {
                    MessageBox.Show($"エラー: {ex.Message}\n\n詳細: {ex.StackTrace}", 
                        "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }
        else
        {
            controller.Dispose();
            controller = null;
            startStopItem.Text = "X-INPUTを開始";
            deviceInfoItem.Text = "デバイス: なし";
            deviceInfoItem.Visible = false;
            if (showNotification)
            {
                tray.ShowBalloonTip(2000, "停止", "X-INPUTを停止しました", ToolTipIcon.Info);
            }
        }
    }

    // 起動時自動起動
    private void TryAutoStart()
    {
        try
        {
            // 最後に使用したデバイスを探す
            var devices = HidSharp.DeviceList.Local.GetHidDevices();
            HidSharp.HidDevice? lastDevice = null;
            
            // With a stored unique ID only the exact device may match. Without one, the first
            // device that passes the checks is used.
            bool hasUniqueId = !string.IsNullOrEmpty(settings.LastDeviceUniqueId);
            
            foreach (var device in devices)
            {
                try
                {
                    // A candidate must match the stored vendor and product IDs. Its product name
                    // must contain MH-Device, and its maximum input report length must be at least
                    // 25. It must also open; the test stream is closed at once.
                    if (device.VendorID == settings.LastDeviceVendorId && 
                        device.ProductID == settings.LastDeviceProductId &&
                        device.GetProductName().Contains("MH-Device", StringComparison.OrdinalIgnoreCase) &&
                        device.GetMaxInputReportLength() >= 25 &&
                        device.TryOpen(out var testStream))
                    {
                        testStream.Close();
                        // 既知のデバイスがある場合は、それを優先
                        if (hasUniqueId)
                        {
                            var info = new DeviceInfo(device);
                            var uniqueId = info.GetUniqueId();
                            // A candidate whose unique ID differs is skipped and the loop
                            // continues. If none matches, lastDevice stays null.
                            if (uniqueId == settings.LastDeviceUniqueId)
                            {
                                lastDevice = device;
                                break;
                            }
                        }
                        else
                        {
                            // 既知のデバイスがない場合は、最初に見つかったデバイスを使用
                            lastDevice = device;
                            break;
                        }
                    }
                }
                catch
                {
                    // A device that throws while being queried or opened is skipped rather than
                    // ending the search.
                    continue;
                }
            }
            
            // 前回使用したデバイスが見つかった場合、自動で接続
            if (lastDevice != null)
            {
                // Notifications are off, so auto-start gives no start balloon and no error box.
                ToggleController(lastDevice, showNotification: false);
            }
        }
        catch
        {
            // エラーは無視
        }
    }
}
