/*
 * Reads IIS site configuration through Microsoft.Web.Administration and turns site bindings into a
 * host-name-to-port map. The constructor opens a ServerManager, which the caller disposes through
 * SerManager after getDomainList fills the dictionary. Sites reported as not started are skipped.
 * If reading a site's state throws, the error and the site's bindings are logged, and those
 * bindings are still collected.
 */
using System;
using System.Collections.Generic;
using Microsoft.Web.Administration;

namespace DomainUploadService
{
    class IIS7
    {
        ServerManager _serverManager;
        public ServerManager SerManager
        {
            get
            {
                return _serverManager;
            }
        }
        public IIS7()
        {
            _serverManager = new ServerManager();
        }

        /// <summary>
        /// Passing by ref lets a null dictionary be replaced by a new one that the caller then
        /// sees.
        /// </summary>
        public void getDomainList(ref Dictionary<string,string> domainDict)
        {
            if(domainDict == null)
            {
                domainDict = new Dictionary<string,string>();
            }
            foreach(Site site in _serverManager.Sites)
            {
                try
                {
                    if(site.State != ObjectState.Started)
                    {
                        continue;
                    }
                }
                catch(Exception ex)
                {
                    Log.WriteLog(ex.StackTrace);
                    string bind = " ";
                    foreach(Binding bin in site.Bindings)
                    {
                        bind += bin.BindingInformation + " ";
                    }
                    Log.WriteLog("Get state failed for site: "+site.Name+" with bindings:" + bind);
                }
                foreach(Binding binding in site.Bindings)
                {
                    string info = binding.BindingInformation;
                    // Binding information has the form address:port:host. For example, "*:80:host"
                    // gives firColon 1 and lastColon 4, so domain is "host" and port is "80".
                    // Strings with fewer than two colons are skipped, as are bindings with an
                    // empty port or host, such as "*:80:".
                    int firColon = info.IndexOf(":");
                    int lastColon = info.LastIndexOf(":");
                    if(firColon != -1 && firColon != lastColon)
                    {
                        string domain = info.Substring(lastColon+1);
                        string port = info.Substring(firColon+1,lastColon-firColon-1);
                        if(port.Length == 0 || domain.Length == 0 || firColon == info.Length-1)
                        {
                            continue;
                        }
                        else if (!domainDict.ContainsKey(domain))
                        {
                            // A host name seen before, in any site, keeps its first port.
                            domainDict.Add(domain, port);
                        }
                    }
                }
            }
            
        }
    }
}
