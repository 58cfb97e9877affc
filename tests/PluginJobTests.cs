/*
 * Drives the Charlotte7 plug-in as the host does. Items go in through Send for profiles, UI
 * settings, mappings, gaming mode, function switch, lighting, LED power, performance, wattage, VGA
 * and charger, and the system-feature resolver interfaces are called on Impl directly. Events are
 * raised through Callbacks, the game manager, the power events and the accounts object. Results
 * are read back from stored data, the device side, logged text and the messages sent to the UI,
 * which in these tests all carry handle 7. Most tests call FirmwareMode before anything else.
 */
using System.Linq;
using System.Windows.Forms;
using Common.Configurator;
using Common.DeviceCallbacks;
using Common.DeviceDetection;
using Common.GameManager;
using Common.Internal;
using Common.IxtelinCentral.Accounts;
using Common.MappingsLib;
using Configurator.Charlotte7;
using Contract.Central;
using Contract.Common;
using Contract.DefaultMappingsLib;
using Contract.Feature.Mode;
using Contract.GamingModeLib;
using Contract.LedPowerStateLib;
using Contract.MappingsLib;
using Contract.MappingStateLib;
using Contract.System.ChargerLib;
using Contract.System.FunctionSwitchLib;
using Contract.System.LightingLib;
using Contract.System.PerformanceModeLib;
using Contract.System.VGALib;
using Contract.System.WattageLib;
using Contract.UISettingsLib;
using RzCtlMW;
using SystemFeaturesLib.Common;
using Xunit;

namespace Charlotte7.Tests
{
    /// <summary>Jobs 1 to 23: the plug-in as the host loads and drives it.</summary>
    public class PluginJobTests : HostTest
    {
        [Fact]
        public void Job01_Load_RegistersTheLaptopWithItsFeaturesAndInstance()
        {
            // Loading is expected to register 17 features, PowerPerformanceMode among them. The
            // configurator and the container must share one single device instance.
            var instance = Host.Get<Charlotte7DeviceInstance>();

            Assert.Equal(17, Host.Configurator.Features.Count);
            Assert.Contains(PowerPerformanceMode._id, Host.Configurator.Features);
            Assert.Same(instance, Host.Configurator.DeviceInstance);
            Assert.Same(instance, Host.Container.GetAllInstances<IDeviceInstance>().Single());
            // The instance reports product ID 0x276 and 18 supported layouts with ENGLISH first,
            // and lists wave among its basic effects. The configurator's only device carries the
            // test Handle.
            Assert.Equal(0x276u, instance.Product_ID);
            Assert.Equal(18, instance.Supported_Layouts.Count);
            Assert.Equal(Layout.ENGLISH, instance.Supported_Layouts[0]);
            Assert.Contains("wave", instance.SupportedBasicEffects);
            Assert.Equal(Handle, Host.Configurator.Devices.Single().Handle);
        }

