/*
 * Shows a small, fixed-size, centred dialog whose only control is a label filling it, and lets the
 * caller change the label's text through SetFilename while a download is under way.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Mivavan.Clients.Windows.Stub
{
    public class DownloadingForm : Form
    {
        private readonly Label _label;

        public DownloadingForm()
        {
            Text = "Mivavan";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            // With no control box the window has no close button, so it stays up until the code
            // that showed it closes it.
            ControlBox = false;
            ClientSize = new Size(360, 60);

            _label = new Label();
            _label.Dock = DockStyle.Fill;
            _label.TextAlign = ContentAlignment.MiddleCenter;
            Controls.Add(_label);
        }

        // Shown outside a message loop: under Mono the window maps and paints only once its messages are pumped.
        protected override void SetVisibleCore(bool value)
        {
            base.SetVisibleCore(value);
            Application.DoEvents();
        }

        public void SetFilename(string filename)
        {
            _label.Text = "Downloading " + filename + "...";
        }
    }
}
