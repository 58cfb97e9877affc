/*
 * Drives the shared feature library directly, through a Library built on the test host. It covers
 * power-status changes, the performance-mode set variants, the joined power/performance feature,
 * the fan-control and adapter checks, LED brightness and power settings, the generic device
 * feature and key-mapping sync. Each test gets its Library from Library(), which runs
 * FirmwareMode() first, so every check starts after that call. Results are read back through
 * OnDevice, Stored and Callbacks.Sent and compared with expected modes, wattages, fan limits and
 * UI messages.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Common.Configurator;
using Common.Internal;
using Configurator.Charlotte7;
using Configurator.Features;
using Contract.Common;
using Contract.DeviceFeatureLib;
using Contract.LedBrightnessLib;
using Contract.LedPowerSettingsLib;
using Contract.MappingsLib;
using Contract.System.PerformanceModeLib;
using Contract.System.WattageLib;
using Example;
using Microsoft.Win32;
using RzCtlMW;
using SystemFeaturesLib.Common;
using Xunit;

namespace Charlotte7.Tests
{
    /// <summary>Jobs 25 to 31: calls of the shared feature library that Charlotte7 does not make.</summary>
    public class LibraryJobTests : HostTest
    {
        /// <summary>
        /// FirmwareMode() runs before the Library is constructed from Host and Device, so the
        /// Library is only ever built after that call.
        /// </summary>
        private Library Library()
        {
            FirmwareMode();
            return new Library(Host, Device);
        }

        /// <summary>
        /// Reads the active profile for Device through Impl.Get and fails the test at once if the
        /// read returns false, so later steps never receive an unfilled profile.
        /// </summary>
        private Profile Active()
        {
            var profile = new Profile { Device = Device };
            Assert.True(Impl.Get(ref profile));
            return profile;
        }

        [Fact]
        public void Job25_OsPowerModeChange_AppliesTheBatteryThenTheMainsSettings()
        {
            var library = Library();
            // Gaming is stored for mains and Ultrabook for battery, so the assertions below can
            // tell which stored mode each power change applies.
            Impl.SetPluggedInPerformanceMode(Device, new PerformanceMode { Mode = PerformanceModeType.Gaming });
            Impl.SetOnBatteryPerformanceMode(Device, new PerformanceMode { Mode = PerformanceModeType.Ultrabook });

            // With the line Offline, UpdatePowerStatus is expected to do three things. It sets the
            // resolver to OFFLINE. It puts LowPower on the device with UltrabookSetting.Auto at 1,
            // not the stored battery mode Ultrabook. It sends an adapter report with low-power
            // flag 0 and current wattage 0.
            Power(PowerLineStatus.Offline);
            library.Power.UpdatePowerStatus(PowerModes.StatusChange, new[] { Device });
            Assert.Equal(PowerStatusEnum.OFFLINE, Host.Get<SFPowerResolver>().PowerStatus);
            Assert.Equal(PerformanceModeType.LowPower, OnDevice<PerformanceMode>().Mode);
            Assert.Equal(1, OnDevice<PerformanceMode>().UltrabookSetting.Auto);
            Assert.Contains(Callbacks.Sent, s => s.StartsWith("AdapterPowerChangedSR(7, 0, 0,"));

            // With the line Online, the Lynette variant returns the resolver to ONLINE and the
            // device to the stored mains mode Gaming.
            Power(PowerLineStatus.Online);
            library.Power.UpdatePowerStatusLynette(PowerModes.StatusChange, new[] { Device });
            Assert.Equal(PowerStatusEnum.ONLINE, Host.Get<SFPowerResolver>().PowerStatus);
            Assert.Equal(PerformanceModeType.Gaming, OnDevice<PerformanceMode>().Mode);

            // Built without an adapter power feature: battery, mains, and the firmware's mains report.
            var noAdapter = new SFPowerFeature(Host.Get<Charlotte7DeviceInstance>(), Host.Get<ITextLogger>(), Host.Container.GetAllInstances<ISFPowerResolver>(), library.Lighting, library.Performance, library.LedSettings, Host.Get<IFeatureManager>(), null) { SetPowerPerformance = library.PowerPerformance };
            noAdapter.UpdatePowerStatusFromFW(new[] { Device }, PowerLineStatus.Offline);
            Assert.Equal(PerformanceModeType.LowPower, OnDevice<PerformanceMode>().Mode);
            noAdapter.UpdatePowerStatus(PowerModes.StatusChange, new[] { Device });
            Assert.Equal(PerformanceModeType.Gaming, OnDevice<PerformanceMode>().Mode);
            // A firmware Offline report followed by an Online one must end on Gaming, so the mains
            // report is expected to restore the stored mains mode after the battery report changed
            // it.
            noAdapter.UpdatePowerStatusFromFW(new[] { Device }, PowerLineStatus.Offline);
            noAdapter.UpdatePowerStatusFromFW(new[] { Device }, PowerLineStatus.Online);
            Assert.Equal(PerformanceModeType.Gaming, OnDevice<PerformanceMode>().Mode);
        }

        [Fact]
        public void Job26_PerformanceMode_SetVariantsProcessAndFanRanges()
        {
            var performance = Library().Performance;

            // Set puts the mode on the device before it returns, since the next assertion reads
            // the device at once.
            Assert.True(performance.Set(Item<PerformanceMode>(p => p.Mode = PerformanceModeType.Gaming)));
            Assert.Equal(PerformanceModeType.Gaming, OnDevice<PerformanceMode>().Mode);

            // SetWithDevices stores Productivity by the time it returns. The device side is polled
            // with Eventually, so the test lets that value arrive later.
            Assert.True(performance.SetWithDevices(Item<PerformanceMode>(p => p.Mode = PerformanceModeType.Productivity), new[] { Device }));
            Assert.Equal(PerformanceModeType.Productivity, Stored<PerformanceMode>().Mode);
            Assert.True(Eventually(() => OnDevice<PerformanceMode>().Mode == PerformanceModeType.Productivity));

            // On battery, SetWithDevicesBatteryStatus leaves the passed item and the stored mode
            // on Gaming. The device instead gets Balanced with BalancedSetting.Auto at 1.
            Power(PowerLineStatus.Offline);
            var gaming = Item<PerformanceMode>(p => p.Mode = PerformanceModeType.Gaming);
            Assert.True(performance.SetWithDevicesBatteryStatus(gaming, new[] { Device }));
            Assert.Equal(PerformanceModeType.Gaming, gaming.Mode);
            Assert.Equal(PerformanceModeType.Gaming, Stored<PerformanceMode>().Mode);
            Assert.Equal(PerformanceModeType.Balanced, OnDevice<PerformanceMode>().Mode);
            Assert.Equal(1, OnDevice<PerformanceMode>().BalancedSetting.Auto);
            // A second battery call, with Performance, puts Performance on the device, and
            // Wattage(1) then reads Recommended.
            Assert.True(performance.SetWithDevicesBatteryStatus(Item<PerformanceMode>(p => p.Mode = PerformanceModeType.Performance), new[] { Device }));
            Assert.Equal(PerformanceModeType.Performance, OnDevice<PerformanceMode>().Mode);
            Assert.Equal((int)WattageMode.Recommended, Wattage(1));

            // FanMode 2 is placed in firmware, and the static trace hook on RzCtl_ManagedWrapper
            // collects the writes while ProcessPerformanceMode runs. The hook is cleared straight
            // after the call so later code does not keep adding to this list.
            Firmware("DeviceConfig_FanMode", new mcMode { mode = 2 });
            var writes = new List<string>();
            RzCtl_ManagedWrapper.Trace = writes.Add;
            performance.ProcessPerformanceMode(Device, true, Active(), PowerStatusEnum.Online);
            RzCtl_ManagedWrapper.Trace = null;
            // The expected results are BalancedSetting.FanRPM 3000 in the stored mode and a
            // DeviceConfig_FanMode write carrying mode 2.
            Assert.Equal(3000u, Stored<PerformanceMode>().BalancedSetting.FanRPM);
            Assert.Contains(writes, w => w.EndsWith("DeviceConfig_FanMode: {\"mode\":2}"));

            // GetManualFanSpeedRange fills a fresh item. The expected ranges are
            // GamingSetting.FanMax 5200 and CustomSetting.FanMin 1400.
            var ranges = Item<PerformanceMode>();
            Assert.True(performance.GetManualFanSpeedRange(ref ranges));
            Assert.Equal(5200u, ranges.GamingSetting.FanMax);
            Assert.Equal(1400u, ranges.CustomSetting.FanMin);
        }

        [Fact]
        public void Job27_PowerPerformanceMode_ProfileSyncAndMainsModeWithData()
        {
            var library = Library();

            // The sync runs on mains, since PowerStatusEnum.Power is the same value as ONLINE. It
            // writes FanRPM 3200 into the Gaming setting of both the mains and the battery modes.
            library.PowerPerformance.SetPerformanceModeToProfile(Device, true, Active(), PowerStatusEnum.Power);
            var stored = Stored<PowerPerformanceMode>();
            Assert.Equal(3200u, stored.PluggedInPerformanceMode.GamingSetting.FanRPM);
            Assert.Equal(3200u, stored.OnBatteryPerformanceMode.GamingSetting.FanRPM);

            // Before SetPerformanceMode is assigned, neither call touches the stored fan ranges.
            var unjoined = new PowerPerformanceModeFeature(Host.Get<Charlotte7DeviceInstance>(), Host.Get<ITextLogger>(), Host.Container.GetAllInstances<IDataFeatureResolver<PowerPerformanceMode>>(), Host.Get<ISFPowerPerformanceModeResolver>(), Host.Get<IFeatureManager>());
            unjoined.SetPerformanceModeToProfile(Device, true, Active(), PowerStatusEnum.Power);
            unjoined.ProcessPerformanceMode(Device, true, Active(), PowerStatusEnum.Power);
            // FanMax 5200 is the mains Gaming range as stored before the two unjoined calls.
            Assert.Equal(5200u, Stored<PowerPerformanceMode>().PluggedInPerformanceMode.GamingSetting.FanMax);

            // With the adapter's m_isLowWattage at 1, SetPluggedInPerformanceModeWithData is still
            // expected to store Gaming for mains and put Gaming on the device.
            library.Adapter.m_isLowWattage = 1;
            Assert.True(library.PowerPerformance.SetPluggedInPerformanceModeWithData(Device, new PerformanceMode { Mode = PerformanceModeType.Gaming }));
            Assert.Equal(PerformanceModeType.Gaming, Stored<PowerPerformanceMode>().PluggedInPerformanceMode.Mode);
            Assert.Equal(PerformanceModeType.Gaming, OnDevice<PerformanceMode>().Mode);
        }

        [Fact]
        public void Job28_FanControlAndAdapterPowerChecks_ReportToTheUi()
        {
            var library = Library();
            // FanControlType 2 in firmware makes DoCheckSystemFanControl report forced-auto as
            // True to the UI for handle 7.
            Firmware("DeviceConfig_FanControlType", new mcMode { mode = 2 });

            Assert.True(library.FanControl.DoCheckSystemFanControl(Callbacks));
            Assert.Contains("FanForcedAutoChangedSR(7, True)", Callbacks.Sent);

            // DoCheckAdapterPower returns 1, and the UI report is polled with Eventually. That
            // report carries low-power 0 with 230 for both current and recommended wattage, and
            // m_currentWattage keeps the 230.
            Assert.Equal(1, library.Adapter.DoCheckAdapterPower(Handle));
            Assert.True(Eventually(() => Callbacks.Sent.Contains("AdapterPowerChangedSR(7, 0, 230, 230)")));
            Assert.Equal(230u, library.Adapter.m_currentWattage);
        }

        [Fact]
        public void Job29_LedBrightnessAndLedPowerSettings_StoredAndOnTheDevice()
        {
            var library = Library();

            Assert.True(library.Brightness.Set(Item<LedBrightness>()));
            Assert.NotNull(OnDevice<LedBrightness>());
            var read = Item<LedBrightness>();
            Assert.True(library.Brightness.Get(ref read));
            // A LedBrightnessFeature built only from the data resolvers fails Set. The library's
            // own feature succeeds at Set and also puts the value on the device.
            var dataOnly = new LedBrightnessFeature(Host.Get<Charlotte7DeviceInstance>(), Host.Get<ITextLogger>(), Host.Container.GetAllInstances<IDataFeatureResolver<LedBrightness>>());
            Assert.False(dataOnly.Set(Item<LedBrightness>()));

            var settings = Item<LedPowerSettings>();
            Assert.True(library.PowerSettings.Set(settings));
            Assert.True(library.PowerSettings.Get(ref settings));
        }

        [Fact]
        public void Job30_GenericDeviceFeature_HandsEachCallOnAndRefusesTheOtherCallbackKind()
        {
            var library = Library();
            var generic = library.Generic;

            // Set succeeds for a ParamCustomJSON feature whose JSON names DeviceConfig_FanMode and
            // fails for a default item.
            Assert.True(generic.Set(Item<DeviceFeature>(f => { f.ParamType = ParamType.ParamCustomJSON; f.DataAsString = "{\"Param\": \"DeviceConfig_FanMode\", \"mode\": 2}"; })));
            Assert.False(generic.Set(Item<DeviceFeature>()));
            // GetXmlAsString writes the mcMode field as an element, so mode 2 appears as
            // <mode>2</mode>. GetWithXmlParam then succeeds for DeviceConfig_FanMode and fails for
            // DeviceConfig_Turbo.
            Assert.Contains("<mode>2</mode>", generic.GetXmlAsString(new mcMode { mode = 2 }));
            var xml = Item<DeviceFeature>(f => f.ParamName = "DeviceConfig_FanMode");
            Assert.True(generic.GetWithXmlParam(ref xml));
            xml.ParamName = "DeviceConfig_Turbo";
            Assert.False(generic.GetWithXmlParam(ref xml));

            // Generic accepts only the plain callback kind and GenericCallbacks only the generic
            // kind, and each refuses the other. A second unregister for the same device returns
            // false.
            Assert.True(generic.RegisterCallback(Device, (code, data) => { }));
            Assert.False(generic.RegisterGenericCallback(Device, (code, data) => { }));
            Assert.True(generic.UnregisterCallback(Device));
            Assert.False(generic.UnregisterCallback(Device));

            Assert.True(library.GenericCallbacks.RegisterGenericCallback(Device, (code, data) => { }));
            Assert.False(library.GenericCallbacks.RegisterCallback(Device, (code, data) => { }));
            Assert.True(library.GenericCallbacks.UnregisterGenericCallback(Device));
            Assert.False(library.GenericCallbacks.UnregisterGenericCallback(Device));
        }

        [Fact]
        public void Job31_SyncActuationPoints_PutsTheMappingOnItsKeyInEveryProfile()
        {
            var library = Library();
            // A second profile is added so the mapping can be checked in a profile other than the
            // first.
            var second = Send(CommandAction.Add, Item<Profile>(p => p.Name = "Second")).Item;

            Assert.True(library.KeyMappings.SetSyncActuationPoints(new Mapping { Key = 1, MappingGroup = MappingGroup.Custom }, Device));

            // Key 1 must read Custom both in the first profile's stored mappings and in the
            // second's.
            Assert.Equal(MappingGroup.Custom, Stored<Mappings>().MappingList.Single(m => m.Key == 1).MappingGroup);
            Assert.Equal(MappingGroup.Custom, Stored<Mappings>(m => m.Profile = second).MappingList.Single(m => m.Key == 1).MappingGroup);
        }
    }
}
