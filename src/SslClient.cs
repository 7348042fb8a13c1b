/*
 * Wraps a TCP connection to the configured host in a TLS stream for sending UTF-8 text. The
 * constructor connects, authenticates as a client against targetHost, and then sets 10-second read
 * and write timeouts. Send logs each message and writes it; Close shuts the TLS stream and then
 * the TCP client.
 */
using System;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;


namespace DomainUploadService
{
    /// <summary>
    /// 使用SSL证书的安全连接
    /// </summary>
    public class SslClient
    {
        private SslStream sslStream;
        private TcpClient tcpClient;
        private string IP;

        public SslClient(string targetHost,int port)
        {
            IP = targetHost;
            tcpClient = new TcpClient(targetHost, port);
            sslStream = new SslStream(
                tcpClient.GetStream(), false, new RemoteCertificateValidationCallback(ValidateServerCertificate), null);
            // AuthenticateAsClient throws if the handshake fails or ValidateServerCertificate
            // returns false, so a constructor that returns has completed the handshake.
            sslStream.AuthenticateAsClient(targetHost);

            // 设置10秒接收数据超时 , 10秒发送数据超时
            sslStream.ReadTimeout = 10000;
            sslStream.WriteTimeout = 10000;
        }

        private byte[] buffer = new byte[5120];

        public void Start()
        {
        }
        public void Close()
        {
            sslStream.Close();
            tcpClient.Close();
	}

        /// <summary>
        /// 发送字符串(UTF8编码)
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public string Send(string msg)
        {
            byte[] msgData = System.Text.Encoding.UTF8.GetBytes(msg);
            // Send reports a write failure by returning the exception message instead of throwing;
            // an empty string means the write completed. The lock serializes concurrent senders on
            // the one stream.
            lock (sslStream)
            {
                try
                {
		    Log.WriteLog(IP, msg + "\r\n" ,true);
                    sslStream.Write(msgData);
                    sslStream.Flush();
                }
                catch (Exception e)
                {
                    return e.Message;
                }
            }
            return "";
        }

        // The following method is invoked by the RemoteCertificateValidationDelegate.
        public bool ValidateServerCertificate(
              	object sender,
              	X509Certificate certificate,
              	X509Chain chain,
              	SslPolicyErrors sslPolicyErrors)
        {
            // 仅接受通过系统默认验证的证书
            return sslPolicyErrors == SslPolicyErrors.None;
        }
    }
}
