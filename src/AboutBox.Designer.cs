namespace BluetoothConnect
{
    partial class About
    {
        /// <summary>
        /// 必要なデザイナー変数です。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 使用中のリソースをすべてクリーンアップします。
        /// </summary>
        /// <param name="disposing">マネージド リソースを破棄する場合は true を指定し、その他の場合は false を指定します。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows フォーム デザイナーで生成されたコード

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(About));
            this.CloseButton = new System.Windows.Forms.Button();
            this.AboutTextBox = new System.Windows.Forms.TextBox();
            this.OfficialWebLinkLabel = new System.Windows.Forms.LinkLabel();
            this.AuthorNameLabel = new System.Windows.Forms.Label();
            this.AuthorPosiLabel = new System.Windows.Forms.Label();
            this.versionLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // CloseButton
            // 
            this.CloseButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.CloseButton.BackColor = System.Drawing.Color.LightSkyBlue;
            this.CloseButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.CloseButton.Location = new System.Drawing.Point(399, 240);
            this.CloseButton.Margin = new System.Windows.Forms.Padding(4);
            this.CloseButton.Name = "CloseButton";
            this.CloseButton.Size = new System.Drawing.Size(120, 40);
            this.CloseButton.TabIndex = 0;
            this.CloseButton.Text = "閉じる";
            this.CloseButton.UseVisualStyleBackColor = false;
            this.CloseButton.Click += new System.EventHandler(this.CloseButton_Click);
            this.CloseButton.MouseEnter += new System.EventHandler(this.CloseButton_MouseEnter);
            this.CloseButton.MouseLeave += new System.EventHandler(this.CloseButton_MouseLeave);
            // 
            // AboutTextBox
            // 
            this.AboutTextBox.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.AboutTextBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.AboutTextBox.Font = new System.Drawing.Font("Meiryo UI", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.AboutTextBox.Location = new System.Drawing.Point(12, 42);
            this.AboutTextBox.Multiline = true;
            this.AboutTextBox.Name = "AboutTextBox";
            this.AboutTextBox.ReadOnly = true;
            this.AboutTextBox.Size = new System.Drawing.Size(506, 139);
            this.AboutTextBox.TabIndex = 1;
            this.AboutTextBox.TabStop = false;
            this.AboutTextBox.Text = "Bluetooth機器の接続・切断時に通知を出すシンプルなアプリケーションです。\r\nタスクトレイに常駐し、タスクトレイアイコンにカーソルを当てることで最大10台のペアリング済機器の接続状態を表示します。\r\n\r\n<動作環境>\r\n\u3000・Windows10以上\r\n\u3000・.NET Runtime 9";
            this.AboutTextBox.Enter += new System.EventHandler(this.AboutTextBox_Enter);
            // 
            // OfficialWebLinkLabel
            // 
            this.OfficialWebLinkLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.OfficialWebLinkLabel.AutoSize = true;
            this.OfficialWebLinkLabel.Location = new System.Drawing.Point(13, 250);
            this.OfficialWebLinkLabel.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.OfficialWebLinkLabel.Name = "OfficialWebLinkLabel";
            this.OfficialWebLinkLabel.Padding = new System.Windows.Forms.Padding(0, 0, 0, 12);
            this.OfficialWebLinkLabel.Size = new System.Drawing.Size(120, 29);
            this.OfficialWebLinkLabel.TabIndex = 4;
            this.OfficialWebLinkLabel.TabStop = true;
            this.OfficialWebLinkLabel.Text = "ベンダー公式サイト";
            this.OfficialWebLinkLabel.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.OfficialWebLinkLabel_LinkClicked);
            // 
            // AuthorNameLabel
            // 
            this.AuthorNameLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.AuthorNameLabel.AutoSize = true;
            this.AuthorNameLabel.Font = new System.Drawing.Font("Yu Gothic UI", 9.75F, System.Drawing.FontStyle.Italic, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.AuthorNameLabel.Location = new System.Drawing.Point(13, 223);
            this.AuthorNameLabel.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.AuthorNameLabel.Name = "AuthorNameLabel";
            this.AuthorNameLabel.Size = new System.Drawing.Size(106, 17);
            this.AuthorNameLabel.TabIndex = 3;
            this.AuthorNameLabel.Text = "Taro Sample";
            // 
            // AuthorPosiLabel
            // 
            this.AuthorPosiLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.AuthorPosiLabel.AutoSize = true;
            this.AuthorPosiLabel.Font = new System.Drawing.Font("Yu Gothic UI", 9F, System.Drawing.FontStyle.Italic, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.AuthorPosiLabel.Location = new System.Drawing.Point(13, 208);
            this.AuthorPosiLabel.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.AuthorPosiLabel.Name = "AuthorPosiLabel";
            this.AuthorPosiLabel.Size = new System.Drawing.Size(206, 15);
            this.AuthorPosiLabel.TabIndex = 2;
            this.AuthorPosiLabel.Text = "Executive producer && Senior engineer";
            // 
            // versionLabel
            // 
            this.versionLabel.AutoSize = true;
            this.versionLabel.ImageAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.versionLabel.Location = new System.Drawing.Point(436, 9);
            this.versionLabel.Name = "versionLabel";
            this.versionLabel.Size = new System.Drawing.Size(82, 17);
            this.versionLabel.TabIndex = 5;
            this.versionLabel.Text = "ver. 1.0.0.0";
            // 
            // About
            // 
            this.AcceptButton = this.CloseButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.ClientSize = new System.Drawing.Size(532, 293);
            this.Controls.Add(this.versionLabel);
            this.Controls.Add(this.OfficialWebLinkLabel);
            this.Controls.Add(this.AuthorNameLabel);
            this.Controls.Add(this.AuthorPosiLabel);
            this.Controls.Add(this.AboutTextBox);
            this.Controls.Add(this.CloseButton);
            this.Font = new System.Drawing.Font("Meiryo UI", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "About";
            this.ShowInTaskbar = false;
            this.Text = "BluetoothConnectについて";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.Button CloseButton;
        private System.Windows.Forms.TextBox AboutTextBox;
        private System.Windows.Forms.LinkLabel OfficialWebLinkLabel;
        private System.Windows.Forms.Label AuthorNameLabel;
        private System.Windows.Forms.Label AuthorPosiLabel;
        private System.Windows.Forms.Label versionLabel;
    }
}
