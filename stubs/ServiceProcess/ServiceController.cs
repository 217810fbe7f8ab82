// Stand-in for System.ServiceProcess.ServiceController, compiled in its place on builds not on Windows,
// where there is no Windows service manager (Mono does not implement ServiceController on Linux).
// The service's state lives in a file in the temp folder named after the service, so it outlives
// the window as a running service does; each change is printed to the console.
namespace System.ServiceProcess
{
    using System.IO;
    using System.Threading;

    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4
    }

    public class ServiceController
    {
        private ServiceControllerStatus status = ServiceControllerStatus.Stopped;

        public string ServiceName { get; set; }

        public ServiceControllerStatus Status
        {
            get { return this.status; }
        }

        private string StateFile
        {
            get { return Path.Combine(Path.GetTempPath(), this.ServiceName + ".service"); }
        }

        public void Refresh()
        {
            this.status = File.Exists(this.StateFile) && File.ReadAllText(this.StateFile).Trim() == "Running" ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
        }

        public void Start()
        {
            this.SetStatus(ServiceControllerStatus.Running);
        }

        public void Stop()
        {
            this.SetStatus(ServiceControllerStatus.Stopped);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime limit = DateTime.Now + timeout;
            for (this.Refresh(); this.status != desiredStatus; this.Refresh())
            {
                if (DateTime.Now > limit)
                {
                    throw new TimeoutException(string.Format("{0} did not reach {1}", this.ServiceName, desiredStatus));
                }
                Thread.Sleep(100);
            }
        }

        private void SetStatus(ServiceControllerStatus newStatus)
        {
            this.Refresh();
            if (this.status != newStatus)
            {
                File.WriteAllText(this.StateFile, newStatus.ToString());
                Console.WriteLine("{0}: {1} -> {2}", this.ServiceName, this.status, newStatus);
                this.status = newStatus;
            }
        }
    }
}
