/*
 * Shows an exception dump and lets the user choose whether to POST it to an error report URL.
 * BindTo stores the URL and fills the read-only text box with the dump from ExceptionDumpCreator.
 * Send uploads exactly the text in the text box and closes the form only if the upload succeeds.
 * Don't Send closes it at once. BindTo has to run before Send is pressed.
 */
using System;
using System.Drawing;
using System.Net;
using System.Windows.Forms;

namespace Mivavan.Clients.Windows.Stub
{
    public class ReportErrorForm : Form
    {
        private readonly TextBox _reportTextBox;
        private string _errorReportUrl;

        public ReportErrorForm()
        {
            Text = "Mivavan - Error Report";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(640, 420);

            Label messageLabel = new Label();
            messageLabel.Text = "Mivavan has run into a problem. Please send this report so that it can be fixed.";
            messageLabel.Dock = DockStyle.Top;

            _reportTextBox = new TextBox();
            _reportTextBox.Multiline = true;
            _reportTextBox.ReadOnly = true;
            _reportTextBox.ScrollBars = ScrollBars.Both;
            _reportTextBox.WordWrap = false;
            _reportTextBox.Dock = DockStyle.Fill;

            Button sendButton = new Button();
            sendButton.Text = "Send";
            sendButton.Click += new EventHandler(SendButton_Click);

            Button dontSendButton = new Button();
            dontSendButton.Text = "Don't Send";
            dontSendButton.Click += new EventHandler(DontSendButton_Click);

            FlowLayoutPanel buttonPanel = new FlowLayoutPanel();
            buttonPanel.FlowDirection = FlowDirection.RightToLeft;
            buttonPanel.Dock = DockStyle.Bottom;
            buttonPanel.AutoSize = true;
            // With right-to-left flow the first button added sits at the right edge, so Don't Send
            // is rightmost and Send is to its left.
            buttonPanel.Controls.Add(dontSendButton);
            buttonPanel.Controls.Add(sendButton);

            // Docking is laid out from the last control added back to the first, so the text box,
            // added first, fills whatever the label and the button panel leave.
            Controls.Add(_reportTextBox);
            Controls.Add(messageLabel);
            Controls.Add(buttonPanel);
            // Enter triggers Send and Escape triggers Don't Send.
            AcceptButton = sendButton;
            CancelButton = dontSendButton;
        }

        public void BindTo(Exception exception, string errorReportUrl)
        {
            _errorReportUrl = errorReportUrl;
            _reportTextBox.Text = ExceptionDumpCreator.DumpExceptionToString(exception);
        }

        private void SendButton_Click(object sender, EventArgs e)
        {
            try
            {
                WebClient webClient = new WebClient();
                webClient.UploadString(_errorReportUrl, "POST", _reportTextBox.Text);
            }
            catch (Exception ex)
            {
                MessageBox.Show("The error report could not be sent: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            Close();
        }

        private void DontSendButton_Click(object sender, EventArgs e)
        {
            Close();
        }
    }
}
