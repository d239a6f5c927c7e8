/*
 * Checks the launcher end to end and its parts one by one. The end-to-end tests gzip this test
 * assembly into a temporary dlls folder and write a boot XML naming MarkingBoot as the boot type.
 * They then run the built launcher under mono and watch for the mark the boot method writes and
 * for the cached DLL. The other tests drive BootInfo, NetBasedActionRetryer, WebBackedDllCache and
 * ReportErrorForm in process, and a timer answers any message box so a modal box does not block
 * the test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Timer = System.Windows.Forms.Timer;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mivavan.Clients.Windows.Stub.Tests
{
    // The boot methods that the launcher runs in the end-to-end tests: each leaves a mark, then returns or throws.
    public static class MarkingBoot
    {
        public static void Boot()
        {
            // The mark lands in whatever XDG_DATA_HOME this process has, which StartLauncher
            // points at the test folder's data directory.
            File.WriteAllText(Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME"), "booted"), "booted");
        }

        public static void Fail()
        {
            Boot();
            // Writing the mark before throwing lets a test tell that the boot method did run
            // before the failure.
            throw new InvalidOperationException("boot failed");
        }
    }

    public class LauncherTests
    {
        /// <summary>
        /// This assembly serves both as the DLL the launcher downloads and as the place to find the
        /// launcher executable built beside it.
        /// </summary>
        private static readonly string TestDllPath = typeof(LauncherTests).Assembly.Location;

        // A temporary folder with dlls/<dllName>.dll.gz, the gzip of this test assembly, and data/ as XDG_DATA_HOME.
        private static string MakeDllsFolder(string dllName)
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(Path.Combine(folder, "dlls"));
            // The nested usings dispose the gzip stream before the file, so all compressed data is
            // flushed to the file before anything reads it.
            using (FileStream gzFile = File.Create(Path.Combine(folder, "dlls", dllName + ".dll.gz")))
            using (GZipStream gzip = new GZipStream(gzFile, CompressionMode.Compress))
            {
                byte[] dll = File.ReadAllBytes(TestDllPath);
                gzip.Write(dll, 0, dll.Length);
            }
            // Setting the variable in this process lets in-process WebBackedDllCache tests cache
            // under the folder. Because it is process-wide, the assembly turns off parallel test
            // runs.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(folder, "data"));
            return folder;
        }

        private static string CachedDll(string folder, string dllName)
        {
            // The tests expect the cache to keep each DLL decompressed under Mivavan/dlls inside
            // XDG_DATA_HOME, named after the DLL name.
            return Path.Combine(folder, "data", "Mivavan", "dlls", dllName + ".dll");
        }

        // Runs action while a timer answers each message box that it shows; returns the boxes' captions.
        private static List<string> AnsweringMessageBoxes(DialogResult answer, Action action)
        {
            List<string> captions = new List<string>();
            using (Timer timer = new Timer())
            {
                timer.Interval = 200;
                timer.Tick += delegate
                {
                    // A Windows Forms timer ticks on the UI thread and keeps ticking while a modal
                    // box runs its own loop. Setting DialogResult on a modal form ends that loop,
                    // and the ToList copy is taken before any box is answered.
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                    {
                        captions.Add(box.Text);
                        box.DialogResult = answer;
                    }
                };
                timer.Start();
                // The timer is disposed as soon as action returns, so no box shown afterwards is
                // answered.
                action();
            }
            return captions;
        }

        // Writes a boot XML whose boot DLL is folder's Boot_1.0.0.0 and whose boot method is MarkingBoot's bootMethodName; returns its URL.
        private static string WriteBootXml(string folder, string bootMethodName)
        {
            string bootXml = Path.Combine(folder, "boot4.xml");
            File.WriteAllText(bootXml,
                "<BootInfo><DllsBaseUrl>" + new Uri(Path.Combine(folder, "dlls")).AbsoluteUri + "</DllsBaseUrl>" +
                "<BootDllName>Boot_1.0.0.0</BootDllName>" +
                "<BootTypeName>" + typeof(MarkingBoot).FullName + "</BootTypeName>" +
                "<BootMethodName> " + bootMethodName + " </BootMethodName>" +
                "<ErrorReportUrl>http://127.0.0.1:1/errors</ErrorReportUrl></BootInfo>");
            return new Uri(bootXml).AbsoluteUri;
        }

        // Starts the built launcher as its users do, on the boot XML of WriteBootXml.
        private static Process StartLauncher(string folder, string bootMethodName)
        {
            string launcher = Path.Combine(Path.GetDirectoryName(TestDllPath), "Mivavan.Clients.Windows.Stub.exe");
            // The boot XML goes to the launcher as a file URL after --boot:. The launcher path is
            // quoted so that a path with spaces stays one argument.
            ProcessStartInfo startInfo = new ProcessStartInfo("mono", "\"" + launcher + "\" --boot:" + WriteBootXml(folder, bootMethodName));
            // EnvironmentVariables only apply to the child process when UseShellExecute is false.
            startInfo.UseShellExecute = false;
            startInfo.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(folder, "data");
            return Process.Start(startInfo);
        }

        [Fact]
        public void Program_ReadsBootInfoDownloadsAndCachesTheBootDllAndRunsItsBootMethod()
        {
            string folder = MakeDllsFolder("Boot_1.0.0.0");

            using (Process launcherProcess = StartLauncher(folder, "Boot"))
            {
                // Exit code 0 within 60 seconds means the boot method returned and the launcher
                // ended normally.
                Assert.True(launcherProcess.WaitForExit(60000));
                Assert.Equal(0, launcherProcess.ExitCode);
            }
            Assert.True(File.Exists(Path.Combine(folder, "data", "booted")));
            Assert.True(File.Exists(CachedDll(folder, "Boot_1.0.0.0")));
        }

        [Fact]
        public void Program_TossesTheCachedBootDllWhenTheBootMethodFails()
        {
            string folder = MakeDllsFolder("Boot_1.0.0.0");

            using (Process launcherProcess = StartLauncher(folder, "Fail"))
            {
                Stopwatch waited = Stopwatch.StartNew();
                // Loop until the mark exists and the cached DLL is gone. On each pass the test
                // fails if 60 seconds have passed or if the launcher has exited, since it must
                // still be running after the failed boot.
                while (!File.Exists(Path.Combine(folder, "data", "booted")) || File.Exists(CachedDll(folder, "Boot_1.0.0.0")))
                {
                    Assert.True(waited.Elapsed.TotalSeconds < 60 && !launcherProcess.HasExited);
                    Thread.Sleep(100);
                }
                // The launcher is still running once the condition holds, so it has to be killed.
                launcherProcess.Kill();
            }
        }

        [Fact]
        public void BootInfo_ReadsEachValueFromItsTag()
        {
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

            BootInfo bootInfo = new BootInfo(WriteBootXml(folder, "Start"));

            Assert.Equal(new[] { new Uri(Path.Combine(folder, "dlls")).AbsoluteUri, "Boot_1.0.0.0", typeof(MarkingBoot).FullName, "Start", "http://127.0.0.1:1/errors" },
                new[] { bootInfo.DllsBaseUrl, bootInfo.BootDllName, bootInfo.BootTypeName, bootInfo.BootMethodName, bootInfo.ErrorReportUrl });
        }

        [Fact]
        public void Retryer_ShowsTheRetryBoxOnFailureAndRetriesUntilTheActionSucceeds()
        {
            int tries = 0;

            List<string> captions = AnsweringMessageBoxes(DialogResult.Retry, () =>
                NetBasedActionRetryer.RetryUntilSuccessfulOrExit(() =>
                {
                    // Only the first call throws. With Retry answered, the retryer makes exactly
                    // two tries and shows one box, captioned with the exception's message, "no
                    // network".
                    if (++tries == 1)
                        throw new WebException("no network");
                }));

            Assert.Equal(2, tries);
            Assert.Equal(new[] { "no network" }, captions);
        }

        [Fact]
        public void DllCache_LoadsACachedDllWithoutDownloadingAndToss_RemovesIt()
        {
            string folder = MakeDllsFolder("Client_1.0");
            WebBackedDllCache cache = new WebBackedDllCache(new Uri(Path.Combine(folder, "dlls")).AbsoluteUri);
            cache.GetAssembly("Client_1.0");
            Assert.True(File.Exists(CachedDll(folder, "Client_1.0")));
            // With the source deleted, a download would now fail, so a successful second
            // GetAssembly proves it read the cached copy.
            File.Delete(Path.Combine(folder, "dlls", "Client_1.0.dll.gz"));

            Assembly cached = cache.GetAssembly("Client_1.0");
            cache.Toss("Client_1.0");

            Assert.Equal(typeof(LauncherTests).Assembly.GetName().Name, cached.GetName().Name);
            Assert.False(File.Exists(CachedDll(folder, "Client_1.0")));
            // After Toss neither the cache nor the source holds the DLL, so the next request has
            // to download and fails with WebException.
            Assert.Throws<WebException>(() => cache.GetAssembly("Client_1.0"));
        }

        [Fact]
        public void AssemblyResolve_FetchesNameUnderscoreVersionAndLeavesResourcesAndXmlSerializersToTheRuntime()
        {
            string folder = MakeDllsFolder("Needed.Lib_2.1.0.0");
            // This base URL ends in a slash and the DllCache test's does not, so both forms are
            // exercised.
            WebBackedDllCache cache = new WebBackedDllCache(new Uri(Path.Combine(folder, "dlls")).AbsoluteUri + "/");

            Assembly resolved = cache.CurrentDomainAssemblyResolve(null, new ResolveEventArgs("Needed.Lib, Version=2.1.0.0, Culture=neutral, PublicKeyToken=null"));

            Assert.NotNull(resolved);
            Assert.True(File.Exists(CachedDll(folder, "Needed.Lib_2.1.0.0")));
            // Satellite resource and XmlSerializers requests get null back, leaving them to the
            // runtime's own lookup.
            Assert.Null(cache.CurrentDomainAssemblyResolve(null, new ResolveEventArgs("Needed.Lib.resources, Version=2.1.0.0, Culture=fr")));
            Assert.Null(cache.CurrentDomainAssemblyResolve(null, new ResolveEventArgs("Needed.Lib.XmlSerializers, Version=2.1.0.0")));
        }

        private static Exception Thrown()
        {
            try
            {
                // Throwing and catching gives the exception a stack trace. The inner exception
                // lets the send test check that the inner message follows the outer one in the
                // dump.
                throw new InvalidOperationException("outer", new ArgumentException("inner"));
            }
            catch (Exception ex)
            {
                return ex;
            }
        }

        private static int FreePort()
        {
            // Port 0 makes the operating system pick a free loopback port, which is read back from
            // the bound endpoint before the listener is released.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void ReportErrorForm_SendPostsTheExceptionDumpToTheErrorReportUrlAndCloses()
        {
            // HttpListener prefixes have to end in a slash.
            string url = "http://127.0.0.1:" + FreePort() + "/errors/";
            using (HttpListener listener = new HttpListener())
            {
                listener.Prefixes.Add(url);
                listener.Start();
                string received = null;
                Thread server = new Thread(() =>
                {
                    // The server thread takes a single request and records its method and body.
                    // The Join below waits for it for up to 30 seconds.
                    HttpListenerContext context = listener.GetContext();
                    received = context.Request.HttpMethod + " " + new StreamReader(context.Request.InputStream).ReadToEnd();
                    context.Response.Close();
                });
                server.Start();
                ReportErrorForm form = new ReportErrorForm();
                form.BindTo(Thrown(), url);
                form.Show();

                ((Button)form.AcceptButton).PerformClick();

                Assert.True(server.Join(30000));
                // The body is the text of the form's text box, which the assertions expect to open
                // with equals signs and to hold the outer and inner messages and a module list.
                Assert.StartsWith("POST ====", received);
                Assert.Contains("Error        : outer" + Environment.NewLine + "inner", received);
                Assert.Contains("Loaded Modules", received);
                // No longer being visible shows that Send closed the form after the upload
                // succeeded.
                Assert.False(form.Visible);
            }
        }

        [Fact]
        public void ReportErrorForm_FailedSendSaysSoAndStaysOpen()
        {
            ReportErrorForm form = new ReportErrorForm();
            // Nothing listens on the freshly released port, so the upload fails.
            form.BindTo(Thrown(), "http://127.0.0.1:" + FreePort() + "/errors");
            form.Show();

            List<string> captions = AnsweringMessageBoxes(DialogResult.OK, () => ((Button)form.AcceptButton).PerformClick());

            // Exactly one box appears, captioned with the form's title, and the form stays open
            // until Don't Send closes it.
            Assert.Equal(new[] { form.Text }, captions);
            Assert.True(form.Visible);
            ((Button)form.CancelButton).PerformClick();
            Assert.False(form.Visible);
        }
    }
}
