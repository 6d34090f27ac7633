using MqCenCore;
using System.ServiceProcess;

namespace RalmeVik
{
    /// <summary>
    /// Main entry point of the service
    /// </summary>
    static class Program
    {
        /// <summary>
        /// This method creates a ServiceBase object and run it. 
        /// </summary>
        static void Main()
        {
            // ServiceBase.Run blocks until the service stops and only works when the process is
            // started by the Service Control Manager.
            ServiceBase.Run(new ServiceBase[]
            {
                new RalmeVikService()
            });
        }

        /// <summary>
        /// Use this method to debug the service without having to install it.
        /// </summary>
        static void Test()
        {
            ServiceTasksExecuter STE = new ServiceTasksExecuter();
            STE.ExecuteAll();
        }
    }
}