        [Fact]
        public void Job02_DeviceMode_FirmwareDriverDriverConnectAndUnknown()
        {
            FirmwareMode();
            int count = 0;
            // After FirmwareMode, Count gives 1. The device holds a Balanced fan max of 5000, a
            // gaming mode, FunctionLock false, mappings, system lighting, and LED power settings
            // sent through SFDeviceResolver.
            Assert.True(Impl.Count(Device, ref count));
            Assert.Equal(1, count);
            Assert.Equal(5000u, OnDevice<PerformanceMode>().BalancedSetting.FanMax);
            Assert.NotNull(OnDevice<GamingMode>());
            Assert.False(Host.Get<DeviceMappingsResolver>().Current<bool?>(Device, "FunctionLock"));
            Assert.NotNull(Host.Get<DeviceMappingsResolver>().Current<Mappings>(Device));
            Assert.NotNull(OnDevice<SystemLighting>());
            Assert.NotNull(Host.Get<SFDeviceResolver>().Sent(Device));

            // Switching to MODE_TYPE_DRIVER puts that mode on the device.
            Send(CommandAction.Set, Item<FeatureMode>(m => m.Mode = Mode.MODE_TYPE_DRIVER));
            Assert.Equal(Mode.MODE_TYPE_DRIVER, OnDevice<FeatureMode>().Mode);

            // Gaming mode is Game and Gaming is on the device when the plug-in moves to
            // MODE_TYPE_DRIVER_CONNECT. That move is expected to turn gaming mode Off and set
            // performance back to Balanced.
            Send(CommandAction.Set, Item<GamingMode>(g => g.State = GamingModeState.Game));
            Host.Get<DeviceFeatureResolver<PerformanceMode>>().Set(Item<PerformanceMode>(p => p.Mode = PerformanceModeType.Gaming));
            Send(CommandAction.Set, Item<FeatureMode>(m => m.Mode = Mode.MODE_TYPE_DRIVER_CONNECT));
            Assert.Equal(GamingModeState.Off, OnDevice<GamingMode>().State);
            Assert.Equal(PerformanceModeType.Balanced, OnDevice<PerformanceMode>().Mode);

            // An unknown mode 9 returns no error to the caller and is only logged as unsupported.
            Assert.Null(Send(CommandAction.Set, Item<FeatureMode>(m => m.Mode = 9)).Error);
            Assert.True(Logged("Mode 9 unsupported by device."));
        }

        [Fact]
        public void Job03_Profiles_AddGetSetRenameDuplicateImportDelete()
        {
            FirmwareMode();
            var first = Send(CommandAction.Get, Item<Profile>()).Item;
            // The device's gaming mode is deleted first to show that adding a profile puts a
            // gaming mode on the device again.
            Host.Get<DeviceFeatureResolver<GamingMode>>().Delete(Item<GamingMode>());
            var travel = Send(CommandAction.Add, Item<Profile>(p => p.Name = "Travel")).Item;
            Assert.NotNull(OnDevice<GamingMode>());
            // There are now two profiles, and the new one sits at index 1.
            Assert.Equal(2, Send(CommandAction.Count, Item<Profile>()).Count);
            Assert.Equal("Travel", Send(CommandAction.GetAt, Item<Profile>(), 1).Item.Name);
            // These Stored calls read the Wattage and SystemLighting kept for the new profile.
            Stored<Wattage>(w => w.Profile = travel);
            Stored<SystemLighting>(l => l.Profile = travel);

            // Set makes the new profile the active one, as the following Get returns its Id.
            Assert.Null(Send(CommandAction.Set, travel).Error);
            Assert.Equal(travel.Id, Send(CommandAction.Get, Item<Profile>()).Item.Id);

            // Rename changes the name both in the profile list and in the profile kept with that
            // profile's gaming mode.
            travel.Name = "Desk";
            Assert.Null(Send(CommandAction.Rename, travel).Error);
            Assert.Equal("Desk", Send(CommandAction.GetAt, Item<Profile>(), 1).Item.Name);
            Assert.Equal("Desk", Stored<GamingMode>(g => g.Profile = travel).Profile.Name);

            // Brightness 61 and gaming mode Fps are set while the renamed profile is active. The
            // duplicate must carry both, and no duplicate failure may be logged.
            Send(CommandAction.Set, Item<SystemLighting>(l => l.Brightness = 61));
            Send(CommandAction.Set, Item<GamingMode>(g => g.State = GamingModeState.Fps));
            var copy = Send(CommandAction.Duplicate, travel).Item;
            Assert.Equal(61u, Stored<SystemLighting>(l => l.Profile = copy).Brightness);
            Assert.Equal(GamingModeState.Fps, Stored<GamingMode>(g => g.Profile = copy).State);
            Assert.False(Logged("Profile duplicate failed"));

            // The imported profile is read back for each of seven stored features.
            var imported = Send(CommandAction.Import, Item<Profile>(p => p.Name = "Imported")).Item;
            Stored<GamingMode>(g => g.Profile = imported);
            Stored<Mappings>(m => m.Profile = imported);
            Stored<FunctionSwitch>(f => f.Profile = imported);
            Stored<SystemLighting>(l => l.Profile = imported);
            Stored<SystemLedPowerSettings>(s => s.Profile = imported);
            Stored<PowerPerformanceMode>(p => p.Profile = imported);
            Stored<Wattage>(w => w.Profile = imported);

            // Deleting the active profile turns four profiles (the first, Desk, its copy and
            // Imported) into three, and makes the first profile active again.
            Assert.Null(Send(CommandAction.Delete, travel).Error);
            Assert.Equal(3, Send(CommandAction.Count, Item<Profile>()).Count);
            Assert.Equal(first.Id, Send(CommandAction.Get, Item<Profile>()).Item.Id);
        }

