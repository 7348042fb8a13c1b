/*
 * Tests for the domain upload service that run it against a real TLS listener, plus the IIS site
 * reader, the config loader and the Mono service tools. Each test first writes its inputs to disk:
 * WriteSites puts an applicationHost.config next to the assembly and points
 * IIS_APPLICATIONHOST_CONFIG at it, and Configure writes DomainService.config and reloads the
 * static Config_vh. A Peer is started before Configure, because the config must carry the port
 * that the Peer picked. The test then runs the code and compares the Peer's printed output, and
 * the dated log file, with the expected upload messages.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// Config_vh and Log are static: the tests run one at a time.
[assembly: CollectionBehavior(CollectionBehavior.CollectionPerAssembly)]

namespace DomainUploadService.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// Ends with a directory separator, which the plain concatenations in the mono-service test
        /// rely on.
        /// </summary>
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// The stubs directory four levels above the output directory holds the receiver program
        /// and the example applicationHost.config.
        /// </summary>
        static readonly string Stubs = Path.GetFullPath(Path.Combine(Bin, "..", "..", "..", "..", "stubs"));

        static string LogFile(string dir)
        {
            // The log is named after today's date as eight digits, year then month then day,
            // inside a Log folder of the given directory.
            return Path.Combine(dir, "Log", DateTime.Now.ToString("yyyyMMdd") + ".log");
        }

        static void WriteSites(string sites)
        {
            string path = Path.Combine(Bin, "applicationHost.config");
            File.WriteAllText(path, "<configuration><system.applicationHost><sites>" + sites + "</sites></system.applicationHost></configuration>");
            // Setting the variable in this process means every ServerManager created afterwards
            // reads this file.
            Environment.SetEnvironmentVariable("IIS_APPLICATIONHOST_CONFIG", path);
        }

        static string Site(bool started, IEnumerable<string> bindings)
        {
            // Every site is named 's', and only a stopped site gets serverAutoStart='false', which
            // the reader maps to Stopped.
            return "<site name='s'" + (started ? "" : " serverAutoStart='false'") + "><bindings>"
                + string.Concat(bindings.Select(b => "<binding bindingInformation='" + b + "' />")) + "</bindings></site>";
        }

        static string Config(int port)
        {
            return "<config><ServerConfig><host>localhost</host><port>" + port + "</port></ServerConfig></config>";
        }

        static void Configure(string config)
        {
            File.WriteAllText(Path.Combine(Bin, "DomainService.config"), config);
            // Config_vh holds static state, so it has to be reloaded after each rewrite for the
            // new port to take effect.
            Config_vh.LoadConfig();
        }

        /// <summary>A TLS server on a free port of localhost ({0} in its arguments), whose standard output is gathered.</summary>
        sealed class Peer : IDisposable
        {
            public readonly int Port;
            readonly Process process;
            readonly StringBuilder output = new StringBuilder();
            readonly Task reading;

            public Peer(string file, string arguments)
            {
                // Binding to port 0 makes the OS choose a free port, which is read back and then
                // released so the child process can listen on it.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                Port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                process = Process.Start(new ProcessStartInfo(file, string.Format(arguments, Port))
                {
                    UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                });
                // Output is read one character at a time, so text without a trailing newline still
                // shows up, and it is locked because Received reads it concurrently.
                reading = Task.Run(() =>
                {
                    for (int c; (c = process.StandardOutput.Read()) >= 0; )
                    {
                        lock (output) output.Append((char)c);
                    }
                });
                // Retries a connection every 200 ms; once 30 seconds have passed, the filter lets
                // the SocketException escape and the constructor fails.
                for (DateTime end = DateTime.Now.AddSeconds(30); ; Thread.Sleep(200))
                {
                    try
                    {
                        new TcpClient("localhost", Port).Close();
                        return;
                    }
                    catch (SocketException) when (DateTime.Now < end) { }
                }
            }

            /// <summary>What it printed, once that holds the given number of ip elements or the time is up.</summary>
            public string Received(int messages, int seconds)
            {
                for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(100))
                {
                    // Each complete message ends in one </ip>, so counting those tells how many
                    // messages have arrived.
                    lock (output) if (Regex.Matches(output.ToString(), "</ip>").Count >= messages) break;
                }
                // Returns whatever has arrived even on timeout, so a failed assertion shows the
                // actual text.
                lock (output) return output.ToString();
            }

            public void Dispose()
            {
                process.Kill();
                // Killing the process closes its output, which ends the reading loop; the wait is
                // capped at 5 seconds.
                reading.Wait(5000);
            }
        }

        [Fact]
        public void GetDomainListMapsStartedSitesHostNamesToTheirPorts()
        {
            WriteSites(Site(true, new[] { "*:80:www.a.com", "*:443:www.a.com", "*:80:", "*::noport.a.com", "*:80", "*:8080:b.a.com" })
                + Site(false, new[] { "*:80:stopped.a.com" }));
            Dictionary<string, string> domains = null;

            // The method is handed null and fills the ref argument itself.
            new IIS7().getDomainList(ref domains);

            Assert.Equal(new Dictionary<string, string> { { "www.a.com", "80" }, { "b.a.com", "8080" } }, domains);
        }

        [Fact]
        public void ServiceRunSendsStartedHostNamesInMessagesOfAtMost70()
        {
            // 150 hosts h0.com to h149.com; even indexes get port 80 and odd ones 8080.
            var bindings = Enumerable.Range(0, 150).Select(i => i % 2 == 0 ? "*:80:h" + i + ".com" : "*:8080:h" + i + ".com").ToList();
            // The 150 bindings are split 100 and 50 over two started sites, so the 70-host chunks
            // run across the site boundary: 70, 70 and 10 domains.
            WriteSites(Site(true, bindings.Take(100)) + Site(true, bindings.Skip(100).Concat(new[] { "*:80:" }))
                + Site(false, new[] { "*:80:stopped.com" }));
            // Turns a binding such as *:8080:h1.com into <domain port="8080">h1.com</domain>.
            var messages = new[] { 0, 70, 140 }.Select(first => "<ip>" + string.Concat(bindings.Skip(first).Take(70)
                .Select(b => Regex.Replace(b, @"\*:(\d+):(.*)", "<domain port=\"$1\">$2</domain>"))) + "</ip>").ToList();
            // Removes any earlier log for today, so the text read later comes from this run.
            File.Delete(LogFile(Bin));

            using (var receiver = new Peer(Path.Combine(Stubs, "receiver"), "{0}"))
            {
                Configure(Config(receiver.Port));
                new DUService().ServiceRun(null);

                // Comparing against the concatenation means nothing else may arrive between or
                // after the three messages.
                Assert.Equal(string.Concat(messages), receiver.Received(3, 10));
            }
            string log = File.ReadAllText(LogFile(Bin));
            Assert.All(messages, m => Assert.Contains("localhost\tSent:\r\n" + m, log));
        }

        [Fact]
        public void ConfigAndServerErrors()
        {
            string config = Path.Combine(Bin, "DomainService.config");
            Configure(Config(9443));

            File.Delete(config);
            // A missing file gives an ArgumentException whose message ends with the backslash path
            // of the config.
            Assert.EndsWith("\\DomainService.config", Assert.Throws<ArgumentException>(() => Config_vh.LoadConfig()).Message);

            File.WriteAllText(config, "<config><Other /></config>");
            // A config without a ServerConfig element gives a plain Exception with this exact
            // message.
            Assert.Equal("vhadmin config error, vh confing element null", Assert.Throws<Exception>(() => Config_vh.LoadConfig()).Message);

            WriteSites(Site(true, new[] { "*:80:www.a.com" }));
            File.Delete(LogFile(Bin));
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            // Creates a self-signed certificate for localhost and serves TLS with it; -quiet makes
            // s_server print only the data it receives.
            using (var untrusted = new Peer("bash", "-c \"cd " + dir + " && openssl req -x509 -newkey rsa:2048 -nodes -subj /CN=localhost"
                + " -keyout key.pem -out cert.pem 2>/dev/null && exec openssl s_server -quiet -accept {0} -cert cert.pem -key key.pem\""))
            {
                Configure(Config(untrusted.Port));
                new DUService().ServiceRun(null);

                // Empty output after one second means the service sent nothing over a connection
                // with that certificate.
                Assert.Equal("", untrusted.Received(1, 1));
            }
            Assert.Contains("Server Error:", File.ReadAllText(LogFile(Bin)));
        }

        [Fact]
        public void ServiceStartedUnderMonoServiceUploadsTheExampleSitesAndStops()
        {
            // A fresh directory keeps the service's config, Log folder and lock file apart from
            // the other tests.
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            foreach (string file in new[] { Bin + "DomainUploadService.exe", Bin + "Microsoft.Web.Administration.dll", "/usr/lib/mono/4.5/mono-service.exe" })
            {
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            }
            // -l:service.lock makes mono-service write the process id into that file, which the
            // kill below reads.
            var info = new ProcessStartInfo("mono", "mono-service.exe -l:service.lock DomainUploadService.exe") { UseShellExecute = false, WorkingDirectory = dir };
            // Lets Mono resolve the service's Windows-style paths and file names without regard to
            // case or separators.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["IIS_APPLICATIONHOST_CONFIG"] = Path.Combine(Stubs, "applicationHost.config");

            using (var receiver = new Peer(Path.Combine(Stubs, "receiver"), "{0}"))
            {
                File.WriteAllText(Path.Combine(dir, "DomainService.config"), Config(receiver.Port));
                using (Process service = Process.Start(info))
                {
                    // The example config yields a single message holding its three started host
                    // names.
                    Assert.Equal("<ip><domain port=\"80\">www.example.com</domain><domain port=\"8080\">example.com</domain>"
                        + "<domain port=\"80\">shop.example.org</domain></ip>", receiver.Received(1, 20));
                    Assert.StartsWith("DomainUploadService start...", File.ReadAllText(LogFile(dir)));

                    // kill sends the default termination signal, and the service must exit within
                    // 10 seconds.
                    Process.Start("kill", File.ReadAllText(Path.Combine(dir, "service.lock"))).WaitForExit();
                    Assert.True(service.WaitForExit(10000));
                }
            }
        }

        [Fact]
        public void InstallutilInstallsDServiceStartedAutomaticallyAsLocalSystem()
        {
            // The empty option installs and "/u " uninstalls; the trailing space separates it from
            // the file name.
            foreach (string option in new[] { "", "/u " })
            {
                var info = new ProcessStartInfo("mono", "/usr/lib/mono/4.5/installutil.exe " + option + "DomainUploadService.exe")
                {
                    UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = Bin,
                };
                using (Process installutil = Process.Start(info))
                {
                    // Standard output is read to the end before WaitForExit so a full pipe cannot
                    // block the child.
                    Assert.Contains(option == "" ? "OnCommitted" : "OnAfterUninstall", installutil.StandardOutput.ReadToEnd());
                    installutil.WaitForExit();
                    Assert.Equal(0, installutil.ExitCode);
                }
            }

            // The installer's account, name and start mode are also checked directly on a new
            // instance.
            var installers = new ProjectInstaller().Installers;
            Assert.Equal(ServiceAccount.LocalSystem, installers.OfType<ServiceProcessInstaller>().Single().Account);
            var service = installers.OfType<ServiceInstaller>().Single();
            Assert.Equal("DService", service.ServiceName);
            Assert.Equal(ServiceStartMode.Automatic, service.StartType);
        }
    }
}
