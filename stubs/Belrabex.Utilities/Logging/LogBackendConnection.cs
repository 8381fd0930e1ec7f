// Stand-in for the maker's utility library: upload of stats-log messages to the log backend.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Belrabex.Utilities.Logging.StatsLog;
using log4net;

namespace Belrabex.Utilities.Logging
{
    public interface ILogBackendConnection
    {
        /// <summary>
        /// Sends one message; a failure throws.
        /// </summary>
        void UploadData(StatsLogMessage message);
    }

    /// <summary>
    /// Posts each message as XML (or, encrypted with the licence's XmlKey, as Base64 text) to
    /// <c>apiUrl + "upload/" + corpId + "?type=" + message type name</c>.
    /// </summary>
    public class LogBackendConnection : ILogBackendConnection
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(LogBackendConnection));

        private readonly string _name;
        private readonly string _apiUrl;
        private readonly string _corpId;
        private readonly TimeSpan _sendTimeout;
        private readonly string _xmlKey;
        private readonly bool _encrypt;

        public LogBackendConnection(string name, string apiUrl, string corpId, TimeSpan sendTimeout, string xmlKey, bool encrypt)
        {
            _name = name;
            _apiUrl = apiUrl;
            _corpId = corpId;
            _sendTimeout = sendTimeout;
            _xmlKey = xmlKey;
            _encrypt = encrypt;
        }

        public void UploadData(StatsLogMessage message)
        {
            if (message == null)
            {
                throw new ArgumentNullException("message");
            }

            string type = message.GetType().Name;
            string body = Serialize(message);
            if (_encrypt)
            {
                body = SecurityUtility.CreateSecurityUtilityObject(_xmlKey).EncryptString(body);
            }

            string url = _apiUrl + "upload/" + Uri.EscapeDataString(_corpId ?? string.Empty) + "?type=" + Uri.EscapeDataString(type);
            Logger.DebugFormat("{0}: uploading {1} to {2}", _name, type, url);

            byte[] data = new UTF8Encoding(false).GetBytes(body);
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "text/plain; charset=utf-8";
            request.ContentLength = data.Length;
            request.Timeout = _sendTimeout.TotalMilliseconds >= int.MaxValue ? -1 : (int)_sendTimeout.TotalMilliseconds;
            request.ReadWriteTimeout = request.Timeout;
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(data, 0, data.Length);
            }
            // A status other than 2xx throws WebException here.
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                Logger.DebugFormat("{0}: {1} uploaded, HTTP {2}", _name, type, (int)response.StatusCode);
            }
        }

        private static string Serialize(StatsLogMessage message)
        {
            var settings = new XmlWriterSettings { Indent = false, Encoding = new UTF8Encoding(false) };
            using (var stream = new MemoryStream())
            {
                using (XmlWriter writer = XmlWriter.Create(stream, settings))
                {
                    new XmlSerializer(message.GetType()).Serialize(writer, message);
                }
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }
    }
}
