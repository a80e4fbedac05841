/*
 * Runs as a hidden tray-resident form that watches Bluetooth devices through
 * BluetoothDeviceMonitor. It turns the monitor's connect, disconnect and battery events into toast
 * or balloon notifications and log lines, and shows a device popup while the cursor hovers the
 * tray icon. On load it hides the form, sets the icon and builds the cache path. It then starts
 * monitoring, loads the device cache asynchronously, and starts the idle refresh and 60-second
 * cache save timers. Hover detection asks Shell_NotifyIconGetRect for the tray icon rectangle,
 * using a window handle and id read by reflection, and falls back on timed heuristics when that
 * fails. Monitor events may arrive on another thread and are marshalled to the UI thread with
 * Invoke.
 */
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace BluetoothConnect
{
    public class MainForm : Form
    {
        //オブジェクト
        private BluetoothDeviceMonitor? _deviceMonitor;
        private DevicePopupForm? _popupForm;
        private System.Windows.Forms.Timer? _idleRefreshTimer;
        private System.Windows.Forms.Timer? _hoverRefreshTimer;
        private System.Windows.Forms.Timer? _cacheSaveTimer;
        /// <summary>
        /// Makes a cache save tick return early while an earlier save is still awaiting completion;
        /// it is read and written only under _cacheSaveLock.
        /// </summary>
        private bool _cacheSaveInProgress;
        private System.Windows.Forms.Timer? _popupHideMonitorTimer;
        /// <summary>
        /// Counts tray MouseMove events inside the current 250 ms window; it is used only when
        /// neither a live nor a recent tray rectangle is available.
        /// </summary>
        private int _hoverMoveStreak;
        private About? _aboutForm;


        //内部変数
        public bool isError = false;         //エラーフラグ
        /// <summary>
        /// When true, OutLogFile returns before writing anything.
        /// </summary>
        public bool formCloseFlg = false;
        /// <summary>
        /// Set once the cache load has finished, whether or not it succeeded; until then MouseMove
        /// never opens the popup.
        /// </summary>
        private volatile bool _deviceCacheLoaded;
        /// <summary>
        /// True between the context menu's Opening and Closed events; hover popups are blocked
        /// during that time.
        /// </summary>
        private volatile bool _contextMenuOpen;
        private readonly TimeSpan _idleRefreshInterval = TimeSpan.FromSeconds(30);
        private readonly TimeSpan _hoverRefreshInterval = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Passed to the monitor as its poll interval in the constructor.
        /// </summary>
        private readonly TimeSpan _devicePollInterval = TimeSpan.FromSeconds(1);
        private string _cacheFilePath = string.Empty;
        /// <summary>
        /// Rectangle used for hover tests. Depending on which branch of NotifyIcon_MouseMove ran,
        /// it holds the live shell rectangle, an inflated last-known one, or a 24x24 box around the
        /// cursor.
        /// </summary>
        private Rectangle _notifyIconArea = Rectangle.Empty;
        /// <summary>
        /// Last rectangle the shell actually returned; MouseMove reuses it for 5 seconds after a
        /// failed lookup, timed by the next field.
        /// </summary>
        private Rectangle _lastKnownNotifyIconArea = Rectangle.Empty;
        private DateTime _lastKnownNotifyIconAreaUtc = DateTime.MinValue;
        /// <summary>
        /// Start of the current 250 ms MouseMove streak window.
        /// </summary>
        private DateTime _hoverMoveStreakStartUtc = DateTime.MinValue;
        /// <summary>
        /// Updated on every tray MouseMove; when no rectangle is known, PopupHideMonitor_Tick keeps
        /// the popup open for 350 ms after this time.
        /// </summary>
        private DateTime _lastNotifyIconMouseMoveUtc = DateTime.MinValue;
        /// <summary>
        /// MouseMove ignores hovers before this instant. It is set to 1 s after load, 2 s after a
        /// right click and 250 ms after the context menu closes.
        /// </summary>
        private DateTime _suppressPopupUntilUtc = DateTime.MinValue;
        private readonly object _cacheSaveLock = new();
        private Icon? _notifyIconIcon;
        public static Color DefaultButtonColor = Color.LightSkyBlue;
        public static Color DisableButtonColor = Color.Silver;
        public static Color OnCursorButtonColor = Color.Gold;
        public static bool logFileFirstWriteFlg = true;      //ログファイル書き込みフラグ
        /// <summary>
        /// The log file sits beside the executable.
        /// </summary>
        public static string logFilePath = Application.StartupPath + "\\log.txt";      //ログファイルパス


        /// <summary>
        /// Handlers are subscribed here, before monitoring starts in MainForm_Load; the refresh
        /// timers are created but not started.
        /// </summary>
        public MainForm()
        {
            InitializeComponent();
            _deviceMonitor = new BluetoothDeviceMonitor();
            _deviceMonitor.SetDevicePollInterval(_devicePollInterval);
            _deviceMonitor.DeviceConnected += DeviceMonitor_DeviceConnected;
            _deviceMonitor.DeviceDisconnected += DeviceMonitor_DeviceDisconnected;
            _deviceMonitor.DeviceInfoUpdated += DeviceMonitor_DeviceInfoUpdated;
            _deviceMonitor.LogRequested += DeviceMonitor_LogRequested;            
            InitializeRefreshTimers();
        }

        /// <summary>
        /// デバイスキャッシュファイルのパスを初期化
        /// </summary>
        private void InitializeCacheFilePath()
        {
            string appDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string cacheFolder = Path.Combine(appDataFolder, "BluetoothConnect");
            // Builds the path as ApplicationData\BluetoothConnect\devicecache.json. Only the path
            // is built here; nothing is created on disk.
            _cacheFilePath = Path.Combine(cacheFolder, "devicecache.json");
        }

        /// <summary>
        /// アイコンの設定
        /// </summary>
        private void SetNotifyIcon()
        {
            try
            {
                // Disposes the previously loaded icon so repeated calls don't pile up icon
                // handles.
                if (_notifyIconIcon != null)
                {
                    _notifyIconIcon.Dispose();
                    _notifyIconIcon = null;
                }

                // 実行ファイルと同じディレクトリからicon.icoを読み込む
                string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "icon.ico");
                if (File.Exists(iconPath))
                {
                    // Kept in _notifyIconIcon so ExitApplication can dispose it.
                    _notifyIconIcon = new Icon(iconPath);
                    notifyIcon.Icon = _notifyIconIcon;
                }
                else
                {
                    // フォールバック: 実行ファイルのアイコンを使用
                    _notifyIconIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                    // ExtractAssociatedIcon can return null, in which case the icon assigned from
                    // resources in InitializeComponent stays.
                    if (_notifyIconIcon != null)
                    {
                        notifyIcon.Icon = _notifyIconIcon;
                    }
                }
            }
            catch
            {
                // アイコンの設定に失敗した場合はデフォルトアイコンを使用
                notifyIcon.Icon = SystemIcons.Application;
            }
        }

        /// <summary>
        /// キャッシュ自動保存タイマーの初期化
        /// </summary>
        private void InitializeCacheSaveTimer()
        {
            // 60秒ごとにキャッシュを保存
            _cacheSaveTimer = new System.Windows.Forms.Timer { Interval = 60000 };
            // The async handler returns before the save finishes, so the timer keeps ticking. The
            // lock guards only the flag: a tick arriving during a slow save sees
            // _cacheSaveInProgress and skips instead of starting an overlapping save.
            _cacheSaveTimer.Tick += async (s, e) =>
            {
                lock (_cacheSaveLock)
                {
                    if (_cacheSaveInProgress)
                    {
                        return;
                    }
                    _cacheSaveInProgress = true;
                }

                try
                {
                    if (_deviceMonitor != null)
                    {
                        // Each tick writes the whole cache to the path built by
                        // InitializeCacheFilePath.
                        await _deviceMonitor.SaveDeviceCacheAsync(_cacheFilePath);
                    }
                }
                catch (Exception ex)
                {
                    OutLogFile("キャッシュの自動保存に失敗しました。\r\n" + ex.ToString());
                }
                finally
                {
                    lock (_cacheSaveLock)
                    {
                        // Cleared in finally so that one failed save does not block every later
                        // tick.
                        _cacheSaveInProgress = false;
                    }
                }
            };
        }

        /// <summary>
        /// フォームロード時処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MainForm_Load(object sender, EventArgs e)
        {
            // Hide keeps the form off screen; together with ShowInTaskbar false and the Minimized
            // state it leaves only the tray icon.
            this.Hide();
            // Blocks hover popups during the first second after load.
            _suppressPopupUntilUtc = DateTime.UtcNow.AddSeconds(1);
            SetNotifyIcon();
            
            // キャッシュファイルのパスを初期化
            InitializeCacheFilePath();
            // The path must be set first, because the save timer, LoadDeviceCache and
            // ExitApplication all read _cacheFilePath.
            InitializeCacheSaveTimer();
            StartMonitoring();
            // LoadDeviceCache is async void, so the lines after it run before the load completes;
            // hover stays disabled until _deviceCacheLoaded turns true.
            LoadDeviceCache();
            StartIdleRefresh();

            // キャッシュ自動保存タイマー開始
            _cacheSaveTimer?.Start();
        }

        /// <summary>
        /// デバイスの監視を開始
        /// </summary>
        private void StartMonitoring()
        {
            // Failures are logged and also shown as a notification, and the app keeps running
            // without monitoring.
            if (_deviceMonitor == null) return;
            try
            {
                _deviceMonitor.StartMonitoring();
            }
            catch (Exception ex)
            {
                OutLogFile("監視の開始に失敗しました。\r\n" + ex.ToString());
                ShowNotification("エラー", "監視の開始に失敗しました: " + ex.Message, ToolTipIcon.Error);
            }
        }

        /// <summary>
        /// ポップアップ表示/更新用タイマーの初期化
        /// </summary>
        private void InitializeRefreshTimers()
        {
            // Both refresh timers call RefreshPopupDevices; StartIdleRefresh and StartHoverRefresh
            // keep only one of them running. The interval is the TimeSpan in milliseconds, for
            // example 30 s gives 30000.
            _idleRefreshTimer = new System.Windows.Forms.Timer
            {
                Interval = (int)_idleRefreshInterval.TotalMilliseconds
            };
            _idleRefreshTimer.Tick += (s, e) => RefreshPopupDevices();

            _hoverRefreshTimer = new System.Windows.Forms.Timer
            {
                Interval = (int)_hoverRefreshInterval.TotalMilliseconds
            };
            _hoverRefreshTimer.Tick += (s, e) => RefreshPopupDevices();

            // Polls every 150 ms whether the cursor has left both the popup and the tray icon.
            _popupHideMonitorTimer = new System.Windows.Forms.Timer { Interval = 150 };
            _popupHideMonitorTimer.Tick += PopupHideMonitor_Tick;
        }

        /// <summary>
        /// 非表示時のリフレッシュを開始
        /// </summary>
        private void StartIdleRefresh()
        {
            // Hidden mode: a 30 s refresh keeps the popup contents and battery requests current.
            _hoverRefreshTimer?.Stop();
            _idleRefreshTimer?.Start();
        }

        /// <summary>
        /// ホバー表示時のリフレッシュを開始
        /// </summary>
        private void StartHoverRefresh()
        {
            // Visible mode: refreshes every 5 s.
            _idleRefreshTimer?.Stop();
            _hoverRefreshTimer?.Start();
        }

        /// <summary>
        /// ポップアップをカーソル付近に表示
        /// </summary>
        private void ShowPopupAtCursor()
        {
            if (_deviceMonitor == null) return;

            // The popup is created lazily and recreated if it has been disposed.
            EnsurePopupForm();
            // Refreshed before positioning so the popup holds current devices before it is shown.
            RefreshPopupDevices();

            Point cursor = Cursor.Position;
            // Gives the hide monitor a fresh rectangle to start from whenever the shell can
            // provide one.
            TryUpdateNotifyIconArea();
            _popupForm!.PositionNear(cursor);
            // Show and the topmost z-order run only on first display; a popup that is already
            // visible is only repositioned.
            if (!_popupForm.Visible)
            {
                _popupForm.Show();
                _popupForm.EnsureTopMostZOrder();
            }

            StartHoverRefresh();
            _popupHideMonitorTimer?.Start();
        }

        /// <summary>
        /// ポップアップを非表示
        /// </summary>
        private void HidePopup()
        {
            // Covers a popup that was never created or is already disposed; the timers are
            // switched in either case.
            if (_popupForm != null && !_popupForm.IsDisposed)
            {
                _popupForm.Hide();
            }

            StartIdleRefresh();
            _popupHideMonitorTimer?.Stop();
        }

        private void PopupHideMonitor_Tick(object? sender, EventArgs e)
        {
            // Stops itself when the popup has been hidden some other way.
            if (_popupForm == null || !_popupForm.Visible)
            {
                _popupHideMonitorTimer?.Stop();
                return;
            }

            Point cursor = Cursor.Position;
            TryUpdateNotifyIconArea();

            // ポップアップ上は表示維持
            if (_popupForm.Bounds.Contains(cursor))
            {
                return;
            }

            // タスクトレイアイコン上は表示維持（取れるときだけ評価する）
            if (!_notifyIconArea.IsEmpty && _notifyIconArea.Contains(cursor))
            {
                return;
            }

            // Shell_NotifyIconGetRect がたまに失敗して矩形が取れないケースでは、
            // 直近の MouseMove が来ている間は誤って閉じないようにする。
            if (_notifyIconArea.IsEmpty)
            {
                // For example, a move 200 ms ago keeps the popup open, while one 400 ms ago lets
                // it close.
                TimeSpan sinceMove = DateTime.UtcNow - _lastNotifyIconMouseMoveUtc;
                if (sinceMove < TimeSpan.FromMilliseconds(350))
                {
                    return;
                }
            }

            // Reached when the cursor is outside both areas, or when no rectangle is known and the
            // last move is stale.
            HidePopup();
        }

        /// <summary>
        /// ポップアップフォームの存在を保証
        /// </summary>
        private void EnsurePopupForm()
        {
            if (_popupForm == null || _popupForm.IsDisposed)
            {
                _popupForm = new DevicePopupForm();
            }
        }

        /// <summary>
        /// ポップアップの表示情報を更新
        /// </summary>
        private void RefreshPopupDevices()
        {
            if (_deviceMonitor == null || _popupForm == null || _popupForm.IsDisposed) return;
            // Reads a snapshot of the monitor's cache; no device lookup happens here.
            var devices = _deviceMonitor.GetCachedDevicesSnapshot();
            _popupForm.UpdateDevices(devices);

            foreach (var device in devices)
            {
                // Battery refresh is requested only for connected devices whose level is still
                // unknown, and every refresh tick repeats it for devices that still lack a value.
                if (!device.IsConnected || device.BatteryLevel.HasValue)
                {
                    continue;
                }

                _deviceMonitor.RequestBatteryRefresh(device.DeviceId);
            }
        }

        /// <summary>
        /// Used by the monitor event handlers so that a hidden popup is not rebuilt on every event;
        /// the idle timer covers that case.
        /// </summary>
        private void RefreshPopupDevicesIfVisible()
        {
            if (_popupForm == null)
            {
                return;
            }

            if (_popupForm.IsDisposed)
            {
                return;
            }

            if (!_popupForm.Visible)
            {
                return;
            }

            RefreshPopupDevices();
        }

        /// <summary>
        /// デバイスの監視を終了
        /// </summary>
        private void StopMonitoring()
        {
            try
            {
                if (_deviceMonitor != null)
                {
                    _deviceMonitor.StopMonitoring();
                }
            }
            catch (Exception ex)
            {
                OutLogFile("監視の停止に失敗しました。\r\n" + ex.ToString());
                ShowNotification("エラー", "監視の停止に失敗しました: " + ex.Message, ToolTipIcon.Error);
            }
        }

        /// <summary>
        /// デバイスモニターからのログ出力要求を処理
        /// </summary>
        private void DeviceMonitor_LogRequested(object? sender, MonitorLogEventArgs e)
        {
            // Re-enters itself on the UI thread; Invoke blocks the monitor's thread until the line
            // has been written.
            if (InvokeRequired)
            {
                Invoke(new Action(() => DeviceMonitor_LogRequested(sender, e)));
                return;
            }

            // 監視ループで発生した例外はスタックトレースも出して原因追跡を容易にする
            // Info時は出さない。
            if (e.Exception != null)
            {
                OutLogFile($"{e.Message}{Environment.NewLine}{e.Exception}");
            }
            else
            {
                OutLogFile(e.Message);
            }
        }

        /// <summary>
        /// ライブラリ情報を表示
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void AboutMenuItem_Click(object sender, EventArgs e)
        {
            // If an About form already exists, it is restored and brought forward instead of
            // opening another. An exception while doing so drops the reference, and a new form is
            // created.
            if (_aboutForm != null && !_aboutForm.IsDisposed)
            {
                try
                {
                    _aboutForm.WindowState = FormWindowState.Normal;
                    _aboutForm.Activate();
                    _aboutForm.BringToFront();
                    return;
                }
                catch
                {
                    _aboutForm = null;
                }
            }

            // Closing a modal window does not dispose it, so it is disposed when this handler ends.
            using var aboutForm = new About(this);
            _aboutForm = aboutForm;
            // The reference check stops an older instance closing late from clearing the field for
            // a newer one.
            _aboutForm.FormClosed += (s, args) =>
            {
                if (ReferenceEquals(_aboutForm, s))
                {
                    _aboutForm = null;
                }
            };
            // Modal with this form as owner, so the call returns only after the dialog closes.
            _aboutForm.ShowDialog(this);
        }

        /// <summary>
        /// デバイスが接続された際のイベントハンドラ
        /// </summary>
        private void DeviceMonitor_DeviceConnected(object? sender, BluetoothDeviceEventArgs e)
        {
            if (InvokeRequired)
            {
                Invoke(new Action(() => DeviceMonitor_DeviceConnected(sender, e)));
                return;
            }

            var deviceInfo = e.DeviceInfo;
            string title = deviceInfo.DeviceName;
            // The title is the device name, and the body is "接続されました" plus a battery line when the
            // level is known.
            string message = CreateDeviceStatusNotificationBody(deviceInfo, "Connected");
            OutLogFile("Bluetooth機器の接続を検知しました。" + Environment.NewLine + "機器名: " + deviceInfo.DeviceName + Environment.NewLine + "DeviceId: " + deviceInfo.DeviceId);
            ShowDeviceNotification(title, message, ToolTipIcon.Info, deviceInfo);
            RefreshPopupDevicesIfVisible();
        }

        private void NotifyIcon_MouseMove(object? sender, MouseEventArgs e)
        {
            // Recorded before any early return so the hide monitor sees every move, even
            // suppressed ones.
            _lastNotifyIconMouseMoveUtc = DateTime.UtcNow;

            if (_contextMenuOpen)
            {
                return;
            }

            if (DateTime.UtcNow < _suppressPopupUntilUtc)
            {
                return;
            }

            if (!_deviceCacheLoaded)
            {
                return;
            }

            Point cursor = Cursor.Position;

            // まずは正規の矩形が取れればそれを優先
            if (TryUpdateNotifyIconArea())
            {
                if (_notifyIconArea.IsEmpty || !_notifyIconArea.Contains(cursor))
                {
                    return;
                }
            }
            else
            {
                // 取得不能でも、一定時間は直近の成功矩形を使って反応させる
                if (!_lastKnownNotifyIconArea.IsEmpty && (DateTime.UtcNow - _lastKnownNotifyIconAreaUtc) < TimeSpan.FromSeconds(5))
                {
                    Rectangle inflated = _lastKnownNotifyIconArea;
                    // Inflate(2, 2) grows each side by 2 px, for example 16x16 at (100,200)
                    // becomes 20x20 at (98,198).
                    inflated.Inflate(2, 2);
                    _notifyIconArea = inflated;
                    if (!_notifyIconArea.Contains(cursor))
                    {
                        return;
                    }
                }
                else
                {
                    // 最後の手段: カーソル近傍で反応（誤作動防止のため短いストリークを要求）
                    DateTime now = DateTime.UtcNow;
                    // A move more than 250 ms after the window start opens a new window and resets
                    // the count to zero.
                    if (now - _hoverMoveStreakStartUtc > TimeSpan.FromMilliseconds(250))
                    {
                        _hoverMoveStreakStartUtc = now;
                        _hoverMoveStreak = 0;
                    }

                    _hoverMoveStreak++;
                    // Needs at least two moves within one 250 ms window, so a single stray move
                    // event never opens the popup.
                    if (_hoverMoveStreak < 2)
                    {
                        return;
                    }

                    // A 24x24 box centred on the cursor, for example cursor (500,1060) gives
                    // (488,1048)-(512,1072); the hide monitor then tests against this box.
                    _notifyIconArea = new Rectangle(cursor.X - 12, cursor.Y - 12, 24, 24);
                }
            }

            // An already visible popup is left alone; hiding it is the hide monitor's job.
            if (_popupForm != null && _popupForm.Visible)
            {
                return;
            }

            ShowPopupAtCursor();
        }

        private void NotifyIcon_MouseDown(object? sender, MouseEventArgs e)
        {
            // 右クリックはアイコン操作なので、ポップアップは一旦抑止する
            if (e.Button != MouseButtons.Right)
            {
                return;
            }

            // The 2 s suppression covers MouseMove events that keep arriving while the context
            // menu opens.
            _suppressPopupUntilUtc = DateTime.UtcNow.AddSeconds(2);
            HidePopup();
        }

        private void ContextMenuStrip_Opening(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cleared again in ContextMenuStrip_Closed.
            _contextMenuOpen = true;
            HidePopup();
        }

        private void ContextMenuStrip_Closed(object? sender, ToolStripDropDownClosedEventArgs e)
        {
            _contextMenuOpen = false;
            // 右クリック操作と同じイベントが直後に流れるのを防ぐ
            _suppressPopupUntilUtc = DateTime.UtcNow.AddMilliseconds(250);
        }

        private bool TryUpdateNotifyIconArea()
        {
            // On failure the fields keep their previous values, so _notifyIconArea may still hold
            // a fallback rectangle.
            if (!TryGetNotifyIconRect(out Rectangle rect))
            {
                return false;
            }

            // Success overwrites both the current and the last-known rectangle and records the
            // time.
            _notifyIconArea = rect;
            _lastKnownNotifyIconArea = rect;
            _lastKnownNotifyIconAreaUtc = DateTime.UtcNow;
            return true;
        }

        private bool TryGetNotifyIconRect(out Rectangle rect)
        {
            rect = Rectangle.Empty;

            if (!TryGetNotifyIconHwndAndId(out IntPtr hwnd, out uint id))
            {
                return false;
            }

            // cbSize must equal the struct size for the shell to accept the call; an empty
            // guidItem identifies the icon by hWnd and uID.
            var identifier = new NativeMethods.NOTIFYICONIDENTIFIER
            {
                cbSize = Marshal.SizeOf<NativeMethods.NOTIFYICONIDENTIFIER>(),
                hWnd = hwnd,
                uID = id,
                guidItem = Guid.Empty
            };

            // Returns an HRESULT; 0 (S_OK) is success and any other value is treated as no
            // rectangle.
            int hr = NativeMethods.Shell_NotifyIconGetRect(ref identifier, out NativeMethods.RECT r);
            if (hr != 0)
            {
                return false;
            }

            // RECT holds edges, which FromLTRB turns into position and size, for example
            // 100,200,116,216 becomes 16x16 at (100,200).
            rect = Rectangle.FromLTRB(r.left, r.top, r.right, r.bottom);
            // A zero-size rectangle also counts as failure.
            return !rect.IsEmpty;
        }

        private bool TryGetNotifyIconHwndAndId(out IntPtr hwnd, out uint id)
        {
            hwnd = IntPtr.Zero;
            id = 0;

            if (notifyIcon == null)
            {
                return false;
            }

            try
            {
                // WinForms内部の実装依存なので、存在しない場合は単になにも起きないようにする
                object? window = GetPrivateFieldValue(notifyIcon, "window")
                                 ?? GetPrivateFieldValue(notifyIcon, "_window")
                                 ?? GetPrivateFieldValue(notifyIcon, "notifyIconWindow");
                // Candidate field names are tried in order, and the first non-null value wins.
                object? idValue = GetPrivateFieldValue(notifyIcon, "id")
                                  ?? GetPrivateFieldValue(notifyIcon, "_id");

                if (idValue is int i)
                {
                    // The unchecked cast keeps the bit pattern even for a negative int.
                    id = unchecked((uint)i);
                }
                else
                {
                    return false;
                }

                // A NativeWindow exposes Handle directly; any other type is probed for a Handle
                // property by reflection.
                if (window is NativeWindow nw)
                {
                    hwnd = nw.Handle;
                }
                else if (window != null)
                {
                    // 念のためHandleプロパティを探す
                    var prop = window.GetType().GetProperty("Handle", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    object? h = prop?.GetValue(window);
                    if (h is IntPtr ptr)
                    {
                        hwnd = ptr;
                    }
                }

                // Requires both a non-zero handle and a non-zero id; an id of 0 fails even when
                // the handle resolved.
                return hwnd != IntPtr.Zero && id != 0;
            }
            catch
            {
                return false;
            }
        }

        private static object? GetPrivateFieldValue(object instance, string fieldName)
        {
            // Finds only instance fields declared on the object's runtime type; null is returned
            // when no such field exists.
            var field = instance.GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic);
            return field?.GetValue(instance);
        }
        /// <summary>
        /// デバイスが切断された際のイベントハンドラ
        /// </summary>
        private void DeviceMonitor_DeviceDisconnected(object? sender, BluetoothDeviceEventArgs e)
        {
            if (InvokeRequired)
            {
                Invoke(new Action(() => DeviceMonitor_DeviceDisconnected(sender, e)));
                return;
            }

            var deviceInfo = e.DeviceInfo;
            string title = deviceInfo.DeviceName;
            // Same flow as DeviceMonitor_DeviceConnected, but with a Warning icon and the body
            // "切断されました" plus the last known battery value.
            string message = CreateDeviceStatusNotificationBody(deviceInfo, "Disconnected");
            OutLogFile("Bluetooth機器の切断を検知しました。" + Environment.NewLine + "機器名: " + deviceInfo.DeviceName + Environment.NewLine + "DeviceId: " + deviceInfo.DeviceId);
            ShowDeviceNotification(title, message, ToolTipIcon.Warning, deviceInfo);
            RefreshPopupDevicesIfVisible();
        }

        /// <summary>
        /// デバイス情報が更新された際のイベントハンドラ
        /// </summary>
        private void DeviceMonitor_DeviceInfoUpdated(object? sender, BluetoothDeviceEventArgs e)
        {
            if (InvokeRequired)
            {
                Invoke(new Action(() => DeviceMonitor_DeviceInfoUpdated(sender, e)));
                return;
            }

            var deviceInfo = e.DeviceInfo;
            // バッテリー情報取得成功時のみ通知（取得できない機器は通知対象外）
            if (!deviceInfo.BatteryLevel.HasValue)
            {
                // Updates without a battery value produce neither a notification nor a popup
                // refresh.
                return;
            }

            // Since the level is known at this point, the body is the name line followed by
            // "バッテリー: N%".
            string message = CreateDeviceNotificationMessage(deviceInfo, "BatteryUpdated");
            ShowDeviceNotification("バッテリー情報を取得しました", message, ToolTipIcon.None, deviceInfo);
            RefreshPopupDevicesIfVisible();
        }

        /// <summary>
        /// 機器の通知メッセージを作成
        /// </summary>
        private string CreateDeviceNotificationMessage(BluetoothDeviceInfo deviceInfo, string eventType)
        {
            // The body always starts with the device name, and eventType picks the battery line.
            // For example, "BatteryUpdated" with 80 gives a second line ending in "80%".
            string message = $"デバイス名: {deviceInfo.DeviceName}";
            
            // 切断時は最新のバッテリー値がないため、最終取得値を表示
            if (eventType == "Disconnected")
            {
                if (deviceInfo.BatteryLevel.HasValue)
                {
                    message += $"\nバッテリー: {deviceInfo.BatteryLevel.Value}% (最終取得値)";
                }
            }
            else if (eventType == "BatteryUpdated")
            {
                if (deviceInfo.BatteryLevel.HasValue)
                {
                    message += $"\nバッテリー: {deviceInfo.BatteryLevel.Value}%";
                }
                else
                {
                    // Reached only when a caller passes BatteryUpdated without a level;
                    // DeviceMonitor_DeviceInfoUpdated returns before calling in that case.
                    message += "\nバッテリー: 取得できませんでした";
                }
            }
            else
            {
                if (deviceInfo.BatteryLevel.HasValue)
                {
                    message += $"\nバッテリー: {deviceInfo.BatteryLevel.Value}%";
                }
            }
            
            // 接続状態は通知見出し（イベント種別）で表現しているため、本文には含めない
            
            return message;
        }

        /// <summary>
        /// 機器のステータス通知メッセージを作成（接続/切断の詳細）
        /// </summary>
        private string CreateDeviceStatusNotificationBody(BluetoothDeviceInfo deviceInfo, string eventType)
        {
            string message;
            // Any eventType other than "Disconnected" is worded as a connection.
            if (eventType == "Disconnected")
            {
                message = "切断されました";
                if (deviceInfo.BatteryLevel.HasValue)
                {
                    message += $"\nバッテリー: {deviceInfo.BatteryLevel.Value}% (最終取得値)";
                }
                return message;
            }

            message = "接続されました";
            if (deviceInfo.BatteryLevel.HasValue)
            {
                message += $"\nバッテリー: {deviceInfo.BatteryLevel.Value}%";
            }
            return message;
        }

        /// <summary>
        /// 通知を表示
        /// </summary>
        private void ShowNotification(string title, string message, ToolTipIcon icon)
        {
            // Tries a toast first and falls back to a 3-second balloon only when TryShowToast
            // returns false.
            if (ToastNotificationService.TryShowToast(title, message, "general", icon))
            {
                return;
            }

            if (notifyIcon != null)
            {
                notifyIcon.ShowBalloonTip(3000, title, message, icon);
            }
        }

        private void ShowDeviceNotification(string title, string message, ToolTipIcon icon, BluetoothDeviceInfo deviceInfo)
        {
            // Device toasts are keyed by DeviceId, with the same balloon fallback.
            if (ToastNotificationService.TryShowDeviceToast(title, message, deviceInfo.DeviceId, icon))
            {
                return;
            }

            if (notifyIcon != null)
            {
                notifyIcon.ShowBalloonTip(3000, title, message, icon);
            }
        }

/// <summary>
/// メッセージをlog.txtに出力
/// </summary>
/// <param name="message">本文</param>
/// <param name="errorFlg">異常終了扱い有無</param>
public void OutLogFile(string message, bool errorFlg = false)
{
    // Separator written between runs; GetLineCount also searches for it when trimming.
    string borderStr = "-----------------------------------------------------------------------------";
    try
    {
        if (formCloseFlg) return;

        // Housekeeping happens only on the first write of the process, since the flag is static,
        // and only if the file already exists.
        if (File.Exists(logFilePath) && logFileFirstWriteFlg)
        {
            FileInfo fi = new FileInfo(logFilePath);
            long length = fi.Length;

            // A file larger than 10 bytes gets a separator, setting this run's entries apart from
            // earlier ones.
            if (length > 10)
            {
                File.AppendAllText(logFilePath, borderStr + "\r\n");
            }

            fi = new FileInfo(logFilePath);
            length = fi.Length;
            while (length >= 22000)
            {
                int lineCount = GetLineCount(logFilePath, borderStr);
                if (lineCount > 0)
                {
                    int tmpCnt = 1;
                    List<string> listAllLines = File.ReadAllLines(logFilePath).ToList();
                    while (tmpCnt <= lineCount)
                    {
                        listAllLines.RemoveAt(0);
                        tmpCnt++;
                    }
                    // Rewrites the whole file, with a line break after the last line.
                    File.WriteAllLines(logFilePath, listAllLines.ToArray());
                }
                else
                {
                    break;
                }
                fi = new FileInfo(logFilePath);
                length = fi.Length;
            }
        }
        // Cleared even when the file did not exist, so trimming is attempted at most once per
        // process.
        logFileFirstWriteFlg = false;
        // Indents continuation lines with three tabs so they line up under the message column
        // after the timestamp.
        message = Regex.Replace(message, "\r\n", "\r\n\t\t\t");
        // Each entry is the local time as "yyyy/MM/dd HH:mm:ss", a tab, the message and CRLF.
        string tmp = System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "\t" + message + "\r\n";
        File.AppendAllText(logFilePath, tmp);

        if (errorFlg)
        {
            // This nested call passes errorFlg false, so it writes one closing line and does not
            // recurse further.
            OutLogFile("処理中に異常が発生したため終了します。繰り返し発生する場合はマッハソフトまでお問合せください。");
            isError = true;
        }
    }
    catch
    {
        // ログ出力エラーは無視
    }
}

/// <summary>
/// ファイルを読込み、指定行までの行数を数える
/// </summary>
/// <param name="fileFullPath">ファイルフルパス</param>
/// <param name="targetLine">対象区切り行</param>
/// <returns>指定行以前行数</returns>
public int GetLineCount(string fileFullPath, string targetLine)
{
    try
    {
        // Counting starts at 1, so the result is the separator's 1-based line number, which is
        // exactly how many lines OutLogFile removes.
        using (StreamReader sr = new StreamReader(fileFullPath, System.Text.Encoding.UTF8))
        {
            int fileLineCount = 1;
            string? lineStr;
            while ((lineStr = sr.ReadLine()) != null)
            {
                if (lineStr == targetLine)
                {
                    // 対象行まで数えて返却。以後は繰り返さない。
                    return fileLineCount;
                }
                fileLineCount++;
            }
            // 0 means no separator was found, which ends the trimming loop.
            return 0;
        }
    }
    catch (System.IO.IOException)
    {
        // IO errors return 0 quietly; other exceptions are logged through OutLogFile first.
        return 0;
    }
    catch (Exception ex)
    {
        OutLogFile("ログファイルを更新しようとして失敗しました。" + "\r\n" + ex.ToString());
        return 0;
    }
}

        /// <summary>
        /// 終了メニューをクリックした際の処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ExitMenuItem_Click(object sender, EventArgs e)
        {
            ExitApplication();
        }

        /// <summary>
        /// アプリケーション終了処理
        /// </summary>
        private void ExitApplication()
        {
            // Order: stop the monitor, hide the tray icon, save the cache, dispose the monitor,
            // popup, icon and timers, then exit.
            StopMonitoring();

            if (notifyIcon != null)
            {
                // Hiding the icon removes it from the tray right away.
                notifyIcon.Visible = false;
            }

            // 終了時に一度保存しておく
            if (_deviceMonitor != null)
            {
                try
                {
                    // Waits synchronously so the final cache is written before the monitor is
                    // disposed.
                    _deviceMonitor.SaveDeviceCacheAsync(_cacheFilePath).GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    OutLogFile("終了時のキャッシュ保存に失敗しました。\r\n" + ex.ToString());
                }
            }

            // Disposeで最終的な後片付け
            if (_deviceMonitor != null)
            {
                _deviceMonitor.Dispose();
                // Set to null so the null checks in Dispose(bool) skip objects already released
                // here.
                _deviceMonitor = null;
            }

            if (_popupForm != null)
            {
                _popupForm.Close();
                _popupForm.Dispose();
                _popupForm = null;
            }

            if (_notifyIconIcon != null)
            {
                _notifyIconIcon.Dispose();
                _notifyIconIcon = null;
            }

            _idleRefreshTimer?.Stop();
            _hoverRefreshTimer?.Stop();
            _cacheSaveTimer?.Stop();
            _popupHideMonitorTimer?.Stop();
            _idleRefreshTimer?.Dispose();
            _hoverRefreshTimer?.Dispose();
            _cacheSaveTimer?.Dispose();
            _popupHideMonitorTimer?.Dispose();

            // Closes the message loop; the fields set to null above are skipped when Dispose(bool)
            // runs.
            Application.Exit();
        }

        /// <summary>
        /// 起動時にデバイスキャッシュを読み込む
        /// </summary>
        private async void LoadDeviceCache()
        {
            // If the monitor is null, _deviceCacheLoaded stays false and hover never opens the
            // popup.
            if (_deviceMonitor == null) return;
            try
            {
                await _deviceMonitor.LoadDeviceCacheAsync(_cacheFilePath);
            }
            catch (Exception ex)
            {
                OutLogFile("キャッシュ読み込みに失敗しました。\r\n" + ex.ToString());
            }
            finally
            {
                // Set in finally so a missing or unreadable cache still enables hover.
                _deviceCacheLoaded = true;
            }
        }

        /// <summary>
        /// Disposeメソッドのオーバーライド
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Managed objects are released only when disposing is true.
            if (disposing)
            {
                // イベントハンドラの登録解除
                if (_deviceMonitor != null)
                {
                    // Handlers are removed before the monitor is disposed so no late event reaches
                    // this form.
                    _deviceMonitor.DeviceConnected -= DeviceMonitor_DeviceConnected;
                    _deviceMonitor.DeviceDisconnected -= DeviceMonitor_DeviceDisconnected;
                    _deviceMonitor.DeviceInfoUpdated -= DeviceMonitor_DeviceInfoUpdated;
                    _deviceMonitor.LogRequested -= DeviceMonitor_LogRequested;
                }

                // リソースの解放
                if (_deviceMonitor != null)
                {
                    _deviceMonitor.Dispose();
                    _deviceMonitor = null;
                }

                // components owns notifyIcon and contextMenuStrip, so disposing it removes the
                // tray icon as well.
                if (components != null)
                {
                    components.Dispose();
                }

                if (_popupForm != null)
                {
                    // The guard avoids closing or disposing an already disposed popup.
                    if (!_popupForm.IsDisposed)
                    {
                        _popupForm.Close();
                        _popupForm.Dispose();
                    }
                    _popupForm = null;
                }

                if (_idleRefreshTimer != null)
                {
                    _idleRefreshTimer.Stop();
                    _idleRefreshTimer.Dispose();
                    _idleRefreshTimer = null;
                }

                if (_hoverRefreshTimer != null)
                {
                    _hoverRefreshTimer.Stop();
                    _hoverRefreshTimer.Dispose();
                    _hoverRefreshTimer = null;
                }

                if (_cacheSaveTimer != null)
                {
                    _cacheSaveTimer.Stop();
                    _cacheSaveTimer.Dispose();
                    _cacheSaveTimer = null;
                }

                if (_popupHideMonitorTimer != null)
                {
                    _popupHideMonitorTimer.Stop();
                    _popupHideMonitorTimer.Dispose();
                    _popupHideMonitorTimer = null;
                }
            }
            // The base class releases the form's own window resources last.
            base.Dispose(disposing);
        }

        #region Designer Code
        private System.ComponentModel.IContainer? components = null;
        private System.Windows.Forms.NotifyIcon notifyIcon;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip;
        private System.Windows.Forms.ToolStripMenuItem exitMenuItem;
        private System.Windows.Forms.ToolStripMenuItem aboutMenuItem;

        /// <summary>
        /// P/Invoke definitions for Shell_NotifyIconGetRect; the struct fields follow the native
        /// layout in order and must not be reordered.
        /// </summary>
        private static class NativeMethods
        {
            [StructLayout(LayoutKind.Sequential)]
            internal struct NOTIFYICONIDENTIFIER
            {
                /// <summary>
                /// Struct size in bytes, filled with Marshal.SizeOf.
                /// </summary>
                public int cbSize;
                public IntPtr hWnd;
                public uint uID;
                /// <summary>
                /// An empty GUID means the icon is identified by hWnd plus uID.
                /// </summary>
                public Guid guidItem;
            }

            [StructLayout(LayoutKind.Sequential)]
            internal struct RECT
            {
                /// <summary>
                /// Edge coordinates in screen pixels, not width and height.
                /// </summary>
                public int left;
                public int top;
                public int right;
                public int bottom;
            }

            /// <summary>
            /// The function returns an HRESULT instead of setting the last error.
            /// </summary>
            [DllImport("shell32.dll", SetLastError = false)]
            internal static extern int Shell_NotifyIconGetRect(
                ref NOTIFYICONIDENTIFIER identifier,
                out RECT iconLocation);
        }

        /// <summary>
        /// notifyIcon and contextMenuStrip are owned by components, and the tray icon is visible as
        /// soon as this runs. The tray MouseMove and MouseDown events and the menu Opening and
        /// Closed events drive the popup logic.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            notifyIcon = new NotifyIcon(components);
            contextMenuStrip = new ContextMenuStrip(components);
            aboutMenuItem = new ToolStripMenuItem();
            exitMenuItem = new ToolStripMenuItem();
            contextMenuStrip.SuspendLayout();
            SuspendLayout();
            // 
            // notifyIcon
            // 
            notifyIcon.ContextMenuStrip = contextMenuStrip;
            notifyIcon.Icon = (Icon)resources.GetObject("notifyIcon.Icon");
            notifyIcon.Text = "";
            notifyIcon.Visible = true;
            notifyIcon.MouseMove += NotifyIcon_MouseMove;
            notifyIcon.MouseDown += NotifyIcon_MouseDown;
            // 
            // contextMenuStrip
            // 
            contextMenuStrip.Items.AddRange(new ToolStripItem[] { aboutMenuItem, exitMenuItem });
            contextMenuStrip.Name = "contextMenuStrip";
            contextMenuStrip.Size = new System.Drawing.Size(114, 48);
            contextMenuStrip.Opening += ContextMenuStrip_Opening;
            contextMenuStrip.Closed += ContextMenuStrip_Closed;
            // 
            // aboutMenuItem
            // 
            aboutMenuItem.Name = "aboutMenuItem";
            aboutMenuItem.Size = new System.Drawing.Size(113, 22);
            aboutMenuItem.Text = "About(&A)";
            aboutMenuItem.Click += AboutMenuItem_Click;
            // 
            // exitMenuItem
            // 
            exitMenuItem.Name = "exitMenuItem";
            exitMenuItem.Size = new System.Drawing.Size(113, 22);
            exitMenuItem.Text = "終了(&X)";
            exitMenuItem.Click += ExitMenuItem_Click;
            // 
            // MainForm
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(8F, 17F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = System.Drawing.SystemColors.ControlLightLight;
            ClientSize = new System.Drawing.Size(609, 396);
            Font = new System.Drawing.Font("Meiryo UI", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 128);
            Icon = (Icon)resources.GetObject("$this.Icon");
            Name = "MainForm";
            ShowInTaskbar = false;
            Text = "Bluetooth Monitor";
            WindowState = FormWindowState.Minimized;
            Load += MainForm_Load;
            contextMenuStrip.ResumeLayout(false);
            ResumeLayout(false);
        }
        #endregion
    }
}
