/*
 * Shows a borderless, centred window that stays out of the taskbar. Its picture box fills the
 * window and zooms the splash image to fit while keeping the image's proportions.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Mivavan.Clients.Windows.Stub
{
    public class SplashScreenForm : Form
    {
        private readonly PictureBox _pictureBox;

        public SplashScreenForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            ClientSize = new Size(400, 250);

            _pictureBox = new PictureBox();
            _pictureBox.Dock = DockStyle.Fill;
            _pictureBox.SizeMode = PictureBoxSizeMode.Zoom;
            Controls.Add(_pictureBox);
        }

        // Shown outside a message loop: under Mono the window maps and paints only once its messages are pumped.
        protected override void SetVisibleCore(bool value)
        {
            base.SetVisibleCore(value);
            Application.DoEvents();
        }

        public void SetImage()
        {
            // The image comes from the PNG embedded in this assembly under that manifest name.
            // Until SetImage is called, the window shows no picture.
            _pictureBox.Image = Image.FromStream(typeof(SplashScreenForm).Assembly.GetManifestResourceStream("Mivavan.Clients.Windows.Stub.Resources.Splash.png"));
        }
    }
}
