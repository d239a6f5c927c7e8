/*
 * Runs an action that may depend on the network and, whenever it throws, asks the user in a
 * Retry/Cancel dialog whether to run it again or end the process.
 */
using System;
using System.Windows.Forms;

namespace Mivavan.Clients.Windows.Stub
{
    public class NetBasedActionRetryer
    {
        /// <summary>
        /// Loops with no limit: a normal return breaks out, Retry reruns the whole action from its
        /// start, so the action must be safe to repeat, and Cancel exits with code 1.
        /// </summary>
        public static void RetryUntilSuccessfulOrExit(Action action)
        {
            while (true)
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    DialogResult dr = ShowInternetProblemsDialog(ex);
                    if (dr == DialogResult.Cancel)
                        Environment.Exit(1);
                    continue;
                }
                break;
            }
        }

        private static DialogResult ShowInternetProblemsDialog(Exception ex)
        {
            // The exception message becomes the dialog caption, while the body is fixed text.
            return MessageBox.Show(
                "There was a problem making sure your Mivavan software is up-to-date.  This could be because you are not connected to the Internet." + Environment.NewLine + Environment.NewLine +
                "Check your Internet connection and click Retry, or click Cancel to exit Mivavan.",
                ex.Message,
                MessageBoxButtons.RetryCancel,
                MessageBoxIcon.Stop
                );
        }
    }
}
