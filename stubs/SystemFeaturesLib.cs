// Stand-in for the host's system-feature contracts (SystemFeaturesLib.Common,
// SystemFeaturesLib.Callback). Written from how src/ calls and implements them.
using System;
using System.Collections.Generic;
using Common.Host;
using Contract.Common;
using Contract.System.LightingLib;
using Contract.System.PerformanceModeLib;

namespace SystemFeaturesLib.Common
{
    /// <summary>
    /// The power source. Callers name the same two states several ways: every mains name is one
    /// value and every battery name another.
    /// </summary>
    public enum PowerStatusEnum
    {
        INVALID = -1,
        ONLINE = 0,
        PLUGGEDIN = ONLINE,
        AC = ONLINE,
        Power = ONLINE,
        Online = ONLINE,
        OFFLINE = 1,
        ONBATTERY = OFFLINE,
        Battery = OFFLINE
    }

    public interface ISFPowerResolver
    {
        uint Id { get; }
        bool SetPowerStatusChanged(PowerStatusEnum powerStatus);
        bool SetBatteryPercentageValue(uint percentage);
        uint GetBatteryPercentageValue();
    }

    public interface ISFDeviceResolver
    {
        uint Id { get; }
        bool SetSystemLedPowerSettings(SystemLedPowerSettings settings);
    }

    public interface ISFPerformanceResolver
    {
        uint Id { get; }
        bool GetManualFanSpeedRange(Device device, PerformanceMode mode, ref int defaultRPM, ref int maxRPM, ref int minRPM);
        bool GetFanControlType(Device device, ref byte fanControlType);
    }

    public interface ISFPowerPerformanceModeResolver
    {
        bool SetOnBatteryPerformanceMode(Device device, PerformanceMode item);
        bool SetPluggedInPerformanceMode(Device device, PerformanceMode item);
    }

    public interface ISFBatteryLevelResolver
    {
        bool SetTurnOffOnBatteryLevelValue(Device device, uint level);
    }

    public interface ISFBatteryStateResolver
    {
        bool SetTurnOffOnBatteryStateValue(Device device, bool state);
    }

    public interface ISFPluggedInBatteryLevelResolver
    {
        bool SetTurnOffPluggedInBatteryLevelValue(Device device, uint level);
    }

    public interface ISFPluggedInBatteryStateResolver
    {
        bool SetTurnOffPluggedInBatteryStateValue(Device device, bool state);
    }

    public interface ISFLinkStateBatteryLevelResolver
    {
        bool SetTurnOffLinkStateBatteryLevelValue(Device device, uint level);
    }

    public interface ISFLinkStateBatteryStateResolver
    {
        bool SetTurnOffLinkStateBatteryStateValue(Device device, bool state);
    }

    public interface ISFOnBatteryLedPowerSettingsResolver
    {
        bool SetOnBatteryLedPowerSettings(Device device, OnBatteryLedPowerSettings item);
    }

    public interface ISFPluggedInLedPowerSettingsResolver
    {
        bool SetPluggedInLedPowerSettings(Device device, PluggedInLedPowerSettings item);
    }

    public interface ISFLinkStateLedPowerSettingsResolver
    {
        bool SetLinkStateLedPowerSettings(Device device, LinkStateLedPowerSettings item);
    }

    public interface ISFGPUModeResolver
    {
        Dictionary<string, List<uint>> GetGPURefreshRates(Device device);
    }

    public interface ISFDDSSkuResolver
    {
        bool GetIsDDSSku(Device device);
    }

    public interface ISFPowerEvents
    {
        event Action<uint> BatteryPercentageUpdateEvent;
        event Func<bool> BatteryLevelFeatureStatusEvent;
        event Func<bool, bool> DeviceIdleStatusUpdateEvent;
        event Action<DisplayStatus> OnDisplayStateChangedEvent;
    }
}

namespace SystemFeaturesLib.Callback
{
    /// <summary>The firmware's adapter event, and the call back to the UI (SR) with the adapter state.</summary>
    public interface ISFAdapterPowerCallback
    {
        event Action<Device, int, uint, uint> AdapterPowerChangedEvent;
        void AdapterPowerChangedSR(long handle, int isLowPower, uint currentWattage, uint recommendedWattage);
    }

    public interface ISFFanForcedAutoCallback
    {
        event Action<Device, bool> FanForcedAutoChangedEvent;
        void FanForcedAutoChangedSR(long handle, bool isForced);
    }

    public interface ISFDisplayChangedCallback
    {
        event Action<uint, uint, uint> DisplayChangedEvent;
        void DisplayChangedSR(long handle, uint setting, uint width, uint height);
    }
}
