using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Common.Configurator;
using Common.DeviceDetection;
using Common.Internal;
using Configurator.Charlotte7;
using Configurator.Features;
using Contract.Common;
using Contract.DeviceFeatureLib;
using Contract.LedBrightnessLib;
using Contract.LedPowerSettingsLib;
using Contract.System.PerformanceModeLib;
using Contract.System.WattageLib;
using Example;
using Microsoft.Win32;
using RzCtlMW;
using SystemFeaturesLib.Common;
using Xunit;

namespace Charlotte7.Tests
{
    /// <summary>Jobs 25 to 30: calls of the shared feature library that Charlotte7 does not make.</summary>
    public class LibraryJobTests : HostTest
    {
        private Library Library()
        {
            FirmwareMode();
            return new Library(Host, Device);
        }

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
            Impl.SetPluggedInPerformanceMode(Device, new PerformanceMode { Mode = PerformanceModeType.Gaming });
            Impl.SetOnBatteryPerformanceMode(Device, new PerformanceMode { Mode = PerformanceModeType.Ultrabook });

            Power(PowerLineStatus.Offline);
            library.Power.UpdatePowerStatus(PowerModes.StatusChange, new[] { Device });
            Assert.Equal(PowerStatusEnum.OFFLINE, Host.Get<SFPowerResolver>().PowerStatus);
            Assert.Equal(PerformanceModeType.LowPower, OnDevice<PerformanceMode>().Mode);
            Assert.Equal(1, OnDevice<PerformanceMode>().UltrabookSetting.Auto);
            Assert.Contains(Callbacks.Sent, s => s.StartsWith("AdapterPowerChangedSR(7, 0, 0,"));

            Power(PowerLineStatus.Online);
            library.Power.UpdatePowerStatusLynette(PowerModes.StatusChange, new[] { Device });
            Assert.Equal(PowerStatusEnum.ONLINE, Host.Get<SFPowerResolver>().PowerStatus);
            Assert.Equal(PerformanceModeType.Gaming, OnDevice<PerformanceMode>().Mode);
        }

        [Fact]
        public void Job26_PerformanceMode_SetVariantsProcessAndFanRanges()
        {
            var performance = Library().Performance;

            Assert.True(performance.Set(Item<PerformanceMode>(p => p.Mode = PerformanceModeType.Gaming)));
            Assert.Equal(PerformanceModeType.Gaming, OnDevice<PerformanceMode>().Mode);

            Assert.True(performance.SetWithDevices(Item<PerformanceMode>(p => p.Mode = PerformanceModeType.Productivity), new[] { Device }));
            Assert.Equal(PerformanceModeType.Productivity, Stored<PerformanceMode>().Mode);
            Assert.True(Eventually(() => OnDevice<PerformanceMode>().Mode == PerformanceModeType.Productivity));

            Power(PowerLineStatus.Offline);
            Assert.True(performance.SetWithDevicesBatteryStatus(Item<PerformanceMode>(p => p.Mode = PerformanceModeType.Performance), new[] { Device }));
            Assert.Equal(PerformanceModeType.Performance, OnDevice<PerformanceMode>().Mode);
            Assert.Equal((int)WattageMode.Recommended, Wattage(1));

            performance.ProcessPerformanceMode(Device, true, Active(), PowerStatusEnum.Online);
            Assert.Equal(3000u, Stored<PerformanceMode>().BalancedSetting.FanRPM);

            var ranges = Item<PerformanceMode>();
            Assert.True(performance.GetManualFanSpeedRange(ref ranges));
            Assert.Equal(5200u, ranges.GamingSetting.FanMax);
            Assert.Equal(1400u, ranges.CustomSetting.FanMin);
            Assert.True(Logged("[ERROR] Current is auto mode - 1"));
            Assert.Equal(1, ((mcMode)Parameter("DeviceConfig_FanMode")).mode);
        }

        [Fact]
        public void Job27_PowerPerformanceMode_ProfileSyncAndMainsModeWithData()
        {
            var library = Library();

            library.PowerPerformance.SetPerformanceModeToProfile(Device, true, Active(), PowerStatusEnum.Power);
            var stored = Stored<PowerPerformanceMode>();
            Assert.Equal(3200u, stored.PluggedInPerformanceMode.GamingSetting.FanRPM);
            Assert.Equal(3200u, stored.OnBatteryPerformanceMode.GamingSetting.FanRPM);

            library.Adapter.m_isLowWattage = 1;
            Assert.True(library.PowerPerformance.SetPluggedInPerformanceModeWithData(Device, new PerformanceMode { Mode = PerformanceModeType.Gaming }));
            Assert.Equal(PerformanceModeType.Gaming, Stored<PowerPerformanceMode>().PluggedInPerformanceMode.Mode);
            Assert.Equal(PerformanceModeType.Gaming, OnDevice<PerformanceMode>().Mode);
        }

