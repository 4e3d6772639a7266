/*
 * Stand-in for the Windows service control manager's ServiceController (System.ServiceProcess),
 * whose members Mono leaves unimplemented. It is compiled into the settings tool in place of
 * System.ServiceProcess where the build is not for Windows, and drives Mono's own service host for
 * IDA.exe in the working folder: Start runs mono-service with a lock file named after the service
 * (<ServiceName>.lock in that folder), Stop ends the process whose id the lock file holds, and the
 * status is Running while that process lives and Stopped otherwise.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4
    }

    public class ServiceController
    {
        public string ServiceName { get; set; }

        private string LockFile => Path.Combine(Environment.CurrentDirectory, ServiceName + ".lock");

        public ServiceControllerStatus Status { get; private set; } = ServiceControllerStatus.Stopped;

        public void Refresh()
        {
            Status = ServiceProcess() != null ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
        }

        public void Start()
        {
            if (ServiceProcess() != null)
                throw new InvalidOperationException($"Service {ServiceName} is already running");
            File.Delete(LockFile);
            using (var host = Process.Start(new ProcessStartInfo("mono-service", $"-l:{LockFile} -d:{Environment.CurrentDirectory} IDA.exe") { UseShellExecute = false }))
                host.WaitForExit();
        }

        public void Stop()
        {
            var service = ServiceProcess() ?? throw new InvalidOperationException($"Service {ServiceName} is not running");
            using (var kill = Process.Start(new ProcessStartInfo("kill", service.Id.ToString()) { UseShellExecute = false }))
                kill.WaitForExit();
        }

        /// <summary>
        /// Throws when the status is not reached in time, as the framework's does.
        /// </summary>
        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            var watch = Stopwatch.StartNew();
            for (Refresh(); Status != desiredStatus; Refresh())
            {
                if (watch.Elapsed > timeout)
                    throw new TimeoutException($"Service {ServiceName} did not reach {desiredStatus}");
                Thread.Sleep(250);
            }
        }

        /// <summary>
        /// The service's process, if the lock file names one that lives.
        /// </summary>
        private Process ServiceProcess()
        {
            try
            {
                var process = Process.GetProcessById(int.Parse(File.ReadAllText(LockFile).Trim()));
                return process.HasExited ? null : process;
            }
            catch (Exception e) when (e is IOException || e is FormatException || e is ArgumentException || e is InvalidOperationException)
            {
                return null;
            }
        }
    }
}
