// Stand-in for the client program's main window: one button that throws, to reach the launcher's error report.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace StubClient.App
{
    public class MainForm : Form
    {
        public MainForm()
        {
            Text = "Stand-in client";
            ClientSize = new Size(320, 120);

            Button throwButton = new Button();
            throwButton.Text = "Throw an exception";
            throwButton.AutoSize = true;
            throwButton.Location = new Point(80, 45);
            throwButton.Click += new EventHandler(ThrowButton_Click);
            Controls.Add(throwButton);
        }

        private void ThrowButton_Click(object sender, EventArgs e)
        {
            throw new InvalidOperationException("The stand-in client's button was clicked.");
        }
    }
}
