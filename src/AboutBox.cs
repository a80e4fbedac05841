/*
 * Shows a fixed-size dialog describing the application, with the top label set to the executing
 * assembly's version when the form is built. The Close button's hover handlers switch its
 * background between two colours read from MainForm, and the link label passes its web address to
 * the shell to open.
 */
using System;
using System.Windows.Forms;

namespace BluetoothConnect
{
    /// <summary>
    /// アプリケーションのバージョン情報を表示するフォームです。
    /// </summary>
    public partial class About : Form
    {
        /// <summary>
        /// Aboutクラスの新しいインスタンスを初期化します。
        /// </summary>
        /// <param name="main">親フォーム参照</param>
        public About(MainForm main)
        {
            InitializeComponent();

            // サイズ変更を禁止する
            this.MaximumSize = this.Size;
            // Both limits are read from Size after InitializeComponent has laid out the form,
            // which pins the dialog to the size the designer produced.
            this.MinimumSize = this.Size;

            // 「閉じる」ボタンをアクティブにする
            this.ActiveControl = CloseButton;

            // バージョンを表示する
            System.Reflection.AssemblyName myAsmName = System.Reflection.Assembly.GetExecutingAssembly().GetName();
            if (!String.IsNullOrEmpty(myAsmName.Version.ToString()))
            {
                versionLabel.Text = "ver. " + myAsmName.Version.ToString();
            }
            else
            {
                versionLabel.Text = "";
            }
        }

        /// <summary>
        /// 閉じるボタンクリック
        /// </summary>
        private void CloseButton_Click(object sender, EventArgs e)
        {
            this.Close();
        }


        /// <summary>
        /// テキストボックスの背景色を正す
        /// </summary>
        private void AboutTextBox_Enter(object sender, EventArgs e)
        {
            // The summary above relies on turning the box off and on again each time it gains
            // focus to restore its background colour.
            AboutTextBox.Enabled = false; // 一旦　非アクティブにしてから
            AboutTextBox.Enabled = true; // アクティブにしてやることで・・
        }

        /// <summary>
        /// 「閉じる」ボタンにマウスがはいってきたときの動作
        /// </summary>
        private void CloseButton_MouseEnter(object sender, EventArgs e)
        {
            CloseButton.BackColor = MainForm.OnCursorButtonColor;
            // Refresh repaints the whole form so the new colour shows at once; the leave handler
            // does not force a repaint.
            this.Refresh();
        }

        /// <summary>
        /// 「閉じる」ボタンからマウスが出て行ったときの動作
        /// </summary>
        private void CloseButton_MouseLeave(object sender, EventArgs e)
        {
            CloseButton.BackColor = MainForm.DefaultButtonColor;
        }

        /// <summary>
        /// リンクラベルがクリックされたとき、公式サイトを開く
        /// </summary>
        private void OfficialWebLinkLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // UseShellExecute is set because the target is a web page, not an executable, so the
            // shell opens it in the default browser.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://vendor-site.example/?utm_medium=app&utm_source=connectinganyconnect")
            {
                UseShellExecute = true
            });
        }
    }
}
