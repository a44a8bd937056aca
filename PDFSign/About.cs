/*
 * Shows a fixed-size About dialog that hosts a shared about control, filled from the executing
 * assembly with the program's name, logo and contact strings. When activation is not allowed, a
 * close button returning DialogResult.OK is laid over the activate button's position.
 */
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
        private CommonAboutControl aboutControl = new CommonAboutControl();

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="showActivation"></param>
        public About(bool showActivation)
        {
            // Runs first so the form's size, icon and border are set before the about control is
            // placed and added.
            InitializeComponent();

            aboutControl.Location = new Point(11, 12);
            aboutControl.Size = new Size(365, 139);
            aboutControl.SetLogo(Resources.pdf_sign);
            aboutControl.Init(System.Reflection.Assembly.GetExecutingAssembly(), "PDFSign", "www.vendor.example", "office@vendor.example");
            aboutControl.ActivateButton.Text = Resources.activate;

            // if activation not allowed, show close button instead of activate
            if (!showActivation)
            {
                Button button = new Button();
                button.Text = Resources.strClose;
                // Copying the activate button's bounds puts the close button exactly where the
                // activate button would have been.
                button.Bounds = aboutControl.ActivateButton.Bounds;
                aboutControl.Controls.Add(button);
                // With this result set, clicking the button closes the dialog when it is shown
                // modally, with no click handler needed.
                button.DialogResult = DialogResult.OK;
                aboutControl.HideActivateButton(false);
            }

            this.Controls.Add(aboutControl);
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