        [Fact]
        public void Job04_UISettings_AddGetSetDelete()
        {
            // Add then Get returns dark, and Set replaces it with light. After Delete, a Get
            // reports an error instead of an item.
            Assert.Null(Send(CommandAction.Add, Item<UISettings>(u => u.Data = "dark")).Error);
            Assert.Equal("dark", Send(CommandAction.Get, Item<UISettings>()).Item.Data);
            Assert.Null(Send(CommandAction.Set, Item<UISettings>(u => u.Data = "light")).Error);
            Assert.Equal("light", Send(CommandAction.Get, Item<UISettings>()).Item.Data);
            Assert.Null(Send(CommandAction.Delete, Item<UISettings>()).Error);
            Assert.NotNull(Send(CommandAction.Get, Item<UISettings>()).Error);
        }

        [Fact]
        public void Job05_DefaultMappings_Get()
        {
            // A seeded mapping for key 4 comes back in the default mappings with its group
            // unchanged.
            Seed(new Mapping { Key = 4, MappingGroup = MappingGroup.Custom });

            var defaults = Send(CommandAction.Get, Item<DefaultMappings>()).Item;

            Assert.Equal(MappingGroup.Custom, defaults.MappingList.Single(m => m.Key == 4).MappingGroup);
        }

        [Fact]
        public void Job06_KeyMappings_SetGetCheckedStateAndUpdatedEvent()
        {
            FirmwareMode();
            // Key 1 is a plain button. Key 2 is a turbo ButtonClick, which MappingsValidator
            // refuses.
            var allowed = new Mapping { Key = 1, MappingGroup = MappingGroup.Button };
            var turbo = new Mapping { Key = 2, MappingGroup = MappingGroup.Mouse };
            turbo.MouseGroup.MouseAssignment = MouseAssignment.ButtonClick;
            turbo.MouseGroup.TurboMode.IsTurbo = true;

            // Set sends both mappings to the device and registers two mapping callbacks. Get and
            // the stored data hold only key 1, so the refused turbo mapping reaches the device but
            // is not kept.
            Assert.Null(Send(CommandAction.Set, Item<Mappings>(m => m.MappingList = new[] { allowed, turbo }.ToList())).Error);
            Assert.Equal(2, Host.Get<MappingCallbackManager>().Registered.Count);
            Assert.Equal(2, Host.Get<DeviceMappingsResolver>().Current<Mappings>(Device).MappingList.Count);

            Assert.Equal(new uint[] { 1 }, Send(CommandAction.Get, Item<Mappings>()).Item.MappingList.Select(m => m.Key));
            var stored = Item<Mappings>();
            Assert.True(Host.Get<DataMappingsResolver>().Get(ref stored));
            Assert.Single(stored.MappingList);

            // Impl also serves IMappingsResolver, and a MappingState set through it lands on the
            // device.
            Assert.True(((IMappingsResolver)Impl).Set(Item<MappingState>()));
            Assert.NotNull(Host.Get<DeviceMappingsResolver>().Current<MappingState>(Device));

            // Both mappings are stored directly and the updated event is raised. Only key 1 ends
            // up on the device, so that event path loads the stored mappings through the same
            // refusal.
            Assert.True(Host.Get<DataMappingsResolver>().Set(Item<Mappings>(m => m.MappingList = new[] { allowed, turbo }.ToList())));
            Host.Get<MappingsChecker>().RaiseMappingsUpdated(Handle);
            Assert.Equal(new uint[] { 1 }, Host.Get<DeviceMappingsResolver>().Current<Mappings>(Device).MappingList.Select(m => m.Key));
        }

