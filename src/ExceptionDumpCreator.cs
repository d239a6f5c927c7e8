/*
 * Builds a plain-text crash report for an exception, with sections on the host process and
 * machine, on the exception itself, and on every module loaded into the current process. Each
 * section is written line by line to an in-memory writer between fixed separator rules. The nested
 * error messages are gathered by a helper that follows the inner-exception chain. The result is
 * returned as one string, and nothing is written to disk here.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace Mivavan.Clients.Windows.Stub
{
    public static class ExceptionDumpCreator
    {
        public static string DumpExceptionToString(Exception exception)
        {
            Assembly entryAssembly = Assembly.GetEntryAssembly();
            Process thisProcess = Process.GetCurrentProcess();

            StringWriter writer = new StringWriter();

            writer.WriteLine("==============================================================================");
            writer.WriteLine(entryAssembly.FullName);
            writer.WriteLine("------------------------------------------------------------------------------");
            writer.WriteLine("Application Information");
            writer.WriteLine("------------------------------------------------------------------------------");
            writer.WriteLine("Program      : " + entryAssembly.Location);
            // The time uses a fixed day/month/year pattern instead of the current culture's
            // format, and the culture name is logged on its own line.
            writer.WriteLine("Time         : " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"));
            writer.WriteLine("User         : " + Environment.UserName);
            writer.WriteLine("Computer     : " + Environment.MachineName);
            writer.WriteLine("OS           : " + Environment.OSVersion.ToString());
            writer.WriteLine("Culture      : " + CultureInfo.CurrentCulture.Name);
            writer.WriteLine("Processors   : " + Environment.ProcessorCount);
            writer.WriteLine("Working Set  : " + Environment.WorkingSet);
            writer.WriteLine("Framework    : " + Environment.Version);
            // Run time is the TimeSpan elapsed since the process started, printed in the default
            // TimeSpan format, for example 00:03:12.5000000.
            writer.WriteLine("Run Time     : " + (DateTime.Now - Process.GetCurrentProcess().StartTime).ToString());
            writer.WriteLine("------------------------------------------------------------------------------");
            writer.WriteLine("Exception Information");
            writer.WriteLine("------------------------------------------------------------------------------");
            writer.WriteLine("Source       : " + exception.Source.Trim());
            writer.WriteLine("Method       : " + exception.TargetSite.Name);
            writer.WriteLine("Type         : " + exception.GetType().ToString());
            writer.WriteLine("Error        : " + GetExceptionStack(exception));
            writer.WriteLine("Stack Trace  : " + exception.StackTrace.Trim());
            writer.WriteLine("------------------------------------------------------------------------------");
            writer.WriteLine("Loaded Modules");
            writer.WriteLine("------------------------------------------------------------------------------");

            // Each module is written as path | file version | memory size. Reading the file
            // version can throw when the module's file is missing, which gets a fallback line. Any
            // other error skips that module, so one bad module cannot stop the rest of the dump.
            foreach (ProcessModule module in thisProcess.Modules)
            {
                try
                {
                    writer.WriteLine(module.FileName + " | " +
                        module.FileVersionInfo.FileVersion + " | " +
                        module.ModuleMemorySize);
                }
                catch (FileNotFoundException)
                {
                    writer.WriteLine("File Not Found: " + module.ToString());
                }
                catch (Exception) { }
            }
            writer.WriteLine("==============================================================================");

            return writer.ToString();
        }

        /// <summary>
        /// Joins the messages of the exception and of each inner exception, outermost first, one
        /// per line; an exception with message "A" wrapping one with "B" gives "A", a newline, then
        /// "B".
        /// </summary>
        static string GetExceptionStack(Exception e)
        {
            StringBuilder exceptionSb = new StringBuilder();
            exceptionSb.Append(e.Message);
            while (e.InnerException != null)
            {
                e = e.InnerException;
                exceptionSb.Append(Environment.NewLine);
                exceptionSb.Append(e.Message);
            }
            return exceptionSb.ToString();
        }
    }
}
