/*
 * Shows a borderless, top-most popup that lists up to ten paired Bluetooth devices with their
 * connection state and battery level, without taking focus. UpdateDevices filters and orders a
 * snapshot of device info, rebuilds one auto-sized label per row and sizes the form to fit them.
 * PositionNear places the form above and to the left of a cursor point, inside that screen's
 * working area. While the popup is visible, UpdateDevices keeps its bottom-right corner fixed, so
 * a resize grows it up and to the left.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace BluetoothConnect
{
    /// <summary>
    /// タスクトレイアイコンにカーソルを当てたときに、ペアリング済機器の接続状態を表示するポップアップ
    /// </summary>
    public class DevicePopupForm : Form
    {
        #region Private Fields

        /// <summary>
        /// 表示する機器の最大数
        /// </summary>
        private const int MaxDeviceCount = 10;

        /// <summary>
        /// 枠と行の余白
        /// </summary>
        private const int RowMargin = 8;

        /// <summary>
        /// Labels of the rows now shown; UpdateDevices removes and disposes every one of them
        /// before it builds the new rows.
        /// </summary>
        private readonly List<Label> _rowLabels = new();

        #endregion

        #region Constructor

        /// <summary>
        /// DevicePopupFormクラスの新しいインスタンスを初期化
        /// </summary>
        public DevicePopupForm()
        {
            InitializeComponent();
        }

        #endregion

        /// <summary>
        /// 表示してもフォーカスを奪わない
        /// </summary>
        protected override bool ShowWithoutActivation => true;

        #region Public Methods

        /// <summary>
        /// 表示する機器一覧を更新（接続中を先頭に、最近接続した順で最大10台）
        /// </summary>
        /// <param name="devices">キャッシュ済みデバイス一覧のスナップショット</param>
        public void UpdateDevices(IReadOnlyList<BluetoothDeviceInfo> devices)
        {
            // Connected devices sort first, because true sorts above false when descending, then
            // newest LastConnectedTime. A device that was never connected (null) counts as
            // DateTime.MinValue, so it comes last. Unpaired devices are dropped before the limit
            // of ten is applied.
            var rows = devices
                .Where(device => device.IsPaired)
                .OrderByDescending(device => device.IsConnected)
                .ThenByDescending(device => device.LastConnectedTime ?? DateTime.MinValue)
                .Take(MaxDeviceCount)
                .Select(FormatRow)
                .ToList();
            // With no paired device the popup still shows one line rather than an empty,
            // zero-sized form.
            if (rows.Count == 0)
            {
                rows.Add("ペアリング済の機器はありません");
            }

            SuspendLayout();
            foreach (var label in _rowLabels)
            {
                // Removing a label alone would leave it undisposed, so each old label is also
                // disposed.
                Controls.Remove(label);
                label.Dispose();
            }
            _rowLabels.Clear();

            // 行を上から積み、フォームの大きさを行に合わせる
            int top = RowMargin;
            int width = 0;
            foreach (var text in rows)
            {
                var label = new Label
                {
                    AutoSize = true,
                    Location = new Point(RowMargin, top),
                    Text = text
                };
                Controls.Add(label);
                _rowLabels.Add(label);
                // Each row adds its height plus half the margin; for example, 20-pixel rows get
                // tops of 8, 32 and 56.
                top += label.PreferredSize.Height + RowMargin / 2;
                width = Math.Max(width, label.PreferredSize.Width);
            }
            // 表示中は右下の角を動かさず、カーソルの左上に広がるようにする
            Rectangle previousBounds = Bounds;
            // After the loop, top already holds a 4-pixel gap below the last row, so adding 4 more
            // gives a bottom margin of 8. For example, one 20-pixel row gives a client height of
            // 32 + 4 = 36.
            ClientSize = new Size(width + RowMargin * 2, top + RowMargin / 2);
            if (Visible)
            {
                // Bounds was captured before the resize. For example, a 200×100 form at (500,400)
                // that grows to 240×120 moves to (460,380), keeping its corner at (700,500).
                Location = new Point(previousBounds.Right - Width, previousBounds.Bottom - Height);
            }
            ResumeLayout(false);
        }

        /// <summary>
        /// カーソルの左上に配置（作業領域からはみ出さない）
        /// </summary>
        /// <param name="cursor">カーソル位置</param>
        public void PositionNear(Point cursor)
        {
            Rectangle workingArea = Screen.FromPoint(cursor).WorkingArea;
            // Min keeps the right edge inside the working area, and Max, applied last, keeps the
            // left edge inside it. For example, cursor X 100, width 250 and an area starting at 0
            // give x = 0.
            int x = Math.Max(workingArea.Left, Math.Min(cursor.X - Width, workingArea.Right - Width));
            int y = Math.Max(workingArea.Top, Math.Min(cursor.Y - Height, workingArea.Bottom - Height));
            Location = new Point(x, y);
        }

        /// <summary>
        /// 他のウィンドウより前面に表示
        /// </summary>
        public void EnsureTopMostZOrder()
        {
            TopMost = true;
            BringToFront();
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// 1台分の表示文字列（機器名、接続状態、バッテリー）
        /// </summary>
        private static string FormatRow(BluetoothDeviceInfo device)
        {
            string status = device.IsConnected ? "接続中" : "切断";
            string row = $"{device.DeviceName}  {status}";
            if (device.BatteryLevel.HasValue)
            {
                row += $"  {device.BatteryLevel.Value}%";
            }
            return row;
        }

        #endregion

        #region Designer Code

        /// <summary>
        /// StartPosition Manual lets PositionNear and UpdateDevices set Location directly, and
        /// AutoScaleMode None leaves the pixel sizes computed in UpdateDevices unscaled.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();
            // 
            // DevicePopupForm
            // 
            AutoScaleMode = AutoScaleMode.None;
            BackColor = System.Drawing.SystemColors.ControlLightLight;
            Font = new System.Drawing.Font("Meiryo UI", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 128);
            FormBorderStyle = FormBorderStyle.None;
            Name = "DevicePopupForm";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Text = "Bluetooth機器";
            TopMost = true;
            ResumeLayout(false);
        }

        #endregion
    }
}