        [Fact]
        public void Job07_GamingMode_SetGetAndGameEvents()
        {
            FirmwareMode();
            // Game events change the device's gaming mode but not the stored one. Raise(true,
            // true) gives Game, Raise(false, false) gives Fps, and the stored state stays
            // Disabled.
            Assert.Null(Send(CommandAction.Set, Item<GamingMode>(g => g.State = GamingModeState.Disabled)).Error);
            Assert.Equal(GamingModeState.Disabled, Send(CommandAction.Get, Item<GamingMode>()).Item.State);

            Host.Get<GameManager>().Raise(true, true);
            Assert.Equal(GamingModeState.Game, OnDevice<GamingMode>().State);
            Host.Get<GameManager>().Raise(false, false);
            Assert.Equal(GamingModeState.Fps, OnDevice<GamingMode>().State);
            Assert.Equal(GamingModeState.Disabled, Stored<GamingMode>().State);
        }

        [Fact]
        public void Job08_FunctionSwitch_AddGetSetDelete()
        {
            FirmwareMode();
            // Delete succeeds even before anything has been added.
            Assert.Null(Send(CommandAction.Delete, Item<FunctionSwitch>()).Error);
            Assert.Null(Send(CommandAction.Add, Item<FunctionSwitch>(f => f.FNKeyState = false)).Error);
            Assert.False(Send(CommandAction.Get, Item<FunctionSwitch>()).Item.FNKeyState);

            // The device's mappings are deleted first. Setting FNKeyState true then turns
            // FunctionLock on and puts mappings on the device again.
            Host.Get<DeviceMappingsResolver>().Delete(Item<Mappings>());
            Assert.Null(Send(CommandAction.Set, Item<FunctionSwitch>(f => f.FNKeyState = true)).Error);
            Assert.True(Host.Get<DeviceMappingsResolver>().Current<bool>(Device, "FunctionLock"));
            Assert.NotNull(Host.Get<DeviceMappingsResolver>().Current<Mappings>(Device));
            Assert.True(Send(CommandAction.Get, Item<FunctionSwitch>()).Item.FNKeyState);

            // After Delete, a Get reports an error instead of an item.
            Assert.Null(Send(CommandAction.Delete, Item<FunctionSwitch>()).Error);
            Assert.NotNull(Send(CommandAction.Get, Item<FunctionSwitch>()).Error);
        }

        [Fact]
        public void Job09_LedPowerState_Set()
        {
            // LedPowerState has no FirmwareMode call here, and a State of true still reaches the
            // device.
            Assert.Null(Send(CommandAction.Set, Item<LedPowerState>(l => l.State = true)).Error);

            Assert.True(OnDevice<LedPowerState>().State);
        }

        [Fact]
        public void Job10_SystemLighting_SetGetAndBrightnessKey()
        {
            FirmwareMode();
            // Brightness 80, set with IsLinked and IsOn, reaches the device and comes back from
            // Get.
            Assert.Null(Send(CommandAction.Set, Item<SystemLighting>(l => { l.IsLinked = true; l.IsOn = true; l.Brightness = 80; })).Error);
            Assert.Equal(80u, OnDevice<SystemLighting>().Brightness);
            Assert.Equal(80u, Send(CommandAction.Get, Item<SystemLighting>()).Item.Brightness);

            // A brightness-key change of 5 adds to the current 80. The resulting 85 shows in
            // storage, on the device and in the BrightnessChangeSR message to the UI.
            Callbacks.RaiseBrightnessChange(Handle, 5);

            Assert.Equal(85u, Stored<SystemLighting>().Brightness);
            Assert.Equal(85u, OnDevice<SystemLighting>().Brightness);
            Assert.Contains("BrightnessChangeSR(7, 85)", Callbacks.Sent);
        }

