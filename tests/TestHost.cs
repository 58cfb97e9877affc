/*
 * Gives each test a new Host with the laptop connected at handle 7 on mains power, because xUnit
 * constructs the class again for every test. Helpers build features bound to that device and send
 * commands through the host. Others read the saved copy from the data resolver or the applied copy
 * from the device resolver. The rest read or write firmware parameters keyed by vendor, product
 * and handle. FirmwareMode seeds the firmware values and default mappings the configurator reads,
 * then switches the device to firmware mode.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Common.Configurator;
using Common.Internal;
using Common.IxtelinCentral.Accounts;
using Configurator.Charlotte7;
using Contract.Common;
using Contract.DefaultMappingsLib;
using Contract.Feature.Mode;
using Contract.MappingsLib;
using Contract.System.PerformanceModeLib;
using Example;
using RzCtlMW;
using SystemFeaturesLib.Callback;
using Xunit;

// The OS power line and the driver's device table are process-wide, as on a real machine.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Charlotte7.Tests
{
    /// <summary>One host with the laptop connected, as the example starts it.</summary>
    public abstract class HostTest
    {
        /// <summary>
        /// The same handle is used to connect the device and is expected back in brightness
        /// callbacks.
        /// </summary>
        protected const long Handle = 7;

        protected HostTest()
        {
            // Reset before the host is built, since an earlier test may have left the shared power
            // line offline.
            SystemInformation.PowerStatus.PowerLineStatus = PowerLineStatus.Online;
            Host = new Host();
            Device = Host.Connect(Handle, "CH7-2024-00C1", 0);
        }

        protected Host Host { get; }
        protected Device Device { get; }
        /// <summary>
        /// Shortcut to the host's feature implementation, which several tests call directly to
        /// bypass the command path.
        /// </summary>
        protected Charlotte7FeatureImpl Impl { get { return Host.Impl; } }

        protected static void Power(PowerLineStatus status)
        {
            SystemInformation.PowerStatus.PowerLineStatus = status;
        }

        protected T Item<T>(Action<T> fill = null) where T : IFeature, new()
        {
            // Device is set before fill runs, so a fill action can still replace it.
            var item = new T { Device = Device };
            fill?.Invoke(item);
            return item;
        }

        protected ConfiguratorCommand<T> Send<T>(CommandAction action, T item, int index = 0)
        {
            // The command is returned so callers can read Error, Item or Count after the host has
            // handled it.
            var command = new ConfiguratorCommand<T>(action, item, index);
            Host.Send(command);
            return command;
        }

        protected T Stored<T>(Action<T> fill = null) where T : IFeature, new()
        {
            var item = Item(fill);
            // Fails the test if nothing is stored; Get fills the item by reference, which is then
            // returned.
            Assert.True(Host.Get<DataFeatureResolver<T>>().Get(ref item), typeof(T).Name + " is not stored");
            return item;
        }

        protected T OnDevice<T>(string what = null) where T : IFeature
        {
            // May return null; several tests assert exactly that to show no device write happened.
            return Host.Get<DeviceFeatureResolver<T>>().Current<T>(Device, what);
        }

        protected void Firmware(string name, object value)
        {
            // Asserts the write so a bad parameter name fails at setup rather than later.
            Assert.True(RzCtl_ManagedWrapper.FirmwareSet((ushort)Device.Vendor_ID, (ushort)Device.Product_ID, (ulong)Device.Handle, name, value));
        }

        protected object Parameter(string name, object request = null)
        {
            // Returns null when the parameter has never been written.
            return RzCtl_ManagedWrapper.FirmwareGet((ushort)Device.Vendor_ID, (ushort)Device.Product_ID, (ulong)Device.Handle, name, request);
        }

        protected int Wattage(int id)
        {
            var value = Parameter("DeviceConfig_AdvFanModeWattage", new mcAdvFanModeWattage { Id = id });
            // -1 stands for "never written", so an explicit zero mode stays distinct.
            return value == null ? -1 : ((mcAdvFanModeWattage)value).mode;
        }

        protected HostCallbacks Callbacks { get { return Host.Get<HostCallbacks>(); } }

        protected void LogIn()
        {
            Host.Get<Accounts>().LogIn("ann");
        }

        /// <summary>What a firmware reports, then firmware mode: the default profile is made and applied.</summary>
        protected void FirmwareMode()
        {
            // Each mode gets three values offset by 100 times its index; Gaming, at index 2, gets
            // {3200, 5200, 1200}.
            var ranges = new[] { PerformanceModeType.Balanced, PerformanceModeType.Ultrabook, PerformanceModeType.Gaming, PerformanceModeType.Productivity, PerformanceModeType.Custom };
            for (uint i = 0; i < ranges.Length; i++)
            {
                Firmware("DeviceConfig_FanSpeedRange_" + ranges[i], new uint[] { 3000 + i * 100, 5000 + i * 100, 1000 + i * 100 });
            }
            Firmware("DeviceConfig_FanMode", new mcMode { mode = 1 });
            Firmware("DeviceConfig_AdapterLevel", new mcAdapterLevel { isLowPower = 0, currentWattage = 230, recommendedWattage = 230 });
            Firmware("DeviceConfig_SupportedFlag", new mcMode { mode = 0 });
            Firmware("DeviceConfig_VGAInformation", new mcMode { mode = 0 });
            // Default mappings must be stored before the mode switch applies the default profile.
            Seed(new Mapping { Key = 1, MappingGroup = MappingGroup.Button });
            Assert.True(Host.Send(new ConfiguratorCommand<FeatureMode>(CommandAction.Set, Item<FeatureMode>(m => m.Mode = Mode.MODE_TYPE_FIRMWARE))));
        }

        protected void Seed(params Mapping[] defaults)
        {
            // Replaces the stored default mapping list with exactly the given mappings.
            var item = Item<DefaultMappings>(d => d.MappingList = defaults.ToList());
            Assert.True(Host.Get<DataFeatureResolver<DefaultMappings>>().Set(item));
        }

        protected bool Logged(string text)
        {
            var logger = Host.Get<ConsoleLogger>();
            // Reads the lines under a lock on the list itself.
            lock (logger.Lines)
            {
                return logger.Lines.Any(l => l.Contains(text));
            }
        }

        /// <summary>Polls for a write that src/ makes on a thread of its own; false after five seconds.</summary>
        protected static bool Eventually(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            // The condition is checked before the clock, so a condition already true returns at
            // once without sleeping.
            while (!condition())
            {
                if (watch.Elapsed > TimeSpan.FromSeconds(5))
                {
                    // Returns without checking the condition one last time.
                    return false;
                }
                Thread.Sleep(10);
            }
            return true;
        }
    }
}
