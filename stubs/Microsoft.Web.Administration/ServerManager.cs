// Stand-in for IIS's management API (Microsoft.Web.Administration), which only works against a
// running IIS. It holds just the members that src/IIS7.cs and src/DUService.cs call, and reads the
// sites from an applicationHost.config file in IIS's own format, at the path that the environment
// variable IIS_APPLICATIONHOST_CONFIG names. A site whose serverAutoStart is "false" is Stopped.
using System;
using System.Collections.Generic;
using System.Xml;

namespace Microsoft.Web.Administration
{
    public enum ObjectState { Started, Stopped }

    public class ServerManager : IDisposable
    {
        public List<Site> Sites { get; } = new List<Site>();

        public ServerManager()
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(Environment.GetEnvironmentVariable("IIS_APPLICATIONHOST_CONFIG"));
            foreach (XmlElement site in doc.SelectNodes("/configuration/system.applicationHost/sites/site"))
            {
                Sites.Add(new Site(site));
            }
        }

        // IIS's ServerManager releases its handles here; this one holds none.
        public void Dispose()
        {
        }
    }

    public class Site
    {
        public string Name { get; }
        public ObjectState State { get; }
        public List<Binding> Bindings { get; } = new List<Binding>();

        internal Site(XmlElement site)
        {
            Name = site.GetAttribute("name");
            State = site.GetAttribute("serverAutoStart") == "false" ? ObjectState.Stopped : ObjectState.Started;
            foreach (XmlElement binding in site.SelectNodes("bindings/binding"))
            {
                Bindings.Add(new Binding(binding.GetAttribute("bindingInformation")));
            }
        }
    }

    public class Binding
    {
        public string BindingInformation { get; }

        internal Binding(string bindingInformation)
        {
            BindingInformation = bindingInformation;
        }
    }
}