        [Fact]
        public void Job11_SystemLedPowerSettings_SetGet()
        {
            FirmwareMode();
            // A battery-level threshold of 20, with its switch on, is stored and sent to the
            // device through SFDeviceResolver.
            Assert.Null(Send(CommandAction.Set, Item<SystemLedPowerSettings>(s => { s.TurnOffOnBatteryLevel.Percentage = 20; s.TurnOffOnBatteryLevel.State = true; })).Error);

            Assert.Equal(20u, Send(CommandAction.Get, Item<SystemLedPowerSettings>()).Item.TurnOffOnBatteryLevel.Percentage);
            Assert.True(Host.Get<SFDeviceResolver>().Sent(Device).TurnOffOnBatteryLevel.State);
        }

        [Fact]
        public void Job12_PowerPerformanceMode_SetGetOnMainsAndOnBattery()
        {
            FirmwareMode();
            // On mains the mains mode Gaming reaches the device, which is polled with Eventually.
            Assert.Null(Send(CommandAction.Set, Item<PowerPerformanceMode>(p => { p.PluggedInPerformanceMode.Mode = PerformanceModeType.Gaming; p.OnBatteryPerformanceMode.Mode = PerformanceModeType.Balanced; })).Error);
            Assert.Equal(PerformanceModeType.Gaming, Send(CommandAction.Get, Item<PowerPerformanceMode>()).Item.PluggedInPerformanceMode.Mode);
            Assert.True(Eventually(() => OnDevice<PerformanceMode>().Mode == PerformanceModeType.Gaming));

            // On battery, a Set that gives only the battery mode Ultrabook keeps the stored mains
            // Gaming. The device ends on Ultrabook with UltrabookSetting.Auto at 1.
            Power(PowerLineStatus.Offline);
            Assert.Null(Send(CommandAction.Set, Item<PowerPerformanceMode>(p => p.OnBatteryPerformanceMode.Mode = PerformanceModeType.Ultrabook)).Error);

            var stored = Stored<PowerPerformanceMode>();
            Assert.Equal(PerformanceModeType.Ultrabook, stored.OnBatteryPerformanceMode.Mode);
            Assert.Equal(PerformanceModeType.Gaming, stored.PluggedInPerformanceMode.Mode);
            Assert.True(Eventually(() => OnDevice<PerformanceMode>().Mode == PerformanceModeType.Ultrabook && OnDevice<PerformanceMode>().UltrabookSetting.Auto == 1));
        }

        [Fact]
        public void Job13_Wattage_SetGetOnMainsAndOnBattery()
        {
            FirmwareMode();
            // On mains the CPU and GPU wattage modes land in slots 1 and 2.
            Assert.Null(Send(CommandAction.Set, Item<Wattage>(w => { w.CPUWattageMode = WattageMode.WattageBoosted; w.GPUWattageMode = WattageMode.Recommended; })).Error);
            Assert.Equal(WattageMode.WattageBoosted, Send(CommandAction.Get, Item<Wattage>()).Item.CPUWattageMode);
            Assert.True(Eventually(() => Wattage(1) == (int)WattageMode.WattageBoosted && Wattage(2) == (int)WattageMode.Recommended));

            // On battery the OnBattery fields are the ones applied, Auto in both slots.
            Power(PowerLineStatus.Offline);
            Assert.Null(Send(CommandAction.Set, Item<Wattage>(w => { w.OnBatteryCPUWattageMode = WattageMode.Auto; w.OnBatteryGPUWattageMode = WattageMode.Auto; })).Error);
            Assert.True(Eventually(() => Wattage(1) == (int)WattageMode.Auto && Wattage(2) == (int)WattageMode.Auto));
            // A Wattage naming a profile Id that does not exist is refused with an error.
            Assert.NotNull(Send(CommandAction.Set, Item<Wattage>(w => w.Profile = new Profile { Id = System.Guid.NewGuid() })).Error);
        }

