// Stand-in for the host's feature contract libraries (Contract.*Lib, Contract.Feature.Mode,
// Contract.System.*): the records src/ reads and writes, each with the static _id and _name
// the configurator lists. Only the members src/ uses, plus the payload a stored record carries.
using System;
using System.Collections.Generic;
using Contract.Common;

namespace Contract.Feature.Mode
{
    /// <summary>Controller modes; 1 is a value the configurator ignores.</summary>
    public static class Mode
    {
        public const int MODE_TYPE_FIRMWARE = 0;
        public const int MODE_TYPE_DRIVER = 2;
        public const int MODE_TYPE_DRIVER_CONNECT = 3;
    }

    /// <summary>Keyboard layout ids.</summary>
    public static class Layout
    {
        public const uint ENGLISH = 0;
        public const uint UNITEDKINGDOM = 1;
        public const uint FRENCH = 2;
        public const uint GERMAN = 3;
        public const uint NORDIC = 4;
        public const uint TRADITIONALCHINESE = 5;
        public const uint JAPANESE = 6;
        public const uint RUSSIAN = 7;
        public const uint KOREAN = 8;
        public const uint GREEK = 9;
        public const uint TURKISH = 10;
        public const uint THAILAND = 11;
        public const uint PORTUGUESE_BRAZIL = 12;
        public const uint SPANISH = 13;
        public const uint SWISS = 14;
        public const uint SPANISH_EUROPEAN = 15;
        public const uint ITALIAN = 16;
        public const uint PORTUGUESE_PORTUGAL = 17;
    }

    public class FeatureMode : IFeature
    {
        public static readonly Guid _id = new Guid("0C0F9D1E-6E54-4B8C-9D0B-6A1B2C3D4E02");
        public static readonly string _name = "FeatureMode";
        public Device Device { get; set; }
        public int Mode { get; set; }
    }
}

namespace Contract.UISettingsLib
{
    public class UISettings : IFeature
    {
        public static readonly Guid _id = new Guid("0C0F9D1E-6E54-4B8C-9D0B-6A1B2C3D4E03");
        public static readonly string _name = "UISettings";
        public Device Device { get; set; }
        public string Data { get; set; }
    }
}

namespace Contract.LedPowerStateLib
{
    public class LedPowerState : IFeature
    {
        public static readonly Guid _id = new Guid("0C0F9D1E-6E54-4B8C-9D0B-6A1B2C3D4E04");
        public static readonly string _name = "LedPowerState";
        public Device Device { get; set; }
        public bool State { get; set; }
    }
}

namespace Contract.LedPowerSettingsLib
{
    public class LedPowerSettings : IFeature
    {
        public static readonly Guid _id = new Guid("0C0F9D1E-6E54-4B8C-9D0B-6A1B2C3D4E05");
        public static readonly string _name = "LedPowerSettings";
        public Device Device { get; set; }
        public Profile Profile { get; set; }
    }
}

namespace Contract.LedBrightnessLib
{
    public class LedBrightness : IFeature
    {
        public static readonly Guid _id = new Guid("0C0F9D1E-6E54-4B8C-9D0B-6A1B2C3D4E06");
        public static readonly string _name = "LedBrightness";
        public Device Device { get; set; }
        public Profile Profile { get; set; }
    }
}

namespace Contract.ChromaSDKLib
{
    public class ChromaSDK : IFeature
    {
        public static readonly Guid _id = new Guid("0C0F9D1E-6E54-4B8C-9D0B-6A1B2C3D4E07");
        public static readonly string _name = "ChromaSDK";
        public Device Device { get; set; }
    }
}

namespace Contract.LightingEffectsLib
{
    public class LightingEffects : IFeature
    {
        public static readonly Guid _id = new Guid("0C0F9D1E-6E54-4B8C-9D0B-6A1B2C3D4E08");
        public static readonly string _name = "LightingEffects";
        public Device Device { get; set; }
    }
}

namespace Contract.GamingModeLib
{
    public enum GamingModeState
    {
        Off,
        Disabled,
        Game,
        Fps
    }

