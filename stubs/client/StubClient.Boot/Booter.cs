// Stand-in for the client program's boot code: the launcher calls Boot() and it runs the main window.
using System.Windows.Forms;
using StubClient.App;

namespace StubClient.Boot
{
    public static class Booter
    {
        public static void Boot()
        {
            Application.Run(new MainForm());
        }
    }
}
