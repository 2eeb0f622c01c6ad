// Stands in for POS for .NET (Microsoft.PointOfService): cash drawers named by env POS_CASH_DRAWERS (comma-separated), state kept per process.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Microsoft.PointOfService
{
    public class PosExplorer
    {
        public DeviceCollection GetDevices(string type)
        {
            var names = type == "CashDrawer" ? (Environment.GetEnvironmentVariable("POS_CASH_DRAWERS") ?? "") : "";
            return new DeviceCollection(names.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(n => new DeviceInfo(n.Trim(), type)).ToList());
        }

        public PosDevice CreateInstance(DeviceInfo device)
        {
            if (device.Type != "CashDrawer") throw new ArgumentException("No service object for " + device.Type);
            return new CashDrawer(device.ServiceObjectName);
        }
    }

    public class DeviceCollection : ReadOnlyCollection<DeviceInfo>
    {
        internal DeviceCollection(IList<DeviceInfo> list) : base(list) { }
    }

    public class DeviceInfo
    {
        internal DeviceInfo(string name, string type) { ServiceObjectName = name; Type = type; }
        public string ServiceObjectName { get; }
        public string Type { get; }
    }

    public abstract class PosDevice
    {
        private static readonly Dictionary<string, PosDevice> claims = new Dictionary<string, PosDevice>();
        private bool opened, enabled;

        protected PosDevice(string name) { DeviceName = name; }

        public string DeviceName { get; }

        public bool DeviceEnabled
        {
            get => enabled;
            set
            {
                lock (claims)
                    if (value && (!claims.TryGetValue(DeviceName, out var owner) || owner != this))
                        throw new InvalidOperationException(DeviceName + " is not claimed.");
                enabled = value;
            }
        }

        public void Open() => opened = true;

        /// <summary>
        /// The timeout is ignored: another instance's claim fails at once, where POS for .NET waits
        /// up to the timeout and throws PosControlException.
        /// </summary>
        public void Claim(int timeout)
        {
            if (!opened) throw new InvalidOperationException(DeviceName + " is not open.");
            lock (claims)
            {
                if (claims.TryGetValue(DeviceName, out var owner) && owner != this)
                    throw new InvalidOperationException(DeviceName + " is claimed by another instance.");
                claims[DeviceName] = this;
            }
        }

        public void Close()
        {
            lock (claims)
                if (claims.TryGetValue(DeviceName, out var owner) && owner == this) claims.Remove(DeviceName);
            opened = enabled = false;
        }
    }

    public class CashDrawer : PosDevice
    {
        private static readonly HashSet<string> openDrawers = new HashSet<string>();

        internal CashDrawer(string name) : base(name) { }

        /// <summary>
        /// Names are never removed, so a drawer stays opened for the whole process, where POS for
        /// .NET reports the drawer's real state.
        /// </summary>
        public bool DrawerOpened { get { lock (openDrawers) return openDrawers.Contains(DeviceName); } }

        public void OpenDrawer()
        {
            if (!DeviceEnabled) throw new InvalidOperationException(DeviceName + " is not enabled.");
            lock (openDrawers) openDrawers.Add(DeviceName);
        }
    }
}
