// Stand-in for the Windows service manager (System.ServiceProcess), which Mono can't reach here: services, their states and dependents are kept in the file that SETUPHELPER_SERVICES names.
// One line a service: Name|Display name|Running or Stopped|names of the services that depend on it, comma separated.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus { Stopped = 1, StartPending, StopPending, Running, ContinuePending, PausePending, Paused }

    public class TimeoutException : System.TimeoutException
    {
        public TimeoutException(string message) : base(message) { }
    }

    public class ServiceController
    {
        public static string ServicesFile
        {
            get { return Environment.GetEnvironmentVariable("SETUPHELPER_SERVICES") ?? "services.txt"; }
        }

        public string ServiceName { get; private set; }
        public string DisplayName { get; private set; }

        private ServiceController(string name, string displayName)
        {
            ServiceName = name;
            DisplayName = displayName;
        }

        public static ServiceController[] GetServices()
        {
            return ReadLines().Select(f => new ServiceController(f[0], f[1])).ToArray();
        }

        public ServiceControllerStatus Status
        {
            get { return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), Find(ReadLines())[2]); }
        }

        public ServiceController[] DependentServices
        {
            get
            {
                string[] names = Find(ReadLines())[3].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                return GetServices().Where(s => names.Contains(s.ServiceName, StringComparer.OrdinalIgnoreCase)).ToArray();
            }
        }

        public void Stop() { SetStatus(ServiceControllerStatus.Stopped); }

        public void Start() { SetStatus(ServiceControllerStatus.Running); }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime end = DateTime.Now + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.Now > end)
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                Thread.Sleep(100);
            }
        }

        private void SetStatus(ServiceControllerStatus status)
        {
            List<string[]> lines = ReadLines();
            Find(lines)[2] = status.ToString();
            File.WriteAllLines(ServicesFile, lines.Select(f => string.Join("|", f)));
        }

        private string[] Find(List<string[]> lines)
        {
            string[] line = lines.FirstOrDefault(f => string.Compare(f[0], ServiceName, true) == 0);
            if (line == null)
                throw new InvalidOperationException("Service " + ServiceName + " was not found on computer '.'.");
            return line;
        }

        private static List<string[]> ReadLines()
        {
            return File.ReadAllLines(ServicesFile).Where(l => l.Trim() != "").Select(l => (l + "|||").Split('|').Take(4).ToArray()).ToList();
        }
    }
}
