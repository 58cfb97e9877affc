// Stand-ins for the host's system-feature service: the SF resolvers it hands to the
// configurator, the power events it raises, and the callbacks whose ...SR calls go back to the
// UI (each is logged and kept in Sent).
using System;
using System.Collections.Generic;
using Common.Host;
using Common.Internal;
using Contract.Common;
using Contract.System.LightingLib;
using Contract.System.PerformanceModeLib;
using RzCtlMW;
using SystemFeaturesLib.Callback;

namespace SystemFeaturesLib.Common
{
    /// <summary>Keeps the power status and battery percentage sent; reports the charge the OS reports.</summary>
    public class SFPowerResolver : ISFPowerResolver
    {
        private readonly ITextLogger _logger;

        public SFPowerResolver(ITextLogger logger)
        {
            _logger = logger;
        }

        public uint Id { get { return 0; } }
        public PowerStatusEnum PowerStatus { get; private set; } = PowerStatusEnum.INVALID;
        public uint? BatteryPercentage { get; private set; }

        /// <summary>The battery charge the OS reports; the host sets it.</summary>
        public uint OsCharge { get; set; } = 100;

        public bool SetPowerStatusChanged(PowerStatusEnum powerStatus)
        {
            if (powerStatus != PowerStatusEnum.ONLINE && powerStatus != PowerStatusEnum.OFFLINE)
            {
                return false;
            }
            PowerStatus = powerStatus;
            _logger.Info("SF power status <- {0}", powerStatus);
            return true;
        }

        public bool SetBatteryPercentageValue(uint percentage)
        {
            if (percentage > 100)
            {
                return false;
            }
            BatteryPercentage = percentage;
            _logger.Info("SF battery percentage <- {0}", percentage);
            return true;
        }

        public uint GetBatteryPercentageValue()
        {
            return OsCharge;
        }
    }

    /// <summary>Keeps the LED power settings sent, per device.</summary>
    public class SFDeviceResolver : ISFDeviceResolver
    {
        private readonly Dictionary<string, SystemLedPowerSettings> _sent = new Dictionary<string, SystemLedPowerSettings>();
        private readonly ITextLogger _logger;

        public SFDeviceResolver(ITextLogger logger)
        {
            _logger = logger;
        }

        public uint Id { get { return 0; } }

        public bool SetSystemLedPowerSettings(SystemLedPowerSettings settings)
        {
            if (settings?.Device == null)
            {
                return false;
            }
            lock (_sent)
            {
                _sent[MemoryStore.DeviceKey(settings.Device)] = MemoryStore.Copy(settings);
            }
            _logger.Info("SF LED power settings <- {0}", MemoryStore.Describe(settings));
            return true;
        }

        public SystemLedPowerSettings Sent(Device device)
        {
            SystemLedPowerSettings settings;
            lock (_sent)
            {
                return _sent.TryGetValue(MemoryStore.DeviceKey(device), out settings) ? settings : null;
            }
        }
    }

    /// <summary>
    /// Reads the device's fan ranges (DeviceConfig_FanSpeedRange_&lt;mode&gt;: default, max, min)
    /// and its fan control type (DeviceConfig_FanControlType) from the driver's parameters.
    /// </summary>
    public class SFPerformanceResolver : ISFPerformanceResolver
    {
        public uint Id { get { return 0; } }

        public bool GetManualFanSpeedRange(Device device, PerformanceMode mode, ref int defaultRPM, ref int maxRPM, ref int minRPM)
        {
            var range = device == null ? null : RzCtl_ManagedWrapper.FirmwareGet((ushort)device.Vendor_ID, (ushort)device.Product_ID, (ulong)device.Handle, "DeviceConfig_FanSpeedRange_" + mode.Mode) as uint[];
            if (range == null || range.Length != 3)
            {
                return false;
            }
            defaultRPM = (int)range[0];
            maxRPM = (int)range[1];
            minRPM = (int)range[2];
            return true;
        }

        public bool GetFanControlType(Device device, ref byte fanControlType)
        {
            var type = device == null ? null : RzCtl_ManagedWrapper.FirmwareGet((ushort)device.Vendor_ID, (ushort)device.Product_ID, (ulong)device.Handle, "DeviceConfig_FanControlType");
            if (type == null)
            {
                return false;
            }
            fanControlType = ((mcMode)type).mode;
            return true;
        }
    }