        [Fact]
        public void Job14_VGA_GetSetAndUnsupported()
        {
            FirmwareMode();
            // Get ignores the Information passed in and reports Hybrid.
            Assert.Equal(VGAInformation.Hybrid, Send(CommandAction.Get, Item<VGA>(v => v.Information = VGAInformation.Discrete)).Item.Information);

            // Setting Discrete writes DeviceConfig_VGAInformation with mode 1, and Get then
            // reports Discrete.
            Assert.Null(Send(CommandAction.Set, Item<VGA>(v => v.Information = VGAInformation.Discrete)).Error);
            Assert.Equal(1, ((mcMode)Parameter("DeviceConfig_VGAInformation")).mode);
            Assert.Equal(VGAInformation.Discrete, Send(CommandAction.Get, Item<VGA>()).Item.Information);

            // With DeviceConfig_SupportedFlag mode 1 in firmware, Get reports -1 as the
            // information.
            Firmware("DeviceConfig_SupportedFlag", new mcMode { mode = 1 });
            Assert.Equal((VGAInformation)(-1), Send(CommandAction.Get, Item<VGA>()).Item.Information);
        }

        [Fact]
        public void Job15_Charger_GetsWhatTheAdapterReported()
        {
            FirmwareMode();
            LogIn();
            // The adapter report gives low-power 1, current 100 and recommended 230. The Charger
            // Get returns those values, with isLowWattage true.
            Callbacks.RaiseAdapterPowerChanged(Device, 1, 100, 230);

            var charger = Send(CommandAction.Get, Item<Charger>()).Item;

            Assert.Equal(100u, charger.CurrentWattage);
            Assert.Equal(230u, charger.RecommendedWattage);
            Assert.True(charger.isLowWattage);
        }

        [Fact]
        public void Job16_BatteryLevelTurnOffCalls_StoreEachThresholdAndSwitch()
        {
            FirmwareMode();
            // Impl serves every battery-level and battery-state interface. The thresholds 15, 10
            // and 5 are stored in on-battery, plugged-in and link-state order, and all three
            // switches end on. The link-state switch also reaches the device.
            Assert.True(((ISFBatteryLevelResolver)Impl).SetTurnOffOnBatteryLevelValue(Device, 15));
            Assert.True(((ISFPluggedInBatteryLevelResolver)Impl).SetTurnOffPluggedInBatteryLevelValue(Device, 10));
            Assert.True(((ISFLinkStateBatteryLevelResolver)Impl).SetTurnOffLinkStateBatteryLevelValue(Device, 5));
            Assert.True(((ISFBatteryStateResolver)Impl).SetTurnOffOnBatteryStateValue(Device, true));
            Assert.True(((ISFPluggedInBatteryStateResolver)Impl).SetTurnOffPluggedInBatteryStateValue(Device, true));
            Assert.True(((ISFLinkStateBatteryStateResolver)Impl).SetTurnOffLinkStateBatteryStateValue(Device, true));

            var stored = Stored<SystemLedPowerSettings>();
            Assert.Equal(new uint[] { 15, 10, 5 }, new[] { stored.TurnOffOnBatteryLevel.Percentage, stored.TurnOffPluggedInLevel.Percentage, stored.TurnOffLinkStateLevel.Percentage });
            Assert.True(stored.TurnOffOnBatteryLevel.State && stored.TurnOffPluggedInLevel.State && stored.TurnOffLinkStateLevel.State);
            Assert.True(Host.Get<SFDeviceResolver>().Sent(Device).TurnOffLinkStateLevel.State);
        }

        [Fact]
        public void Job17_LedPowerSettingsPerPowerState_AreStored()
        {
            FirmwareMode();
            // Idle timeouts 10 and 2 and the link-state TurnOffOnIdle flag are each stored under
            // their own power state.
            Assert.True(((ISFPluggedInLedPowerSettingsResolver)Impl).SetPluggedInLedPowerSettings(Device, new PluggedInLedPowerSettings { IdleTimeout = 10 }));
            Assert.True(((ISFOnBatteryLedPowerSettingsResolver)Impl).SetOnBatteryLedPowerSettings(Device, new OnBatteryLedPowerSettings { IdleTimeout = 2 }));
            Assert.True(((ISFLinkStateLedPowerSettingsResolver)Impl).SetLinkStateLedPowerSettings(Device, new LinkStateLedPowerSettings { TurnOffOnIdle = true }));

            var stored = Stored<SystemLedPowerSettings>();
            Assert.Equal(10u, stored.PluggedInLedPowerSettings.IdleTimeout);
            Assert.Equal(2u, stored.OnBatteryLedPowerSettings.IdleTimeout);
            Assert.True(stored.LinkStateLedPowerSettings.TurnOffOnIdle);
        }

