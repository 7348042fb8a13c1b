using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

// Config_vh and Log are static: the tests run one at a time.
[assembly: CollectionBehavior(CollectionBehavior.CollectionPerAssembly)]

namespace DomainUploadService.Tests
{
    public class ServiceTests
    {
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

        static void WriteSites(string sites)
        {
            string path = Path.Combine(Bin, "applicationHost.config");
            File.WriteAllText(path, "<configuration><system.applicationHost><sites>" + sites + "</sites></system.applicationHost></configuration>");
            Environment.SetEnvironmentVariable("IIS_APPLICATIONHOST_CONFIG", path);
        }

        static string Site(bool started, IEnumerable<string> bindings)
        {
            return "<site name='s'" + (started ? "" : " serverAutoStart='false'") + "><bindings>"
                + string.Concat(bindings.Select(b => "<binding bindingInformation='" + b + "' />")) + "</bindings></site>";
        }

        [Fact]
        public void GetDomainListMapsStartedSitesHostNamesToTheirPorts()
        {
            WriteSites(Site(true, new[] { "*:80:www.a.com", "*:80:", "*::noport.a.com", "*:80", "*:8080:b.a.com" })
                + Site(false, new[] { "*:80:stopped.a.com" }));
            Dictionary<string, string> domains = null;

            new IIS7().getDomainList(ref domains);

            Assert.Equal(new Dictionary<string, string> { { "www.a.com", "80" }, { "b.a.com", "8080" } }, domains);
        }
    }
}
