// Stand-ins for the host's logger, its connected-device list, its device detection, its
// feature manager and the command the host builds from a UI request.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Common.Configurator;
using Common.DeviceDetection;
using Common.Internal;
using Common.ProfileLib;
using Contract.Common;
using RzCtlMW;

namespace Common.Internal
{
    /// <summary>Writes each line with its level to the console and keeps it.</summary>
    public class ConsoleLogger : ITextLogger
    {
        public List<string> Lines { get; } = new List<string>();

        public void Debug(string format, params object[] args) { Write("DEBUG", format, args); }
        public void Info(string format, params object[] args) { Write("INFO", format, args); }
        public void Warn(string format, params object[] args) { Write("WARN", format, args); }
        public void Error(string format, params object[] args) { Write("ERROR", format, args); }

        private void Write(string level, string format, object[] args)
        {
            var line = $"[{level}] " + (args == null || args.Length == 0 ? format : string.Format(format, args));
            lock (Lines)
            {
                Lines.Add(line);
                Console.WriteLine(line);
            }
        }
    }

    public class ThreadSafeList<T> : IThreadSafeList<T>
    {
        private readonly List<T> _items = new List<T>();

        public void Add(T item)
        {
            lock (_items) { _items.Add(item); }
        }

        public bool Remove(T item)
        {
            lock (_items) { return _items.Remove(item); }
        }

        public IEnumerator<T> GetEnumerator()
        {
            lock (_items) { return _items.ToList().GetEnumerator(); }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

namespace Common.DeviceDetection
{
    /// <summary>Connects and removes devices: the connected-device list and the driver's table.</summary>
    public class HostDeviceDetection : IDeviceDetection
    {
        private readonly IThreadSafeList<ConnectedDevice> _devices;

        public HostDeviceDetection(IThreadSafeList<ConnectedDevice> devices)
        {
            _devices = devices;
        }

        public event Action<DeviceDetection_EventArgs> DeviceRemoved;

        public void Connect(Device device)
        {
            RzCtl_ManagedWrapper.Connect((ushort)device.Vendor_ID, (ushort)device.Product_ID, (ulong)device.Handle);
            _devices.Add(new ConnectedDevice { Device = device });
        }

        public bool Remove(Device device)
        {
            var connected = _devices.FirstOrDefault(c => IsSame(c.Device, device));
            if (connected == null || !_devices.Remove(connected))
            {
                return false;
            }
            RzCtl_ManagedWrapper.Disconnect((ushort)device.Vendor_ID, (ushort)device.Product_ID, (ulong)device.Handle);
            DeviceRemoved?.Invoke(new DeviceDetection_EventArgs { Device = connected.Device });
            return true;
        }

        public bool IsConnected(Device device)
        {
            return device != null && _devices.Any(c => IsSame(c.Device, device));
        }

        private static bool IsSame(Device a, Device b)
        {
            return a.Vendor_ID == b.Vendor_ID && a.Product_ID == b.Product_ID && a.Handle == b.Handle;
        }
    }
}

namespace Common.Configurator
{
    /// <summary>Answers from the configurators' feature lists, by the device's product id.</summary>
    public class FeatureManager : IFeatureManager
    {
        private readonly IEnumerable<IConfiguratorFeatures> _features;

        public FeatureManager(IEnumerable<IConfiguratorFeatures> features)
        {
            _features = features;
        }

        public bool HasFeature(Device device, Guid featureId)
        {
            return device != null && _features.Any(f => f.DeviceInstance != null && f.DeviceInstance.Product_ID == device.Product_ID && f.Features.Contains(featureId));
        }
    }

    public enum CommandAction
    {
        Add,
        Get,
        Set,
        Delete,
        Count,
        GetAt,
        Rename,
        Duplicate,
        Import
    }

    /// <summary>
    /// The host's command for one UI request on a feature item. Runs only on a configurator that
    /// lists the feature; a call that returns false sets Error. The profile calls go through
    /// IProfileResolver and take a Profile item.
    /// </summary>
    public class ConfiguratorCommand<TFeature> : IConfiguratorCommand<TFeature, bool>
    {
        public ConfiguratorCommand(CommandAction action, TFeature item, int index = 0)
        {
            Action = action;
            Item = item;
            Index = index;
        }

        public CommandAction Action { get; }
        public TFeature Item { get; private set; }
        public int Index { get; }
        public int Count { get; private set; }
        public bool Result { get; private set; }
        public string Error { get; private set; }

        public bool CanExecute(BaseConfigurator configurator)
        {
            var id = typeof(TFeature).GetField("_id");
            return id != null && configurator.Features.Contains((Guid)id.GetValue(null));
        }

        public void Execute(IFeatureResolver<TFeature> resolver)
        {
            var item = Item;
            var profiles = resolver as IProfileResolver;
            var profile = item as Profile;
            if (resolver == null || (Action >= CommandAction.Count && (profiles == null || profile == null)))
            {
                Error = $"{Action} is not served for {typeof(TFeature).Name}";
                return;
            }
            switch (Action)
            {
                case CommandAction.Add: Result = resolver.Add(ref item); break;
                case CommandAction.Get: Result = resolver.Get(ref item); break;
                case CommandAction.Set: Result = resolver.Set(item); break;
                case CommandAction.Delete: Result = resolver.Delete(item); break;
                case CommandAction.Count:
                    int count = 0;
                    Result = profiles.Count(profile.Device, ref count);
                    Count = count;
                    break;
                case CommandAction.GetAt: Result = profiles.GetAt(Index, ref profile); break;
                case CommandAction.Rename: Result = profiles.Rename(profile); break;
                case CommandAction.Duplicate: Result = profiles.Duplicate(ref profile); break;
                case CommandAction.Import: Result = profiles.Import(ref profile); break;
            }
            Item = Action >= CommandAction.Count ? (TFeature)(object)profile : item;
            if (!Result)
            {
                Error = $"{Action} {typeof(TFeature).Name} failed";
            }
        }
    }
}
