// Stand-in for the device driver's managed wrapper (RzCtlMW). There is no device here: each
// connected device is a table of named parameters that the host fills as the firmware would,
// and the wrapper reads and writes that table. A parameter the device never held reads false.
using System;
using System.Collections.Generic;

namespace RzCtlMW
{
    public struct mcMode
    {
        public byte mode;
    }

    public struct mcManualFanMode
    {
        public byte fanMode;
        public uint fanSpeed;
    }

    public struct mcAdapterLevel
    {
        public int isLowPower;
        public uint currentWattage;
        public uint recommendedWattage;
    }

    /// <summary>One wattage entry: Id 1 is the CPU, 2 the GPU.</summary>
    public struct mcAdvFanModeWattage
    {
        public int Id;
        public int mode;
    }

    public enum eParam
    {
        eParam_DeviceConfig_FanMode,
        eParam_DeviceConfig_ManualFanMode
    }

    public class RzCtl_ManagedWrapper : IDisposable
    {
        private static readonly Dictionary<string, Dictionary<string, object>> _devices = new Dictionary<string, Dictionary<string, object>>();
        private static readonly Dictionary<string, Type> _paramTypes = new Dictionary<string, Type>
        {
            ["DeviceConfig_AdapterLevel"] = typeof(mcAdapterLevel),
            ["DeviceConfig_SupportedFlag"] = typeof(mcMode),
            ["DeviceConfig_VGAInformation"] = typeof(mcMode),
            ["DeviceConfig_FanMode"] = typeof(mcMode),
            ["DeviceConfig_FanControlType"] = typeof(mcMode),
            ["DeviceConfig_IsDDSSKu"] = typeof(mcMode),
            ["DeviceConfig_ManualFanMode"] = typeof(mcManualFanMode),
            ["DeviceConfig_AdvFanModeWattage"] = typeof(mcAdvFanModeWattage),
        };
        private Dictionary<string, object> _params;

        /// <summary>Where the host shows each parameter written to a device; nothing when unset.</summary>
        public static Action<string> Trace { get; set; }

        public RzCtl_ManagedWrapper(ushort vid, ushort pid, ulong handle, string path)
        {
            VID = vid;
            PID = pid;
            Handle = handle;
        }

        public ushort VID { get; }
        public ushort PID { get; }
        public ulong Handle { get; }

        public bool Initialise()
        {
            _params = Parameters(VID, PID, Handle);
            return _params != null;
        }

        public bool GetParamValue(string name, ref object value)
        {
            lock (_devices)
            {
                object stored;
                if (_params == null || !_params.TryGetValue(Key(name, value), out stored))
                {
                    return false;
                }
                value = stored;
                return true;
            }
        }

        public bool SetParamValue(string name, ref object value)
        {
            lock (_devices)
            {
                if (_params == null || value == null || ParamType(name) != value.GetType())
                {
                    return false;
                }
                _params[Key(name, value)] = value;
                Trace?.Invoke($"Device 0x{PID:X4}/{Handle} <- {name}: {Newtonsoft.Json.JsonConvert.SerializeObject(value)}");
                return true;
            }
        }

        public bool GetParamValue(eParam param, ref mcMode value)
        {
            return GetTyped(param, ref value);
        }

        public bool GetParamValue(eParam param, ref mcManualFanMode value)
        {
            return GetTyped(param, ref value);
        }

        public bool SetParamValue(eParam param, ref mcMode value)
        {
            object boxed = value;
            return SetParamValue(Name(param), ref boxed);
        }

        public bool SetParamValue(eParam param, ref mcManualFanMode value)
        {
            object boxed = value;
            return SetParamValue(Name(param), ref boxed);
        }

        public void Dispose()
        {
            _params = null;
        }

        private bool GetTyped<T>(eParam param, ref T value)
        {
            object boxed = value;
            if (!GetParamValue(Name(param), ref boxed) || !(boxed is T))
            {
                return false;
            }
            value = (T)boxed;
            return true;
        }

        private static string Name(eParam param)
        {
            return param.ToString().Substring("eParam_".Length);
        }

        /// <summary>Wattage entries are kept per Id; every other parameter under its name.</summary>
        private static string Key(string name, object value)
        {
            return value is mcAdvFanModeWattage ? name + "#" + ((mcAdvFanModeWattage)value).Id : name;
        }

        private static string DeviceKey(ushort vid, ushort pid, ulong handle)
        {
            return $"{vid:X4}:{pid:X4}:{handle}";
        }

        // The host's side: what device detection and the firmware do.

        /// <summary>The type a parameter holds, or null for a name the device does not know.</summary>
        public static Type ParamType(string name)
        {
            Type type;
            if (name != null && name.StartsWith("DeviceConfig_FanSpeedRange_"))
            {
                return typeof(uint[]);
            }
            return name != null && _paramTypes.TryGetValue(name, out type) ? type : null;
        }

        public static void Connect(ushort vid, ushort pid, ulong handle)
        {
            lock (_devices)
            {
                _devices[DeviceKey(vid, pid, handle)] = new Dictionary<string, object>();
            }
        }

        public static void Disconnect(ushort vid, ushort pid, ulong handle)
        {
            lock (_devices)
            {
                _devices.Remove(DeviceKey(vid, pid, handle));
            }
        }

        /// <summary>The connected device's parameter table, or null when no such device is connected.</summary>
        public static Dictionary<string, object> Parameters(ushort vid, ushort pid, ulong handle)
        {
            lock (_devices)
            {
                Dictionary<string, object> table;
                return _devices.TryGetValue(DeviceKey(vid, pid, handle), out table) ? table : null;
            }
        }

        /// <summary>Changes a parameter as the device's firmware would.</summary>
        public static bool FirmwareSet(ushort vid, ushort pid, ulong handle, string name, object value)
        {
            var wrapper = new RzCtl_ManagedWrapper(vid, pid, handle, null);
            return wrapper.Initialise() && wrapper.SetParamValue(name, ref value);
        }

        /// <summary>Reads a parameter as the host sees it, or null when the device never held it.</summary>
        public static object FirmwareGet(ushort vid, ushort pid, ulong handle, string name, object request = null)
        {
            var wrapper = new RzCtl_ManagedWrapper(vid, pid, handle, null);
            object value = request;
            return wrapper.Initialise() && wrapper.GetParamValue(name, ref value) ? value : null;
        }
    }
}
