/*
 * Downloads and parses an XML boot descriptor from a URL and keeps five required settings from it:
 * where DLLs are fetched, which DLL, type and method start the program, and where errors are
 * reported. The constructor does all network and parsing work up front, so any failure surfaces as
 * an exception from construction, and every property afterwards just returns a stored string.
 */
using System.Diagnostics;
using System.Xml;

namespace Mivavan.Clients.Windows.Stub
{
    public class BootInfo
    {
        private readonly string _bootInfoUrl;
        private string _dllsBaseUrl;
        private string _bootDllName;
        private string _bootTypeName;
        private string _bootMethodName;
        private string _errorReportUrl;

        protected XmlDocument _xmlDoc;

        public BootInfo(string bootInfoUrl)
        {
            _bootInfoUrl = bootInfoUrl;
            _xmlDoc = new XmlDocument();
            XmlReaderSettings settings = new XmlReaderSettings();
            // Ignore lets a descriptor that carries a DOCTYPE load, where the default setting
            // rejects it with an exception.
            settings.DtdProcessing = DtdProcessing.Ignore;
            using (XmlReader reader = XmlReader.Create(_bootInfoUrl, settings))
            {
                _xmlDoc.Load(reader);
            }

            _dllsBaseUrl = GetValue("DllsBaseUrl");
            _bootDllName = GetValue("BootDllName");
            _bootTypeName = GetValue("BootTypeName");
            _bootMethodName = GetValue("BootMethodName");
            _errorReportUrl = GetValue("ErrorReportUrl");
        }

        public string DllsBaseUrl
        {
            get { return _dllsBaseUrl; }
        }

        public string BootDllName
        {
            get { return _bootDllName; }
        }

        public string BootTypeName
        {
            get { return _bootTypeName; }
        }

        public string BootMethodName
        {
            get { return _bootMethodName; }
        }

        public string ErrorReportUrl
        {
            get { return _errorReportUrl; }
        }

        protected string GetValue(string tagName)
        {
            Debug.Assert(_xmlDoc != null);
            Debug.Assert(_xmlDoc.DocumentElement != null);
            // The path is absolute, so the root element must be BootInfo; "ErrorReportUrl", for
            // example, selects /BootInfo/ErrorReportUrl, and only the first match is read.
            XmlNodeList nodeList = _xmlDoc.DocumentElement.SelectNodes("/BootInfo/" + tagName);
            Debug.Assert(nodeList != null, "nodeList != null");
            Debug.Assert(nodeList.Count > 0);
            string value = nodeList[0].InnerText.Trim();
            Debug.Assert(!string.IsNullOrEmpty(value));
            return value;
        }
    }
}