        [Fact]
        public void Job28_FanControlAndAdapterPowerChecks_ReportToTheUi()
        {
            var library = Library();
            Firmware("DeviceConfig_FanControlType", new mcMode { mode = 2 });

            Assert.True(library.FanControl.DoCheckSystemFanControl(Callbacks));
            Assert.Contains("FanForcedAutoChangedSR(7, True)", Callbacks.Sent);

            Assert.Equal(1, library.Adapter.DoCheckAdapterPower(Handle));
            Assert.True(Eventually(() => Callbacks.Sent.Contains("AdapterPowerChangedSR(7, 0, 230, 230)")));
            Assert.Equal(230u, library.Adapter.m_currentWattage);
        }

        [Fact]
        public void Job29_LedBrightnessAndLedPowerSettings_StoredAndOnTheDevice()
        {
            FirmwareMode();
            var store = new[] { new DataFeatureResolver<LedBrightness>(Host.Get<MemoryStore>()) };
            var device = new[] { new DeviceFeatureResolver<LedBrightness>(Host.Get<HostDeviceDetection>(), Host.Get<ITextLogger>()) };
            var instance = Host.Get<Charlotte7DeviceInstance>();
            var logger = Host.Get<ITextLogger>();

            var brightness = new LedBrightnessFeature(instance, logger, device, store);
            Assert.True(brightness.Set(Item<LedBrightness>()));
            Assert.NotNull(device[0].Current<LedBrightness>(Device));
            var read = Item<LedBrightness>();
            Assert.True(brightness.Get(ref read));
            Assert.Equal(Active().Id, read.Profile.Id);

            Assert.False(new LedBrightnessFeature(instance, logger, store).Set(Item<LedBrightness>()));

            var settings = new LedPowerSettingsFeature(instance, logger, new[] { new DataFeatureResolver<LedPowerSettings>(Host.Get<MemoryStore>()) });
            var item = Item<LedPowerSettings>();
            Assert.False(settings.Get(ref item));
            Assert.True(settings.Set(item));
            Assert.True(settings.Get(ref item));
        }

        [Fact]
        public void Job30_GenericDeviceFeature_SetXmlGetAndBothCallbackKinds()
        {
            var instance = Host.Get<Charlotte7DeviceInstance>();
            var logger = Host.Get<ITextLogger>();
            var generic = Host.Get<GenericDeviceResolver>();
            var resolvers = new IDeviceFeatureResolver<DeviceFeature>[] { generic };
            var feature = new GenericDeviceFeature(instance, logger, resolvers, new ICallbackResolver<DeviceFeature>[] { generic });

            Assert.True(feature.Set(Item<DeviceFeature>(f => { f.ParamType = ParamType.ParamCustomJSON; f.DataAsString = "{\"Param\": \"DeviceConfig_FanMode\", \"mode\": 2}"; })));
            Assert.Equal(2, ((mcMode)Parameter("DeviceConfig_FanMode")).mode);
            Assert.Contains("<mode>2</mode>", feature.GetXmlAsString(new mcMode { mode = 2 }));
            var xml = Item<DeviceFeature>(f => { f.ParamName = "DeviceConfig_FanMode"; f.DataAsString = feature.GetXmlAsString(new mcMode()); });
            Assert.True(feature.GetWithXmlParam(ref xml));
            Assert.Contains("<mode>2</mode>", xml.DataAsString);

            var calls = new List<string>();
            Assert.True(feature.RegisterCallback(Device, (code, data) => calls.Add(data)));
            generic.Notify(Device, 1, "fan");
            Assert.Equal(new[] { "fan" }, calls);
            Assert.False(feature.RegisterGenericCallback(Device, (code, data) => { }));
            Assert.True(feature.UnregisterCallback(Device));
            Assert.False(feature.UnregisterCallback(Device));

            var genericKind = new GenericDeviceFeature(instance, logger, resolvers, new IGenericCallbackResolver<DeviceFeature>[] { generic });
            Assert.True(genericKind.RegisterGenericCallback(Device, (code, data) => calls.Add("generic " + data)));
            generic.Notify(Device, 1, "mode");
            Assert.Equal("generic mode", calls.Last());
            Assert.False(genericKind.RegisterCallback(Device, (code, data) => { }));
            Assert.True(genericKind.UnregisterGenericCallback(Device));
        }
    }
}