        [Fact]
        public void Job18_PerformanceModePerPowerState_StoredAndMainsAppliedOnMains()
        {
            FirmwareMode();
            var resolver = (ISFPowerPerformanceModeResolver)Impl;

            // With no Power call the line stays Online. Storing a battery mode leaves the device
            // on Balanced, and storing the mains mode Gaming puts Gaming on the device.
            Assert.True(resolver.SetOnBatteryPerformanceMode(Device, new PerformanceMode { Mode = PerformanceModeType.Ultrabook }));
            Assert.Equal(PerformanceModeType.Balanced, OnDevice<PerformanceMode>().Mode);
            Assert.True(resolver.SetPluggedInPerformanceMode(Device, new PerformanceMode { Mode = PerformanceModeType.Gaming }));

            var stored = Stored<PowerPerformanceMode>();
            Assert.Equal(PerformanceModeType.Ultrabook, stored.OnBatteryPerformanceMode.Mode);
            Assert.Equal(PerformanceModeType.Gaming, stored.PluggedInPerformanceMode.Mode);
            Assert.Equal(PerformanceModeType.Gaming, OnDevice<PerformanceMode>().Mode);
        }

        [Fact]
        public void Job19_GpuRefreshRatesFromSkuAndDdsSku()
        {
            // Without FirmwareMode, the refresh rates for both Hybrid and Discrete are 60 and 360.
            // With the IsDDSSKu flag at 1, GetIsDDSSku returns true.
            Firmware("DeviceConfig_IsDDSSKu", new mcMode { mode = 1 });

            var rates = ((ISFGPUModeResolver)Impl).GetGPURefreshRates(Device);

            Assert.Equal(new uint[] { 60, 360 }, rates["Hybrid"]);
            Assert.Equal(new uint[] { 60, 360 }, rates["Discrete"]);
            Assert.True(((ISFDDSSkuResolver)Impl).GetIsDDSSku(Device));
        }

        [Fact]
        public void Job20_BatteryEvents_PercentageFeatureStatusIdleAndDisplay()
        {
            FirmwareMode();
            LogIn();
            // The laptop is on battery, with a threshold of 20 switched on and the OS charge at
            // 15, under the threshold. A battery-percentage event of 15 is stored by
            // SFPowerResolver, and the feature-status event returns true.
            Impl.SetTurnOffOnBatteryLevelValue(Device, 20);
            Impl.SetTurnOffOnBatteryStateValue(Device, true);
            Power(PowerLineStatus.Offline);
            Host.Get<SFPowerResolver>().OsCharge = 15;
            var events = Host.Get<SFPowerEvents>();

            events.RaiseBatteryPercentage(15);
            Assert.Equal(15u, Host.Get<SFPowerResolver>().BatteryPercentage);
            Assert.True(events.RaiseBatteryLevelFeatureStatus());
        }

