using System;
using System.ServiceProcess;

namespace qga.Commons
{
    /// <summary>
    /// Starts and stops the installed service through the service control manager.
    /// </summary>
    public static class ServiceUtils
    {
        private static readonly TimeSpan StatusTimeout = TimeSpan.FromMinutes(1);

        /// <summary>
        /// Starts the service with these start arguments (none when null) and waits until it runs.
        /// </summary>
        public static void RunWindowsService(string serviceName, string[] args)
        {
            using (var controller = new ServiceController(serviceName))
            {
                Logger.Verbose("Start service {0}", serviceName);
                controller.Start(args ?? new string[0]);
                controller.WaitForStatus(ServiceControllerStatus.Running, StatusTimeout);
            }
        }

        /// <summary>
        /// Stops the service and waits until it has stopped.
        /// </summary>
        public static void StopWindowsService(string serviceName)
        {
            using (var controller = new ServiceController(serviceName))
            {
                Logger.Verbose("Stop service {0}", serviceName);
                controller.Stop();
                controller.WaitForStatus(ServiceControllerStatus.Stopped, StatusTimeout);
            }
        }
    }
}
