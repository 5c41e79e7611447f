using System;
using System.Drawing;
using System.Windows.Forms;
using LastSharp.Classes.Static;

namespace LastSharp.Forms {
    public class About : Form {
        private Label lblName;
        private Label lblVersion;
        private Button btOK;

        public About() {
            InitializeComponent();
            LanguageManager.L(this);
            lblVersion.Text = LanguageManager.M("Version") + " " + GlobalSettings.LastSharpVersion + " " + GlobalSettings.LastSharpAdditional;
        }

        private void InitializeComponent() {
            lblName = new Label();
            lblVersion = new Label();
            btOK = new Button();
            SuspendLayout();
            // lblName
            lblName.AutoSize = true;
            lblName.Font = new Font("Arial", 14.25F, FontStyle.Bold, GraphicsUnit.Point, 0);
            lblName.Location = new Point(12, 12);
            lblName.Name = "lblName";
            lblName.Text = "LastSharp";
            // lblVersion
            lblVersion.AutoSize = true;
            lblVersion.Location = new Point(14, 44);
            lblVersion.Name = "lblVersion";
            // btOK
            btOK.DialogResult = DialogResult.OK;
            btOK.Location = new Point(167, 70);
            btOK.Name = "btOK";
            btOK.Size = new Size(75, 23);
            btOK.Text = "OK";
            btOK.UseVisualStyleBackColor = true;
            // About
            AcceptButton = btOK;
            ClientSize = new Size(254, 105);
            Controls.Add(lblName);
            Controls.Add(lblVersion);
            Controls.Add(btOK);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "About";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Über LastSharp";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