    public class GamingMode : IFeature
    {
        public static readonly Guid _id = new Guid("0C0F9D1E-6E54-4B8C-9D0B-6A1B2C3D4E09");
        public static readonly string _name = "GamingMode";
        public Device Device { get; set; }
        public Profile Profile { get; set; }
        public GamingModeState State { get; set; }
    }
}

namespace Contract.MappingStateLib
{
    public class MappingState : IFeature
    {
        public static readonly Guid _id = new Guid("0C0F9D1E-6E54-4B8C-9D0B-6A1B2C3D4E0A");
        public static readonly string _name = "MappingState";
        public Device Device { get; set; }
    }
}

namespace Contract.DeviceFeatureLib
{
    public enum ParamType
    {
        ParamCustomJSON
    }

    /// <summary>A generic device request: DataAsString carries the JSON request and the reply.</summary>
    public class DeviceFeature : IFeature
    {
        public static readonly Guid _id = new Guid("0C0F9D1E-6E54-4B8C-9D0B-6A1B2C3D4E0B");
        public static readonly string _name = "DeviceFeature";
        public Device Device { get; set; }
        public string ParamName { get; set; }
        public ParamType ParamType { get; set; }
        public string DataAsString { get; set; }
    }
}

namespace Contract.System.FunctionSwitchLib
{
    public class FunctionSwitch : IFeature
    {
        public static readonly Guid _id = new Guid("0C0F9D1E-6E54-4B8C-9D0B-6A1B2C3D4E0C");
        public static readonly string _name = "FunctionSwitch";
        public Device Device { get; set; }
        public Profile Profile { get; set; }
        public bool FNKeyState { get; set; }
    }
}

namespace Contract.System.ChargerLib
{
    public class Charger : IFeature
    {
        public static readonly Guid _id = new Guid("0C0F9D1E-6E54-4B8C-9D0B-6A1B2C3D4E0D");
        public static readonly string _name = "Charger";
        public Device Device { get; set; }
        public uint CurrentWattage { get; set; }
        public uint RecommendedWattage { get; set; }
        public bool isLowWattage { get; set; }
    }
}

namespace Contract.System.VGALib
{
    public enum VGAInformation
    {
        Hybrid = 0,
        Discrete = 1
    }

    public class VGA : IFeature
    {
        public static readonly Guid _id = new Guid("0C0F9D1E-6E54-4B8C-9D0B-6A1B2C3D4E0E");
        public static readonly string _name = "VGA";
        public Device Device { get; set; }
        public VGAInformation Information { get; set; }
    }
}

namespace Contract.System.WattageLib
{
    public enum WattageMode
    {
        None = 0,
        Auto,
        Recommended,
        WattageMaximumPerformance,
        WattageBoosted
    }

    public class Wattage : IFeature
    {
        public static readonly Guid _id = new Guid("0C0F9D1E-6E54-4B8C-9D0B-6A1B2C3D4E0F");
        public static readonly string _name = "Wattage";
        public Device Device { get; set; }
        public Profile Profile { get; set; }
        public WattageMode CPUWattageMode { get; set; }
        public WattageMode GPUWattageMode { get; set; }
        public WattageMode OnBatteryCPUWattageMode { get; set; }
        public WattageMode OnBatteryGPUWattageMode { get; set; }
    }
}

namespace Contract.System.PerformanceModeLib
{
    /// <summary>
    /// LowPower is the Ultrabook mode (its settings are UltrabookSetting) and Performance is the
    /// Custom mode (its range is CustomSetting): the callers set one name and test the other.
    /// </summary>
    public enum PerformanceModeType
    {
        Balanced,
        Ultrabook,
        Gaming,
        Productivity,
        Custom,
        LowPower = Ultrabook,
        Performance = Custom
    }

    public class PerformanceModeSetting
    {
        public uint FanRPM { get; set; }
        public uint FanRPMDefault { get; set; }
        public uint FanMin { get; set; }
        public uint FanMax { get; set; }
        public int Auto { get; set; }
    }

