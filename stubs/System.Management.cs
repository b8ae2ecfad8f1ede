// A stand-in for Windows' WMI (System.Management), with just what src/Program.cs calls. A watcher
// polls the running processes five times a second and raises EventArrived for each one that has
// appeared (Win32_ProcessStartTrace) or gone (Win32_ProcessStopTrace) since the last poll, so a
// process living shorter than one poll can be missed.
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace System.Management
{
    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class WqlEventQuery
    {
        public readonly string QueryString;

        public WqlEventQuery(string queryString)
        {
            QueryString = queryString;
        }
    }

    public class PropertyData
    {
        public object Value;
    }

    public class ManagementBaseObject
    {
        public readonly Dictionary<string, PropertyData> Properties = new Dictionary<string, PropertyData>();
    }

    public class EventArrivedEventArgs : EventArgs
    {
        public readonly ManagementBaseObject NewEvent = new ManagementBaseObject();
    }

    public class ManagementEventWatcher
    {
        private readonly bool watchStarts;
        private volatile bool polling;
        private Thread poller;

        public event EventArrivedEventHandler EventArrived;

        public ManagementEventWatcher(WqlEventQuery query)
        {
            watchStarts = query.QueryString.Contains("Win32_ProcessStartTrace");
        }

        public void Start()
        {
            Dictionary<int, string> known = Running();
            polling = true;
            poller = new Thread(() =>
            {
                while (polling)
                {
                    Thread.Sleep(200);
                    Dictionary<int, string> now = Running();
                    foreach (KeyValuePair<int, string> process in watchStarts ? now : known)
                    {
                        if (polling && !(watchStarts ? known : now).ContainsKey(process.Key))
                        {
                            EventArrivedEventArgs e = new EventArrivedEventArgs();
                            e.NewEvent.Properties["ProcessName"] = new PropertyData { Value = process.Value };
                            EventArrived?.Invoke(this, e);
                        }
                    }
                    known = now;
                }
            });
            poller.Start();
        }

        public void Stop()
        {
            polling = false;
            poller.Join();
        }

        private static Dictionary<int, string> Running()
        {
            Dictionary<int, string> names = new Dictionary<int, string>();
            foreach (Process process in Process.GetProcesses())
            {
                try
                {
                    // Mono may give the full path of the executable.
                    names[process.Id] = Path.GetFileName(process.ProcessName);
                }
                catch (InvalidOperationException)
                {
                    // It exited while being read.
                }
            }
            return names;
        }
    }
}
