using System.ServiceProcess;

namespace IMS_Srv
{
    static class Program
    {
        /// <summary>
        /// Entry point: runs Service1 as a service (mono-service on Debian).
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new Service1()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