    public class PerformanceMode : IFeature
    {
        public static readonly Guid _id = new Guid("0C0F9D1E-6E54-4B8C-9D0B-6A1B2C3D4E10");
        public static readonly string _name = "PerformanceMode";
        public Device Device { get; set; }
        public Profile Profile { get; set; }
        public PerformanceModeType Mode { get; set; }
        public PerformanceModeSetting BalancedSetting { get; set; } = new PerformanceModeSetting();
        public PerformanceModeSetting UltrabookSetting { get; set; } = new PerformanceModeSetting();
        public PerformanceModeSetting GamingSetting { get; set; } = new PerformanceModeSetting();
        public PerformanceModeSetting ProductivitySetting { get; set; } = new PerformanceModeSetting();
        public PerformanceModeSetting CustomSetting { get; set; } = new PerformanceModeSetting();
    }

    public class PowerPerformanceMode : IFeature
    {
        public static readonly Guid _id = new Guid("0C0F9D1E-6E54-4B8C-9D0B-6A1B2C3D4E11");
        public static readonly string _name = "PowerPerformanceMode";
        public Device Device { get; set; }
        public Profile Profile { get; set; }
        public PerformanceMode PluggedInPerformanceMode { get; set; } = new PerformanceMode();
        public PerformanceMode OnBatteryPerformanceMode { get; set; } = new PerformanceMode();

        public override string ToString()
        {
            return $"PluggedIn {PluggedInPerformanceMode.Mode}, OnBattery {OnBatteryPerformanceMode.Mode}";
        }
    }
}

namespace Contract.System.LightingLib
{
    public class BrightnessSetting
    {
        public uint Brightness { get; set; }
        public bool IsOn { get; set; }
    }

    /// <summary>Turn the lighting off at or below Percentage when State is on.</summary>
    public class BatteryLevelSetting
    {
        public uint Percentage { get; set; }
        public bool State { get; set; }
    }

    public class LedPowerSettingsBase
    {
        public bool TurnOffOnIdle { get; set; }
        public uint IdleTimeout { get; set; }
    }

    public class PluggedInLedPowerSettings : LedPowerSettingsBase
    {
    }

    public class OnBatteryLedPowerSettings : LedPowerSettingsBase
    {
    }

    public class LinkStateLedPowerSettings : LedPowerSettingsBase
    {
    }

    public class SystemLighting : IFeature
    {
        public static readonly Guid _id = new Guid("0C0F9D1E-6E54-4B8C-9D0B-6A1B2C3D4E12");
        public static readonly string _name = "SystemLighting";
        public Device Device { get; set; }
        public Profile Profile { get; set; }
        public bool IsLinked { get; set; }
        public bool IsOn { get; set; }
        public uint Brightness { get; set; }
        public BrightnessSetting PluggedInBrightness { get; set; } = new BrightnessSetting();
        public BrightnessSetting OnBatteryBrightness { get; set; } = new BrightnessSetting();
        public BatteryLevelSetting TurnOffOnBatteryLevel { get; set; } = new BatteryLevelSetting();
    }

    public class SystemLedPowerSettings : IFeature
    {
        public static readonly Guid _id = new Guid("0C0F9D1E-6E54-4B8C-9D0B-6A1B2C3D4E13");
        public static readonly string _name = "SystemLedPowerSettings";
        public Device Device { get; set; }
        public Profile Profile { get; set; }
        public bool IsLinked { get; set; }
        public BatteryLevelSetting TurnOffOnBatteryLevel { get; set; } = new BatteryLevelSetting();
        public BatteryLevelSetting TurnOffPluggedInLevel { get; set; } = new BatteryLevelSetting();
        public BatteryLevelSetting TurnOffLinkStateLevel { get; set; } = new BatteryLevelSetting();
        public PluggedInLedPowerSettings PluggedInLedPowerSettings { get; set; } = new PluggedInLedPowerSettings();
        public OnBatteryLedPowerSettings OnBatteryLedPowerSettings { get; set; } = new OnBatteryLedPowerSettings();
        public LinkStateLedPowerSettings LinkStateLedPowerSettings { get; set; } = new LinkStateLedPowerSettings();
    }
}
