using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using PDFSign.Properties;
using System.Reflection;
using System.Xml.Serialization;

using NETCommon.UI.Controls;

namespace PDFSign
{
    /// <summary>
    /// Displays information about the program
    /// </summary>
    public class About : Form
    {
        private CommonAboutControl ca = new CommonAboutControl();

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="showActivation"></param>
        public About(bool showActivation)
        {
            InitializeComponent();

            ca.Location = new Point(11, 12);
            ca.Size = new Size(365, 139);
            ca.SetLogo(Resources.pdf_sign);
            ca.Init(System.Reflection.Assembly.GetExecutingAssembly(), "PDFSign", "www.vendor.example", "office@vendor.example");
            ca.ActivateButton.Text = Resources.activate;

            // if activation not allowed, show close button instead of activate
            if (!showActivation)
            {
                Button button = new Button();
                button.Text = Resources.strClose;
                button.Bounds = ca.ActivateButton.Bounds;
                ca.Controls.Add(button);
                button.DialogResult = DialogResult.OK;
                ca.HideActivateButton(false);
            }

            this.Controls.Add(ca);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(About));
            this.SuspendLayout();
            // 
            // About
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(261, 153);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "About";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "About PDFSign";
            this.ResumeLayout(false);
        }
    }
}
