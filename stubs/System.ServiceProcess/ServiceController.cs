// Stand-in for the Windows service control manager (System.ServiceProcess.ServiceController) on machines without Windows.
// Services are kept in the folder named by the SERVICES_DIR environment variable (default: <temp>/services),
// one file per service, named after it, holding its status (Running or Stopped).
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus { Stopped = 1, StartPending = 2, StopPending = 3, Running = 4 }

    public class ServiceController
    {
        static string Folder => Environment.GetEnvironmentVariable("SERVICES_DIR") ?? Path.Combine(Path.GetTempPath(), "services");

        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; }

        public ServiceControllerStatus Status
        {
            // An unknown service throws FileNotFoundException here, not InvalidOperationException
            // as on Windows.
            get { return Enum.Parse<ServiceControllerStatus>(File.ReadAllText(Path.Combine(Folder, ServiceName)).Trim()); }
        }

        public static ServiceController[] GetServices()
        {
            return Directory.Exists(Folder) ? Directory.GetFiles(Folder).Select(f => new ServiceController(Path.GetFileName(f))).ToArray() : new ServiceController[0];
        }

        public void Start()
        {
            if (Status != ServiceControllerStatus.Stopped)
                throw new InvalidOperationException("Cannot start service " + ServiceName + ": it is " + Status + ".");
            File.WriteAllText(Path.Combine(Folder, ServiceName), ServiceControllerStatus.Running.ToString());
        }

        public void Stop()
        {
            // Stopping a service that is already stopped throws nothing here, while on Windows it
            // throws InvalidOperationException.
            File.WriteAllText(Path.Combine(Folder, ServiceName), ServiceControllerStatus.Stopped.ToString());
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime until = DateTime.Now + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.Now > until)
                    throw new TimeoutException("Timed out waiting for service " + ServiceName + " to be " + desiredStatus + ".");
                Thread.Sleep(250);
            }
        }
    }
}
