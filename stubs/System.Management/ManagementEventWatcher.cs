// Stands in for WMI (System.Management), a Windows service that Mono does not implement. It does
// what Form1 asks of WMI's Win32_VolumeChangeEvent arrivals: about once a second it looks at the
// mounted volumes and raises EventArrived once for each volume that was not there at the look
// before, with DriveName its root path.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace System.Management
{
    public class WqlEventQuery
    {
        public WqlEventQuery(string queryString)
        {
        }
    }

    public class PropertyData
    {
        public object Value { get; internal set; }
    }

    public class ManagementBaseObject
    {
        public Dictionary<string, PropertyData> Properties { get; } = new Dictionary<string, PropertyData>();
    }

    public class EventArrivedEventArgs : EventArgs
    {
        public ManagementBaseObject NewEvent { get; } = new ManagementBaseObject();
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class ManagementEventWatcher : IDisposable
    {
        private volatile bool running;

        public event EventArrivedEventHandler EventArrived;

        public ManagementEventWatcher(WqlEventQuery query)
        {
        }

        public void Start()
        {
            running = true;
            var known = Volumes();
            new Thread(() =>
            {
                while (running)
                {
                    Thread.Sleep(1000);
                    var now = Volumes();
                    foreach (string root in now.Except(known))
                    {
                        var e = new EventArrivedEventArgs();
                        e.NewEvent.Properties["DriveName"] = new PropertyData { Value = root };
                        EventArrived?.Invoke(this, e);
                    }
                    known = now;
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            running = false;
        }

        public void Dispose()
        {
            Stop();
        }

        private static List<string> Volumes()
        {
            return DriveInfo.GetDrives().Select(d => d.RootDirectory.FullName).ToList();
        }
    }
}
