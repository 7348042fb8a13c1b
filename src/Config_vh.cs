/*
 * Loads the service's remote server settings once, from DomainService.config beside the
 * executable, and exposes them through a static property. The static constructor runs LoadConfig
 * before any member is first used. A missing file or a malformed section therefore surfaces as a
 * TypeInitializationException on first access, wrapping the original error. LoadConfig hands the
 * root element's ServerConfig child to the nested ServerConfig class, which reads the host and
 * port text.
 */
using System;
using System.Xml;
using System.IO;
using System.Windows.Forms;

namespace DomainUploadService
{
    class Config_vh
    {
        private static readonly string FILENAME;
        private static ServerConfig _serverConfig;

        static Config_vh()
        {
            FILENAME = Application.StartupPath + "\\DomainService.config";
            _serverConfig = null;
            LoadConfig();
        }
        /// <summary>
        /// 生意接收端配置
        /// </summary>
        /// <returns></returns>
        public static ServerConfig RemoteServer
        {
            get { return _serverConfig; }
        }

        /// <summary>
        /// 读取配置文件
        /// </summary>
        public static void LoadConfig()
        {
            XmlDocument doc = new XmlDocument();
            if (File.Exists(FILENAME))
            {
                doc.Load(FILENAME);
                // The file needs a root element whose direct child ServerConfig holds host and
                // port children. If that child is absent, SelectSingleNode yields null and the
                // ServerConfig constructor throws.
                _serverConfig = new ServerConfig(doc.DocumentElement.SelectSingleNode("./ServerConfig"));             
            }
            else
            {
                throw new ArgumentException("System Config File Is Non-exsisted! " + FILENAME);
            }
        }

        /// <summary>
        /// 解析Web服务器配置节点
        /// </summary>
        public class ServerConfig
        {
            /// <summary>
            /// Both fields are static, so every ServerConfig instance returns the host and port of
            /// the most recently constructed one.
            /// </summary>
            private static string _host;
            private static int _port;

            public ServerConfig(XmlNode xmlNode)
            {
                if (xmlNode != null)
                {
                    _host = xmlNode.SelectSingleNode("./host").InnerText;
                    // int.Parse throws FormatException for non-numeric port text, which fails the
                    // whole config load.
                    _port = int.Parse(xmlNode.SelectSingleNode("./port").InnerText);
                }
                else
                {
                    throw new Exception("vhadmin config error, vh confing element null");
                }
            }

            public string Host
            {
                get { return _host; }
            }

            public int Port
            {
                get { return _port; }
            }
        }
    }
}
