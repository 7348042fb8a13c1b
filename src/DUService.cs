/*
 * Runs as a Windows service that, on a timer, collects the host names bound to started IIS sites
 * and uploads them over TLS to the configured server. OnStart schedules ServiceRun on a
 * thread-pool timer. Each run opens a new SslClient, gathers the name-to-port map from IIS7, and
 * sends it as XML batches of up to 70 domain elements inside an ip element. Errors during a run
 * are logged and the connection is closed, while the timer keeps firing. OnStop disposes the timer
 * and closes the log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.ServiceProcess;
using System.Threading;
using System.Xml;

namespace DomainUploadService
{
    public class DUService : ServiceBase
    {
        private System.ComponentModel.IContainer components;
        private System.Threading.Timer _threadTimer;
        /// <summary>
        /// 1000 * 3600 / 2 = 1,800,000 ms, so runs repeat every 30 minutes.
        /// </summary>
        public static int _period = (1000 * 3600 / 2);
        
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }       

        private void InitializeComponent()
        {
            this.ServiceName = "DomainUploadService";
        }

        public DUService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            Log.WriteLog("DomainUploadService start...");
            // The first run comes 10 seconds after start, then one every _period ms; the state
            // argument passed here is not read by ServiceRun.
            _threadTimer = new System.Threading.Timer(new TimerCallback(ServiceRun), this, 10*1000, _period);
        }

        protected override void OnStop()
        {
            if (_threadTimer != null)
            {
                _threadTimer.Dispose();
            }
            Log.Close();
        }

        public void ServiceRun(object state)
        {
            SslClient client = null;
            try
            {
                // Reading Config_vh here triggers its static load on the first run. A missing
                // config file therefore shows up as a logged type-initializer error instead of
                // stopping the service.
                client = new SslClient(Config_vh.RemoteServer.Host, Config_vh.RemoteServer.Port);
                if (client == null)
                {
                    Log.WriteLog("Failed to create connection client!");
                    return;
                }
                IIS7 IISv7 = new IIS7();
                Dictionary<string,string> domainDict = new Dictionary<string,string>();
                
                IISv7.getDomainList(ref domainDict);
                // The ServerManager is released as soon as the names are copied into domainDict,
                // before any network sending.
                IISv7.SerManager.Dispose();

                if (domainDict.Count == 0)
                {
                    return;
                }
                
                //发送
                XmlDocument doc = new XmlDocument();
                XmlElement ipNode = doc.CreateElement("ip");

		// A batch is sent each time 70 domains accumulate; for example, 150 domains go out as 70,
		// 70 and a final 10.
		int pageSize = 70;
		int cnt = 0;
                foreach(KeyValuePair<string,string> domain in domainDict)
                {
                    XmlElement domainNode = doc.CreateElement("domain");
                    domainNode.InnerText = domain.Key;
                    domainNode.SetAttribute("port", domain.Value);
                    ipNode.AppendChild(domainNode);
		    if(++cnt >= pageSize){
                        StringWriter result = new EncodingStringWriter(Encoding.UTF8);
                        XmlTextWriter xTw = new XmlTextWriter(result);
                        // ipNode becomes the document root only at send time. After the send, both
                        // it and the document are emptied, so the same element and document are
                        // reused for the next batch.
                        doc.AppendChild(ipNode);
                        doc.WriteTo(xTw);

                        client.Send(result.ToString());
 			cnt = 0;
			
			ipNode.RemoveAll();
			doc.RemoveAll();
		    }
                }

                {
                    // Sends the domains added since the last full batch.
                    StringWriter result = new EncodingStringWriter(Encoding.UTF8);
                    XmlTextWriter xTw = new XmlTextWriter(result);
                    doc.AppendChild(ipNode);
                    doc.WriteTo(xTw);

                    client.Send(result.ToString());
                }

                
                //发送完成
            }
            catch (System.Exception e)
            {
                // Only the message is logged.
                Log.WriteLog("Server Error:" + e.Message);
            }
            finally
            {
                // However the run ends, a client already made is closed.
                if (client != null)
                {
                    client.Close();
                }
            }
        }
    }

    /// <summary>
    /// A StringWriter that reports the Encoding given to its constructor instead of the UTF-16 a
    /// plain StringWriter reports.
    /// </summary>
    public class EncodingStringWriter : StringWriter
    {
        private readonly Encoding _encoding;

        public EncodingStringWriter(Encoding encoding)
        {
            _encoding = encoding;
        }

        public override Encoding Encoding
        {
            get { return _encoding; }
        }
    }
}
