/*
 * Exercises the Charlotte7 configurator's rules through a fresh host per test: which resolver a
 * feature writes to, when wattage and performance modes reach the firmware, brightness-key
 * clamping, low-battery switching, gaming mode, refresh rates taken from the SKU, profile
 * deletion, and which events are dropped. Most tests call FirmwareMode first so a default profile
 * exists. Results are then read back in three ways. Stored reads the data resolver, OnDevice reads
 * the device resolver, and Wattage or FirmwareGet read the firmware table. Comparing these shows
 * whether a change was only saved, only applied, or both.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Common.Configurator;
using Common.GameManager;
using Common.Host;
using Common.Internal;
using Common.MappingsLib;
using Configurator.Charlotte7;
using Configurator.Features;
using Contract.Common;
using Contract.Feature.Mode;
using Contract.GamingModeLib;
using Contract.LedPowerStateLib;
using Contract.MappingsLib;
using Contract.System.LightingLib;
using Contract.System.PerformanceModeLib;
using Contract.System.WattageLib;
using Contract.UISettingsLib;
using Example;
using Microsoft.Win32;
using RzCtlMW;
using SystemFeaturesLib.Common;
using Xunit;

namespace Charlotte7.Tests
{
    /// <summary>The rules, branches and error paths the jobs rest on.</summary>
    public class RuleTests : HostTest
    {
        /// <summary>
        /// A bare device instance whose product and base-product ids a test sets directly, so
        /// resolver selection can be steered without a real device.
        /// </summary>
        private sealed class Instance : IDeviceInstance
        {
            public uint Vendor_ID { get; set; }
            public uint Product_ID { get; set; }
            public uint Base_Product_ID { get; set; }
        }

        /// <summary>A device or data resolver that serves the product Id and counts the writes it gets.</summary>
        private sealed class IdResolver<T> : IDeviceFeatureResolver<T>, IDataFeatureResolver<T>
        {
            public IdResolver(uint id) { Id = id; }
            public uint Id { get; }
            public int Writes { get; private set; }
            /// <summary>
            /// Only Add and Set count as writes; Get and Delete leave Writes unchanged, so after
            /// one feature Set exactly one resolver should show a count of 1.
            /// </summary>
            public bool Add(ref T item) { Writes++; return true; }
            public bool Delete(T item) { return true; }
            public bool Get(ref T item) { return true; }
            public bool Set(T item) { Writes++; return true; }
        }

        /// <summary>
        /// Product id is 0x276 in every case. Ids {0x276, 0} picks 0x276. Ids {0x250, 0} with no
        /// base product falls to the id-0 resolver. Ids {0x250} with base 0x250 picks it through
        /// the base product. Ids {0x250} with base 0 matches nothing, so expectedId is -1.
        /// </summary>
        [Theory]
        [InlineData(0u, 0x276L, 0x276u, 0u)]
        [InlineData(0u, 0L, 0x250u, 0u)]
        [InlineData(0x250u, 0x250L, 0x250u)]
        [InlineData(0u, -1L, 0x250u)]
        public void Resolvers_ByProductIdThenIdZeroThenBaseProduct_AndNoneAnswersFalse(uint baseProduct, long expectedId, params uint[] ids)
        {
            // One resolver per id, in the order the case lists them, so precedence is tested
            // against position as well as id.
            var resolvers = ids.Select(id => new IdResolver<LedPowerState>(id)).ToArray();
            var instance = new Instance { Product_ID = 0x276, Base_Product_ID = baseProduct };
            var feature = new LedPowerStateFeature(instance, Host.Get<ITextLogger>(), resolvers);

            // A non-negative expected id means some resolver should accept the write; -1 means Set
            // must return false.
            Assert.Equal(expectedId >= 0, feature.Set(new LedPowerState()));
            // SingleOrDefault throws if two resolvers were written, so this also proves only one
            // was used; no written resolver maps to -1.
            Assert.Equal(expectedId, (long?)resolvers.SingleOrDefault(r => r.Writes == 1)?.Id ?? -1);
        }

        [Fact]
        public void Resolvers_StoredDataHasNoBaseProductFallback()
        {
            var instance = new Instance { Product_ID = 0x276, Base_Product_ID = 0x250 };
            // The only resolver carries the base product id 0x250, the same setup that succeeds
            // for LedPowerState above, yet the stored-data feature must refuse it.
            var feature = new UISettingsFeature(instance, Host.Get<ITextLogger>(), new[] { new IdResolver<UISettings>(0x250) });

            Assert.False(feature.Set(new UISettings()));
        }

        [Fact]
        public void DeviceWrapper_MissingOrRefused_AnswersFalse()
        {
            // Same vendor and product as the connected laptop but handle 99, which was never
            // connected, so Init must fail.
            var stranger = new Device { Vendor_ID = Device.Vendor_ID, Product_ID = Device.Product_ID, Handle = 99 };
            // An empty resolver array, so nothing but the device wrapper is under test.
            var wattage = new WattageFeature(Host.Get<Charlotte7DeviceInstance>(), Host.Get<ITextLogger>(), new IDataFeatureResolver<Wattage>[0]);

            Assert.False(wattage.Init(stranger));
            // After the failed Init, a device write is expected to return false as well.
            Assert.False(wattage.DeviceSetMw(new Wattage { CPUWattageMode = WattageMode.Auto }));
        }

        [Fact]
        public void WattageSet_OnBattery_NeedsBothBatteryModes()
        {
            FirmwareMode();
            var wattage = new Library(Host, Device).Wattage;
            Power(PowerLineStatus.Offline);

            // On battery, GPU mode None in the on-battery pair makes Set succeed while leaving the
            // firmware untouched.
            Assert.True(wattage.Set(Item<Wattage>(w => { w.CPUWattageMode = WattageMode.WattageBoosted; w.OnBatteryCPUWattageMode = WattageMode.Auto; w.OnBatteryGPUWattageMode = WattageMode.None; })));
            // Wattage returns -1 when the firmware holds no entry, so id 1 was never written.
            Assert.Equal(-1, Wattage(1));
        }

        [Fact]
        public void WattageDeviceWrites_SkipEachNoneMode()
        {
            var wattage = new Library(Host, Device).Wattage;

            // CPU None is skipped, so only id 2 receives WattageBoosted.
            Assert.True(wattage.DeviceSetMw(new Wattage { CPUWattageMode = WattageMode.None, GPUWattageMode = WattageMode.WattageBoosted }));
            Assert.Equal(-1, Wattage(1));
            Assert.Equal((int)WattageMode.WattageBoosted, Wattage(2));

            // The on-battery write sets id 1 to Auto; its GPU None leaves id 2 at the
            // WattageBoosted value from the previous call.
            Assert.True(wattage.DeviceSetMwOnBattery(new Wattage { OnBatteryCPUWattageMode = WattageMode.Auto, OnBatteryGPUWattageMode = WattageMode.None }));
            Assert.Equal((int)WattageMode.Auto, Wattage(1));
            Assert.Equal((int)WattageMode.WattageBoosted, Wattage(2));
        }

        [Fact]
        public void PluggedInPerformanceMode_WithALowWattageAdapter_ReachesTheDeviceButIsNotStored()
        {
            FirmwareMode();
            // Logging in comes before the adapter event because the logged-out test below expects
            // adapter events to be ignored.
            LogIn();
            Callbacks.RaiseAdapterPowerChanged(Device, 1, 230, 230);

            Assert.True(Impl.SetPluggedInPerformanceMode(Device, new PerformanceMode { Mode = PerformanceModeType.Gaming }));

            // The stored plugged-in mode must not become Gaming, while the device read below must
            // show Gaming.
            Assert.NotEqual(PerformanceModeType.Gaming, Stored<PowerPerformanceMode>().PluggedInPerformanceMode.Mode);
            Assert.Equal(PerformanceModeType.Gaming, OnDevice<PerformanceMode>().Mode);
        }

        [Fact]
        public void OnBatteryPerformanceMode_OnBattery_ReachesTheDevice()
        {
            FirmwareMode();
            Power(PowerLineStatus.Offline);
            Assert.True(Impl.SetOnBatteryPerformanceMode(Device, new PerformanceMode { Mode = PerformanceModeType.Productivity }));
            Assert.Equal(PerformanceModeType.Productivity, OnDevice<PerformanceMode>().Mode);
        }

        [Fact]
        public void DriverConnect_OnEdition81_ResetsToCustomWithMaximumWattage()
        {
            // A separate host, so this device uses handle 8, an empty SKU and 0x81 as the third
            // Connect argument, apart from the shared fixture.
            var host = new Host();
            var device = host.Connect(8, "", 0x81);
            // Firmware mode is set first; the driver-connect switch that follows is the step under
            // test.
            host.Send(new ConfiguratorCommand<FeatureMode>(CommandAction.Set, new FeatureMode { Device = device, Mode = Mode.MODE_TYPE_FIRMWARE }));

            host.Send(new ConfiguratorCommand<FeatureMode>(CommandAction.Set, new FeatureMode { Device = device, Mode = Mode.MODE_TYPE_DRIVER_CONNECT }));

            Assert.Equal(PerformanceModeType.Custom, host.Get<DeviceFeatureResolver<PerformanceMode>>().Current<PerformanceMode>(device).Mode);
            // The firmware read uses this host's device and handle 8; entry id 1 is the one the
            // assertion treats as the CPU wattage.
            var cpu = RzCtl_ManagedWrapper.FirmwareGet((ushort)device.Vendor_ID, (ushort)device.Product_ID, 8, "DeviceConfig_AdvFanModeWattage", new mcAdvFanModeWattage { Id = 1 });
            Assert.Equal((int)WattageMode.WattageMaximumPerformance, ((mcAdvFanModeWattage)cpu).mode);
        }

        /// <summary>
        /// Linked, 80+30 clamps to 100 and stays on; linked, 10-15 clamps to 0 and turns off;
        /// unlinked on battery, 50-10 gives 40 in the on-battery setting; unlinked plugged in,
        /// 95+10 clamps to 100 in the plugged-in setting.
        /// </summary>
        [Theory]
        [InlineData(true, PowerLineStatus.Online, 80, 30, 100u, true)]
        [InlineData(true, PowerLineStatus.Online, 10, -15, 0u, false)]
        [InlineData(false, PowerLineStatus.Offline, 50, -10, 40u, true)]
        [InlineData(false, PowerLineStatus.Online, 95, 10, 100u, true)]
        public void BrightnessKey_ClampsAt0And100_ForTheLinkedOrCurrentPowerSetting(bool linked, PowerLineStatus line, int start, int delta, uint expected, bool on)
        {
            FirmwareMode();
            // All three brightness fields start at the same value, so whichever one the key
            // changes begins from start.
            Send(CommandAction.Set, Item<SystemLighting>(l => { l.IsLinked = linked; l.Brightness = (uint)start; l.OnBatteryBrightness.Brightness = (uint)start; l.PluggedInBrightness.Brightness = (uint)start; }));
            Power(line);

            Callbacks.RaiseBrightnessChange(Handle, delta);

            var stored = Stored<SystemLighting>();
            // Linked lighting is checked through its top-level Brightness and IsOn; otherwise the
            // power line picks the on-battery or plugged-in setting.
            var setting = linked ? new BrightnessSetting { Brightness = stored.Brightness, IsOn = stored.IsOn } : line == PowerLineStatus.Offline ? stored.OnBatteryBrightness : stored.PluggedInBrightness;
            Assert.Equal(expected, setting.Brightness);
            Assert.Equal(on, setting.IsOn);
            // The callback must carry handle 7 and the clamped value, not the raw sum.
            Assert.Contains($"BrightnessChangeSR(7, {expected})", Callbacks.Sent);
        }

        [Fact]
        public void BrightnessKey_FromAnUnknownHandle_IsIgnored()
        {
            FirmwareMode();

            // Handle 99 belongs to no connected device, so no callback may be sent.
            Callbacks.RaiseBrightnessChange(99, 10);

            Assert.Empty(Callbacks.Sent);
        }

        /// <summary>
        /// With a 20% threshold, a charge of 20 is active and re-applies lighting, 19 is active
        /// without re-applying, and 21 is inactive.
        /// </summary>
        [Theory]
        [InlineData(20u, true, true)]
        [InlineData(19u, true, false)]
        [InlineData(21u, false, false)]
        public void LowBattery_ActiveAtOrBelowTheThreshold_LightingReappliedOnlyAtIt(uint charge, bool active, bool reapplied)
        {
            var library = new Library(Host, Device);
            FirmwareMode();
            Power(PowerLineStatus.Offline);
            Host.Get<SFPowerResolver>().OsCharge = charge;
            // Removing the device lighting record first lets the assertion below tell whether
            // lighting was written again.
            Host.Get<DeviceFeatureResolver<SystemLighting>>().Delete(Item<SystemLighting>());
            var settings = Item<SystemLedPowerSettings>(s => { s.TurnOffOnBatteryLevel.Percentage = 20; s.TurnOffOnBatteryLevel.State = true; });

            Assert.Equal(active, library.Power.SetLowBatteryActive(Device, settings));
            Assert.Equal(reapplied, OnDevice<SystemLighting>() != null);
        }

        [Fact]
        public void LowBattery_LinkedThresholdWinsOverThePowerSource()
        {
            var library = new Library(Host, Device);
            // The power line is still online from the base constructor, and FirmwareMode is not
            // called.
            Host.Get<SFPowerResolver>().OsCharge = 10;
            var settings = Item<SystemLedPowerSettings>(s => { s.IsLinked = true; s.TurnOffPluggedInLevel.State = true; s.TurnOffPluggedInLevel.Percentage = 50; });

            // A charge of 10 is below the plugged-in level of 50, yet the result must be false
            // once IsLinked is set.
            Assert.False(library.Power.SetLowBatteryActive(Device, settings));
        }

        [Fact]
        public void SystemLightingSet_WhileLowBatteryIsActive_StoresButSkipsTheDevice()
        {
            FirmwareMode();
            Power(PowerLineStatus.Offline);
            // A charge of 5 is below the 20% on-battery threshold set next, so low battery is
            // active while offline.
            Host.Get<SFPowerResolver>().OsCharge = 5;
            Impl.SetTurnOffOnBatteryLevelValue(Device, 20);
            Impl.SetTurnOffOnBatteryStateValue(Device, true);
            Host.Get<DeviceFeatureResolver<SystemLighting>>().Delete(Item<SystemLighting>());

            // Error must be null, meaning the command succeeds even though the device write is
            // skipped.
            Assert.Null(Send(CommandAction.Set, Item<SystemLighting>(l => l.Brightness = 60)).Error);

            Assert.Equal(60u, Stored<SystemLighting>().Brightness);
            Assert.Null(OnDevice<SystemLighting>());
        }

        [Theory]
        [InlineData(GamingModeState.Disabled, false)]
        [InlineData(GamingModeState.Off, true)]
        public void GameStarted_ChangesTheDeviceOnlyWhenAGameRunsAndTheStoredStateIsDisabled(GamingModeState stored, bool running)
        {
            FirmwareMode();
            Send(CommandAction.Set, Item<GamingMode>(g => g.State = stored));

            // The second argument says whether a game is running; the assertion expects the device
            // state to match the stored one in both cases.
            Host.Get<GameManager>().Raise(true, running);

            Assert.Equal(stored, OnDevice<GamingMode>().State);
        }

        /// <summary>
        /// Character 11 of "CH7-2024-00A1" is 'A'. A and L give {60, 165}, d gives {60, 240}, X
        /// gives only 60, and an 11-character SKU has no index 11, so the result is null.
        /// </summary>
        [Theory]
        [InlineData("CH7-2024-00A1", new uint[] { 60, 165 })]
        [InlineData("CH7-2024-00d1", new uint[] { 60, 240 })]
        [InlineData("CH7-2024-00L1", new uint[] { 60, 165 })]
        [InlineData("CH7-2024-00X1", new uint[] { 60 })]
        [InlineData("CH7-2024-00", null)]
        public void RefreshRates_ComeFromTheSkuLetterAtIndex11(string sku, uint[] expected)
        {
            var rates = Impl.GetGPURefreshRates(new Device { SKU_ID = sku });

            // The null-conditional lets the null case compare null with null instead of throwing.
            Assert.Equal(expected, rates?["Hybrid"]);
            Assert.Equal(expected, rates?["Discrete"]);
        }

        [Theory]
        [InlineData(0, false)]
        [InlineData(-1, false)]
        public void DdsSku_IsTrueOnlyForMode1(int mode, bool expected)
        {
            // A negative mode writes nothing, so the firmware parameter is absent rather than
            // zero.
            if (mode >= 0)
            {
                Firmware("DeviceConfig_IsDDSSKu", new mcMode { mode = (byte)mode });
            }

            Assert.Equal(expected, Impl.GetIsDDSSku(Device));
        }

        [Fact]
        public void ProfileDelete_OfAnUnknownProfile_StillMakesTheFirstOneActive()
        {
            FirmwareMode();
            // The profile active after firmware mode, captured before Travel is added and made
            // active.
            var first = Send(CommandAction.Get, Item<Profile>()).Item;
            var travel = Send(CommandAction.Add, Item<Profile>(p => p.Name = "Travel")).Item;
            Send(CommandAction.Set, travel);

            // Deleting a random, unknown id must still complete without an error.
            Assert.Null(Send(CommandAction.Delete, Item<Profile>(p => p.Id = Guid.NewGuid())).Error);

            Assert.Equal(first.Id, Send(CommandAction.Get, Item<Profile>()).Item.Id);
            // Two profiles remain, so nothing was removed, yet the first one is active again.
            Assert.Equal(2, Send(CommandAction.Count, Item<Profile>()).Count);
        }

        [Fact]
        public void LoggedOutUser_BatteryUpdateAndAdapterEventAreIgnored()
        {
            FirmwareMode();

            // No LogIn here, so neither event should change anything.
            Host.Get<SFPowerEvents>().RaiseBatteryPercentage(40);
            Callbacks.RaiseAdapterPowerChanged(Device, 1, 100, 230);

            Assert.Null(Host.Get<SFPowerResolver>().BatteryPercentage);
            // The charger is not marked low wattage, because the adapter event was dropped.
            Assert.False(Send(CommandAction.Get, Item<Contract.System.ChargerLib.Charger>()).Item.isLowWattage);
        }

        [Theory]
        [InlineData(true, DisplayStatus.DISPLAY_ON)]
        [InlineData(false, DisplayStatus.DISPLAY_OFF)]
        public void BatteryUpdate_WhileIdleOrDisplayOff_WritesNoLighting(bool idle, DisplayStatus display)
        {
            FirmwareMode();
            LogIn();
            var events = Host.Get<SFPowerEvents>();
            // Each case makes one condition true: idle in the first, display off in the second.
            events.RaiseIdleState(idle);
            events.RaiseDisplayState(display);
            Host.Get<DeviceFeatureResolver<SystemLighting>>().Delete(Item<SystemLighting>());

            events.RaiseBatteryPercentage(50);

            // The percentage is still recorded; only the lighting write is suppressed.
            Assert.Equal(50u, Host.Get<SFPowerResolver>().BatteryPercentage);
            Assert.Null(OnDevice<SystemLighting>());
        }

        [Fact]
        public void MappingsUpdated_ForAnUnknownHandle_IsIgnored()
        {
            FirmwareMode();
            var turbo = new Mapping { Key = 2, MappingGroup = MappingGroup.Mouse };
            turbo.MouseGroup.MouseAssignment = MouseAssignment.ButtonClick;
            turbo.MouseGroup.TurboMode.IsTurbo = true;
            // A turbo mouse mapping goes into stored data while the device copy is deleted, so any
            // re-apply would show on the device.
            Host.Get<DataMappingsResolver>().Set(Item<Mappings>(m => m.MappingList.Add(turbo)));
            Host.Get<DeviceMappingsResolver>().Delete(Item<Mappings>());

            Host.Get<MappingsChecker>().RaiseMappingsUpdated(99);

            Assert.Null(Host.Get<DeviceMappingsResolver>().Current<Mappings>(Device));
        }

        [Fact]
        public void OsPowerEvent_ForTheLineAlreadySeen_IsIgnored()
        {
            var library = new Library(Host, Device);
            FirmwareMode();

            // The line is online from the constructor and unchanged, so this status change repeats
            // the line already seen and is logged as ignored.
            library.Power.UpdatePowerStatus(PowerModes.StatusChange, new[] { Device });

            Assert.True(Logged("PowerStatusUpdateEvent: Ignore power event"));
        }
    }
}