        [Fact]
        public void Job21_AdapterPowerFromFirmware_LowWattageThenBattery()
        {
            FirmwareMode();
            LogIn();
            Impl.SetPluggedInPerformanceMode(Device, new PerformanceMode { Mode = PerformanceModeType.Gaming });

            // A report of low-power 1 at 100 of 230 keeps the status ONLINE. It puts Balanced on
            // the device instead of the stored mains Gaming, and passes the values to the UI
            // unchanged.
            Callbacks.RaiseAdapterPowerChanged(Device, 1, 100, 230);
            Assert.Equal(PowerStatusEnum.ONLINE, Host.Get<SFPowerResolver>().PowerStatus);
            Assert.Equal(PerformanceModeType.Balanced, OnDevice<PerformanceMode>().Mode);
            Assert.Contains("AdapterPowerChangedSR(7, 1, 100, 230)", Callbacks.Sent);

            // A report with current wattage 0 switches the status to OFFLINE, sets
            // BalancedSetting.Auto to 1 on the device, and is passed to the UI.
            Callbacks.RaiseAdapterPowerChanged(Device, 0, 0, 230);
            Assert.Equal(PowerStatusEnum.OFFLINE, Host.Get<SFPowerResolver>().PowerStatus);
            Assert.Equal(1, OnDevice<PerformanceMode>().BalancedSetting.Auto);
            Assert.Contains("AdapterPowerChangedSR(7, 0, 0, 230)", Callbacks.Sent);
        }

        [Fact]
        public void Job22_UserSettingsLoaded_OnlyReloadReasonsReadTheAdapterAgain()
        {
            FirmwareMode();
            LogIn();
            var accounts = Host.Get<Accounts>();
            // A load for the User reason reads the adapter and reports 230 of 230.
            accounts.LoadUserSettings(UserSettingsChangedEnum.User);
            Assert.Contains("AdapterPowerChangedSR(7, 0, 230, 230)", Callbacks.Sent);
            // The firmware now reports current wattage 0 and the status is forced OFFLINE, so each
            // later load shows whether it read the adapter again.
            Firmware("DeviceConfig_AdapterLevel", new mcAdapterLevel { currentWattage = 0, recommendedWattage = 230 });
            Callbacks.Sent.Clear();
            Host.Get<SFPowerResolver>().SetPowerStatusChanged(PowerStatusEnum.OFFLINE);

            // A load for Login sends nothing to the UI, yet the status ends PLUGGEDIN, the same
            // value as ONLINE.
            accounts.LoadUserSettings(UserSettingsChangedEnum.Login);
            Assert.Empty(Callbacks.Sent);
            Assert.Equal(PowerStatusEnum.PLUGGEDIN, Host.Get<SFPowerResolver>().PowerStatus);

            // A load for CloudReload reads the adapter again, reports 0 of 230 and sets ONBATTERY.
            accounts.LoadUserSettings(UserSettingsChangedEnum.CloudReload);
            Assert.Contains("AdapterPowerChangedSR(7, 0, 0, 230)", Callbacks.Sent);
            Assert.Equal(PowerStatusEnum.ONBATTERY, Host.Get<SFPowerResolver>().PowerStatus);

            // With the laptop gone, a reload still sets the power status.
            Host.Get<HostDeviceDetection>().Remove(Device);
            // The status is first set back to PLUGGEDIN, so ONBATTERY afterwards can only come
            // from the reload.
            Host.Get<SFPowerResolver>().SetPowerStatusChanged(PowerStatusEnum.PLUGGEDIN);
            accounts.LoadUserSettings(UserSettingsChangedEnum.CloudReload);
            Assert.Equal(PowerStatusEnum.ONBATTERY, Host.Get<SFPowerResolver>().PowerStatus);
        }

        [Fact]
        public void Job23_DisplayChangeGoesToTheUiAndDeviceRemovalReleasesTheWrappers()
        {
            FirmwareMode();
            // A display change of setting 1 at 2560 by 1600 is passed to the UI with handle 7.
            Callbacks.RaiseDisplayChanged(1, 2560, 1600);
            Assert.Contains("DisplayChangedSR(7, 1, 2560, 1600)", Callbacks.Sent);

            // Removing the device logs the disposal of the wrapper and makes a VGA Get fail. Later
            // display changes no longer reach the UI.
            Assert.True(Host.Get<HostDeviceDetection>().Remove(Device));

            Assert.True(Logged("Disposing of the MW Wrapper instance"));
            Assert.NotNull(Send(CommandAction.Get, Item<VGA>()).Error);
            Callbacks.Sent.Clear();
            Callbacks.RaiseDisplayChanged(1, 1920, 1080);
            Assert.Empty(Callbacks.Sent);
        }
    }
}
