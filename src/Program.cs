/*
 * Starts the desktop client by fetching a boot descriptor, then loading a named entry DLL through
 * a local cache filled from the web and calling its startup method. Main keeps a fixed order: the
 * descriptor comes first, because the cache needs its DLL base URL and the error handlers need its
 * report URL. The cache and its assembly-resolve hook come next, then the global error handlers,
 * the splash screen and the boot call. The network steps run inside the retry helper and store
 * their results in static fields that later steps read.
 */
using System;
using System.Reflection;
using System.Windows.Forms;

namespace Mivavan.Clients.Windows.Stub
{
    internal static class Program
    {
        const string DefaultBootInfoUrl = "https://downloads.example/windows/boot4.xml";

        private static SplashScreenForm _splashScreenForm;
        private static BootInfo _bootInfo;
        private static string _bootInfoUrl;
        private static WebBackedDllCache _webBackedDllCache;

        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            CommandLineArguments commandLineArguments = new CommandLineArguments(args);

            NetBasedActionRetryer.RetryUntilSuccessfulOrExit(() =>
            {
                // A --boot:url argument replaces the built-in descriptor URL; the argument is read
                // again on every retry.
                _bootInfoUrl = commandLineArguments.GetOptionValue("boot", DefaultBootInfoUrl);
                _bootInfo = new BootInfo(_bootInfoUrl);
            });

            NetBasedActionRetryer.RetryUntilSuccessfulOrExit(() =>
            {
                _webBackedDllCache = new WebBackedDllCache(_bootInfo.DllsBaseUrl);
                // Hooking AssemblyResolve means any dependency the runtime cannot find is fetched
                // through the same cache, named by its assembly name and version.
                AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(_webBackedDllCache.CurrentDomainAssemblyResolve);
            });

            ConfigureUnhandledExceptions();

            ShowSplashScreen();

            RunBootMethod();

            _splashScreenForm.Close();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void RunBootMethod()
        {
            // Any failure here, including an exception thrown by the boot code itself, tosses the
            // cached boot DLL, so Retry downloads a fresh copy before trying again.
            NetBasedActionRetryer.RetryUntilSuccessfulOrExit(() =>
            {
                try
                {
                    Assembly assemblyFromWebBackedDllCache = _webBackedDllCache.GetAssembly(_bootInfo.BootDllName);
                    Type type = assemblyFromWebBackedDllCache.GetType(_bootInfo.BootTypeName);
                    // GetMethod finds a public method by name, and Invoke with a null target and
                    // no arguments requires that method to be static and parameterless.
                    MethodInfo method = type.GetMethod(_bootInfo.BootMethodName);
                    // it's up to the boot code to run the Form.MessagePump, or Application.Run(...)
                    method.Invoke(null, new object[0]);
                }
                catch (Exception)
                {
                    // It's possible that the boot dll has gotten corrupted somehow so let's invalidate it from the cache
                    // (Windows won't delete a dll that is loaded; a failed toss mustn't hide the error that got us here)
                    try
                    {
                        _webBackedDllCache.Toss(_bootInfo.BootDllName);
                    }
                    catch (Exception) { }
                    throw;
                }
            });
        }

        private static void ShowSplashScreen()
        {
            _splashScreenForm = new SplashScreenForm();
            _splashScreenForm.Show();
            // Update forces an immediate repaint, which is needed because no message loop is
            // running yet to paint the form.
            _splashScreenForm.Update();
            _splashScreenForm.SetImage();
            _splashScreenForm.Update();
        }

        private static void ConfigureUnhandledExceptions()
        {
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
            Application.ThreadException += new System.Threading.ThreadExceptionEventHandler(Application_ThreadException);
        }

        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                // ErrorReportUrl is available here because the handlers are attached only after
                // the boot descriptor has loaded; the finally block exits with code 1 even if
                // showing the form fails.
                ShowReportErrorForm((Exception)e.ExceptionObject);
            }
            finally
            {
                Environment.Exit(1);
            }
        }

        private static void ShowReportErrorForm(Exception exceptionObject)
        {
            ReportErrorForm reportErrorForm = new ReportErrorForm();
            reportErrorForm.BindTo(exceptionObject, _bootInfo.ErrorReportUrl);
            reportErrorForm.ShowDialog();
        }

        public static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            try
            {
                ShowReportErrorForm(e.Exception);
            }
            finally
            {
                Environment.Exit(1);
            }
        }
    }
}
