/*
 * Keeps versioned DLLs in a per-user folder under local application data and downloads a missing
 * one from a web base URL on first use before loading it. A request for name N looks for N.dll in
 * the cache. If the file is absent, it fetches N.dll.gz, decompresses it through two temporary
 * files and copies the result into the cache. The same lookup serves direct calls and the
 * runtime's assembly-resolve event. A cached file is not fetched again until it is tossed.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;

namespace Mivavan.Clients.Windows.Stub
{
    public class WebBackedDllCache
    {
        private readonly string _dllsBaseUrl;
        private readonly string _dllsCacheDirectory;

        public WebBackedDllCache(string dllsBaseUrl)
        {
            _dllsBaseUrl = dllsBaseUrl;

            _dllsCacheDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mivavan");
            _dllsCacheDirectory = Path.Combine(_dllsCacheDirectory, "dlls");
        }

        private static void EnsurePath(string directoryName)
        {
            // Any parent directories that don't exist...
            if (Path.GetDirectoryName(directoryName) != null)
            {
                EnsurePath(Path.GetDirectoryName(directoryName));
            }

            // Make the directory itself
            Directory.CreateDirectory(directoryName);
        }

        public string DllsBaseUrl
        {
            get
            {
                string path = _dllsBaseUrl;
                if(!path.EndsWith("/"))
                    path += "/";
                return path;
            }
        }

        protected Uri DllsBaseUri
        {
            get
            {
                return new Uri(DllsBaseUrl);
            }
        }

        protected string GetZippedDllUrl(string dllName)
        {
            Uri uri = new Uri(DllsBaseUri, dllName + ".dll.gz");
            return uri.ToString();
        }

        protected string GetMd5Url(string dllName)
        {
            Uri uri = new Uri(DllsBaseUri, dllName + ".dll.md5");
            return uri.ToString();
        }

        public Assembly CurrentDomainAssemblyResolve(object sender, ResolveEventArgs args)
        {
            // Serializer and satellite resource assemblies return null, so the runtime handles
            // them in its usual way and no download is attempted.
            if (args.Name.Contains("XmlSerializers"))
                return null;

            if (args.Name.Contains(".resources"))
                return null;

            AssemblyName assemblyName = new AssemblyName(args.Name);
            if (assemblyName.Version == null)
                return null;

            string dllName = assemblyName.Name + "_" + assemblyName.Version.ToString();
            return GetAssembly(dllName);
        }

        public Assembly GetAssembly(string assemblyName)
        {
            string dllFilename = GetCachePathAndFilename(assemblyName);

            if (!File.Exists(dllFilename))
            {
                EnsurePath(_dllsCacheDirectory);

                DownloadingForm downloadingForm = new DownloadingForm();
                downloadingForm.SetFilename(assemblyName);
                // The form is updated by hand because the download below blocks this thread, so
                // the form would not be painted otherwise.
                downloadingForm.Show();
                downloadingForm.Update();
                string downloadedZippedDrivePathAndFilename = null;
                string downloadedAndUnzippedDrivePathAndFilename = null;
                try
                {
                    downloadedZippedDrivePathAndFilename = Path.GetTempFileName();

                    // Download the dll for sure
                    string zippedDllUrl = GetZippedDllUrl(assemblyName);
                    WebClient webClient = new WebClient();
                    webClient.DownloadFile(zippedDllUrl, downloadedZippedDrivePathAndFilename);

                    downloadedAndUnzippedDrivePathAndFilename = Path.GetTempFileName();

                    using (GZipStream gzip = new GZipStream(File.OpenRead(downloadedZippedDrivePathAndFilename), CompressionMode.Decompress))
                    {
                        using (FileStream finalFile = new FileStream(downloadedAndUnzippedDrivePathAndFilename, FileMode.Create, FileAccess.Write))
                        {
                            int bufferSize = 8 * 1024;
                            int bytesRead = 0;

                            byte[] buffer = new byte[bufferSize];

                            // Read returns zero only at the end of the decompressed stream, and
                            // each chunk of up to 8 KiB is written as it is read.
                            while ((bytesRead = gzip.Read(buffer, 0, bufferSize)) > 0)
                            {
                                finalFile.Write(buffer, 0, bytesRead);
                            }
                            finalFile.Close();
                        }
                    }

                    // The cache file is written only after decompression has completed, so a
                    // failed download or decompression never leaves a file under the cache name.
                    File.Copy(downloadedAndUnzippedDrivePathAndFilename, GetCachePathAndFilename(assemblyName));
                }
                catch (Exception)
                {
                    throw;
                }
                finally
                {
                    downloadingForm.Close();

                    // Try to be sure that these files go away...
                    try
                    {
                        // If an early step failed, a path may still be null and Delete throws;
                        // cleanup errors are swallowed so they never replace the exception that is
                        // already propagating.
                        File.Delete(downloadedZippedDrivePathAndFilename);
                        File.Delete(downloadedAndUnzippedDrivePathAndFilename);
                    }
                    catch (Exception) { }
                }
            }
            return Assembly.LoadFrom(dllFilename);
        }

        protected string GetCachePathAndFilename(string dllName)
        {
            return Path.Combine(_dllsCacheDirectory, dllName + ".dll");
        }

        /// <summary>
        /// Removes the cached copy so the next GetAssembly call downloads the DLL again; a missing
        /// file is not an error.
        /// </summary>
        public void Toss(string dllName)
        {
            string pathAndFilename = GetCachePathAndFilename(dllName);
            if (File.Exists(pathAndFilename))
            {
                File.Delete(pathAndFilename);
            }
        }
    }
}
