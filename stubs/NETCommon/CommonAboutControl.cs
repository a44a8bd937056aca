/*
 * Stand-in for the maker's CommonAboutControl (another library of theirs, which can't be had):
 * a plain About panel with a logo, the product, its version, web and e-mail addresses, and an Activate button.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace NETCommon.UI.Controls
{
    public class CommonAboutControl : UserControl
    {
        private PictureBox logo = new PictureBox();
        private Label info = new Label();

        public Button ActivateButton { get; private set; }

        public CommonAboutControl()
        {
            logo.Bounds = new Rectangle(0, 0, 64, 64);
            logo.SizeMode = PictureBoxSizeMode.Zoom;
            info.Bounds = new Rectangle(72, 0, 170, 100);
            ActivateButton = new Button();
            ActivateButton.Bounds = new Rectangle(165, 110, 75, 23);
            Controls.AddRange(new Control[] { logo, info, ActivateButton });
        }

        public void SetLogo(Image image)
        {
            logo.Image = image;
        }

        public void Init(Assembly assembly, string product, string web, string email)
        {
            info.Text = product + "\nVersion " + assembly.GetName().Version + "\n\n" + web + "\n" + email;
        }

        /// <param name="collapse">
        /// True also gives up the button's room at the bottom
        /// </param>
        public void HideActivateButton(bool collapse)
        {
            ActivateButton.Visible = false;
            if (collapse)
                Height = ActivateButton.Top;
        }
    }
}
