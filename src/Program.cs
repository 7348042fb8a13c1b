/*
 * Main hands one DUService to ServiceBase.Run, which blocks while the service control manager
 * calls OnStart and OnStop.
 */
using System.Windows.Forms;
using System.ServiceProcess;

namespace DomainUploadService
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
			{ 
				new DUService() 
			};
            ServiceBase.Run(ServicesToRun);
        }
    }
}