    /// <summary>The host's own record of the performance mode chosen per power state.</summary>
    public class SFPowerPerformanceModeResolver : ISFPowerPerformanceModeResolver
    {
        public PerformanceMode OnBattery { get; private set; }
        public PerformanceMode PluggedIn { get; private set; }

        public bool SetOnBatteryPerformanceMode(Device device, PerformanceMode item)
        {
            OnBattery = MemoryStore.Copy(item);
            return item != null;
        }

        public bool SetPluggedInPerformanceMode(Device device, PerformanceMode item)
        {
            PluggedIn = MemoryStore.Copy(item);
            return item != null;
        }
    }

    /// <summary>The OS power events the host raises.</summary>
    public class SFPowerEvents : ISFPowerEvents
    {
        public event Action<uint> BatteryPercentageUpdateEvent;
        public event Func<bool> BatteryLevelFeatureStatusEvent;
        public event Func<bool, bool> DeviceIdleStatusUpdateEvent;
        public event Action<DisplayStatus> OnDisplayStateChangedEvent;

        public void RaiseBatteryPercentage(uint percentage) { BatteryPercentageUpdateEvent?.Invoke(percentage); }
        public bool? RaiseBatteryLevelFeatureStatus() { return BatteryLevelFeatureStatusEvent?.Invoke(); }
        public bool? RaiseIdleState(bool idle) { return DeviceIdleStatusUpdateEvent?.Invoke(idle); }
        public void RaiseDisplayState(DisplayStatus status) { OnDisplayStateChangedEvent?.Invoke(status); }
    }
}

namespace SystemFeaturesLib.Callback
{
    /// <summary>
    /// The host's callbacks: it raises their events, and each ...SR call is what goes back to
    /// the UI, logged and kept in Sent.
    /// </summary>
    public class HostCallbacks : ISFAdapterPowerCallback, ISFFanForcedAutoCallback, ISFDisplayChangedCallback, global::Common.DeviceCallbacks.IBrightnessCallback
    {
        private readonly ITextLogger _logger;

        public HostCallbacks(ITextLogger logger)
        {
            _logger = logger;
        }

        public List<string> Sent { get; } = new List<string>();

        public event Action<Device, int, uint, uint> AdapterPowerChangedEvent;
        public event Action<Device, bool> FanForcedAutoChangedEvent;
        public event Action<uint, uint, uint> DisplayChangedEvent;
        public event Action<long, int> BrightnessChangeEvent;

        public void RaiseAdapterPowerChanged(Device device, int isLowPower, uint currentWattage, uint recommendedWattage) { AdapterPowerChangedEvent?.Invoke(device, isLowPower, currentWattage, recommendedWattage); }
        public void RaiseFanForcedAutoChanged(Device device, bool isForced) { FanForcedAutoChangedEvent?.Invoke(device, isForced); }
        public void RaiseDisplayChanged(uint setting, uint width, uint height) { DisplayChangedEvent?.Invoke(setting, width, height); }
        public void RaiseBrightnessChange(long handle, int delta) { BrightnessChangeEvent?.Invoke(handle, delta); }

        public void AdapterPowerChangedSR(long handle, int isLowPower, uint currentWattage, uint recommendedWattage) { Send($"AdapterPowerChangedSR({handle}, {isLowPower}, {currentWattage}, {recommendedWattage})"); }
        public void FanForcedAutoChangedSR(long handle, bool isForced) { Send($"FanForcedAutoChangedSR({handle}, {isForced})"); }
        public void DisplayChangedSR(long handle, uint setting, uint width, uint height) { Send($"DisplayChangedSR({handle}, {setting}, {width}, {height})"); }
        public void BrightnessChangeSR(long handle, uint brightness) { Send($"BrightnessChangeSR({handle}, {brightness})"); }

        private void Send(string call)
        {
            lock (Sent)
            {
                Sent.Add(call);
            }
            _logger.Info("UI <- {0}", call);
        }
    }
}
