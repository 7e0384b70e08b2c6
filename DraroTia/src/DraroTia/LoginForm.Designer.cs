using System;
using System.Windows.Forms;
using System.Drawing;
namespace DraroTia
{
    partial class LoginForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        [STAThread]
        private void InitializeComponent()
        {
			System.ComponentModel.ComponentResourceManager resources = 
					new System.ComponentModel.ComponentResourceManager(typeof(LoginForm));
this.label1 = new System.Windows.Forms.Label();
this.label2 = new System.Windows.Forms.Label();
this.txtUserName = new System.Windows.Forms.TextBox();
this.txtPassword = new System.Windows.Forms.TextBox();
this.txtStatus = new System.Windows.Forms.TextBox();
this.browserControl = new System.Windows.Forms.WebBrowser();
this.SuspendLayout();
// 
// label1
// 
this.label1.AutoSize = true;
this.label1.Location = new System.Drawing.Point(27, 30);
this.label1.Name = "label1";
this.label1.Size = new System.Drawing.Size(109, 13);
this.label1.TabIndex = 0;
this.label1.Text = "Solidworks Username";
// 
// label2
// 
this.label2.AutoSize = true;
this.label2.Location = new System.Drawing.Point(30, 84);
this.label2.Name = "label2";
this.label2.Size = new System.Drawing.Size(53, 13);
this.label2.TabIndex = 1;
this.label2.Text = "Password";
// 
// txtUserName
// 
this.txtUserName.Location = new System.Drawing.Point(140, 27);
this.txtUserName.Name = "txtUserName";
this.txtUserName.Size = new System.Drawing.Size(176, 20);
this.txtUserName.TabIndex = 2;
// 
// txtPassword
// 
this.txtPassword.Location = new System.Drawing.Point(140, 81);
this.txtPassword.Name = "txtPassword";
this.txtPassword.PasswordChar = '*';
this.txtPassword.Size = new System.Drawing.Size(176, 20);
this.txtPassword.TabIndex = 3;
// 
// txtStatus
// 
this.txtStatus.Location = new System.Drawing.Point(33, 170);
this.txtStatus.Multiline = true;
this.txtStatus.Name = "txtStatus";
this.txtStatus.Size = new System.Drawing.Size(283, 68);
this.txtStatus.TabIndex = 5;
// 
// browserControl
// 
this.browserControl.Location = new System.Drawing.Point(-1, 1);
this.browserControl.MinimumSize = new System.Drawing.Size(20, 20);
this.browserControl.Name = "browserControl";
this.browserControl.ScriptErrorsSuppressed = true;
this.browserControl.Size = new System.Drawing.Size(830, 620);
this.browserControl.TabIndex = 6;
this.browserControl.Url = new System.Uri("", System.UriKind.Relative);
// 
// LoginForm
// 
this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
this.ClientSize = new System.Drawing.Size(814, 582);
this.Controls.Add(this.browserControl);
this.Controls.Add(this.txtStatus);
this.Controls.Add(this.txtPassword);
this.Controls.Add(this.txtUserName);
this.Controls.Add(this.label2);
this.Controls.Add(this.label1);
this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
this.MaximizeBox = false;
this.MinimizeBox = false;
this.Name = "LoginForm";
this.ShowInTaskbar = false;
this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
if (loginManagerUtils.SWHttpService.isPlatFormSupported() || loginManagerUtils.SWHttpService.use3DpassportID())
    this.Text = "3DPassport-Login";
else
    this.Text = "Sign in";
this.ResumeLayout(false);
this.PerformLayout();

        }
        #endregion

        private Label label1;
        private Label label2;
        private TextBox txtUserName;
        private TextBox txtPassword;
        private TextBox txtStatus;
        private WebBrowser browserControl;
    }
}
