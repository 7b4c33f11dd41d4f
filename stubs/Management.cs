// Stand-in for WMI's print-job query, which Mono does not implement: each job still waiting in
// the CUPS queues (`lpstat -o`) becomes one object whose "Name" names its queue. They hold no
// WMI resources, so Dispose has nothing to release.
using System.Collections.Generic;
using System.Diagnostics;

namespace System.Management
{
    public class ManagementObject : Dictionary<string, object>, IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : List<ManagementObject>, IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        public ManagementObjectSearcher(string queryString)
        {
        }

        /// <summary>
        /// Answers "SELECT * FROM Win32_PrintJob". A line of `lpstat -o` starts with QUEUE-ID.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            ManagementObjectCollection jobs = new ManagementObjectCollection();
            ProcessStartInfo info = new ProcessStartInfo("lpstat", "-o");
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            using (Process lpstat = Process.Start(info))
            {
                string line;
                while ((line = lpstat.StandardOutput.ReadLine()) != null)
                {
                    string id = line.Split(' ')[0];
                    ManagementObject job = new ManagementObject();
                    job["Name"] = id.Substring(0, id.LastIndexOf('-'));
                    jobs.Add(job);
                }
                lpstat.WaitForExit();
            }
            return jobs;
        }

        public void Dispose()
        {
        }
    }
}
