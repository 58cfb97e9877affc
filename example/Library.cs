/*
 * Builds the shared feature library's objects for one device from the host container's logger,
 * feature manager, device instance and resolver collections. The objects are built in an order
 * where every feature a constructor takes already exists. After construction it wires the cross
 * references that go through setters, with one Wattage shared by three features. Only then does it
 * call Init with the device on Wattage, Performance, Adapter and FanControl. Program builds one
 * lazily on the first lib command, drops it when a device connects, and reaches its objects by
 * reflection through the read-only properties.
 */
using Common.Configurator;
using Common.DeviceCallbacks;
using Common.Internal;
using Common.MappingsLib;
using Configurator.Charlotte7;
using Configurator.Features;
using Contract.Common;
using Contract.DefaultMappingsLib;
using Contract.DeviceFeatureLib;
using Contract.LedBrightnessLib;
using Contract.LedPowerSettingsLib;
using Contract.System.LightingLib;
using Contract.System.PerformanceModeLib;
using Contract.System.WattageLib;
using SystemFeaturesLib.Callback;
using SystemFeaturesLib.Common;

namespace Example
{
    /// <summary>
    /// The shared feature library's classes for one connected device, built and joined as
    /// Charlotte7FeatureImpl builds them, and the library's classes that Charlotte7 does not
    /// build, with the host's resolvers. The `lib` command calls their public methods.
    /// </summary>
    public sealed class Library
    {
        public Library(Host host, Device device)
        {
            // Each GetAllInstances call passes the whole registered collection for that interface,
            // not one chosen resolver.
            var c = host.Container;
            var instance = host.Get<Charlotte7DeviceInstance>();
            var logger = host.Get<ITextLogger>();
            var features = host.Get<IFeatureManager>();
            // Lighting comes first because LedSettings and Power take it in their constructors.
            Lighting = new SystemLightingFeature(instance, logger, c.GetAllInstances<IDeviceFeatureResolver<SystemLighting>>(), c.GetAllInstances<IDataFeatureResolver<SystemLighting>>(), c.GetAllInstances<ISFPowerResolver>(), c.GetAllInstances<ISFDeviceResolver>());
            Wattage = new WattageFeature(instance, logger, c.GetAllInstances<IDataFeatureResolver<Wattage>>());
            LedSettings = new SystemLedPowerSettingsFeature(instance, logger, c.GetAllInstances<IDataFeatureResolver<SystemLedPowerSettings>>(), Lighting);
            // PowerPerformance and Performance both receive the same IFeatureManager singleton
            // resolved above.
            PowerPerformance = new PowerPerformanceModeFeature(instance, logger, c.GetAllInstances<IDataFeatureResolver<PowerPerformanceMode>>(), host.Get<ISFPowerPerformanceModeResolver>(), features);
            Performance = new PerformanceModeFeature(instance, logger, c.GetAllInstances<IDeviceFeatureResolver<PerformanceMode>>(), c.GetAllInstances<IDataFeatureResolver<PerformanceMode>>(), c.GetAllInstances<ISFPerformanceResolver>(), features);
            // Adapter is built with the HostCallbacks singleton behind ISFAdapterPowerCallback. It
            // is built before Power, which takes it.
            Adapter = new AdapterPowerFeature(logger, host.Get<ISFAdapterPowerCallback>());
            // Power needs Lighting, Performance, LedSettings and Adapter, so it is built after all
            // four. PowerPerformance, which it also uses, is handed over later through a setter.
            Power = new SFPowerFeature(instance, logger, c.GetAllInstances<ISFPowerResolver>(), Lighting, Performance, LedSettings, features, Adapter);
            // FanControl gets the same ISFPerformanceResolver collection as Performance, and
            // Performance itself.
            FanControl = new SFPerformanceFeature(instance, logger, c.GetAllInstances<ISFPerformanceResolver>(), Performance);
            KeyMappings = new MappingsFeature(instance, logger, c.GetAllInstances<IDeviceMappingsResolver>(), c.GetAllInstances<IDataMappingsResolver>(), c.GetAllInstances<IDataFeatureResolver<DefaultMappings>>(), host.Get<IMappingsChecker>(), host.Get<IMappingCallbackManager>());
            Brightness = new LedBrightnessFeature(instance, logger, c.GetAllInstances<IDeviceFeatureResolver<LedBrightness>>(), c.GetAllInstances<IDataFeatureResolver<LedBrightness>>());
            PowerSettings = new LedPowerSettingsFeature(instance, logger, c.GetAllInstances<IDataFeatureResolver<LedPowerSettings>>());
            // Generic and GenericCallbacks are two objects over the same device resolvers,
            // differing only in the callback collection they take; that argument's type picks the
            // constructor overload. Both properties share the type GenericDeviceFeature, so a lib
            // command naming that type may reach either one; naming the property picks one for
            // sure.
            Generic = new GenericDeviceFeature(instance, logger, c.GetAllInstances<IDeviceFeatureResolver<DeviceFeature>>(), c.GetAllInstances<ICallbackResolver<DeviceFeature>>());
            GenericCallbacks = new GenericDeviceFeature(instance, logger, c.GetAllInstances<IDeviceFeatureResolver<DeviceFeature>>(), c.GetAllInstances<IGenericCallbackResolver<DeviceFeature>>());
            // Both validators are created directly, so they are separate objects from the
            // IMappingsValidator singleton in the container.
            Validator = new MappingsValidator();
            SingleObmValidator = new MappingsValidatorSingleOBM();

            // These setters supply the links the constructors do not take. They run before any
            // Init below, so each Init sees its feature fully linked.
            Performance.SetWattageFeature = Wattage;
            PowerPerformance.SetWattageFeature = Wattage;
            Power.SetWattageFeature = Wattage;
            PowerPerformance.SetPerformanceMode = Performance;
            Power.SetPowerPerformance = PowerPerformance;
            PowerPerformance.SetAdapterPowerFeature = Adapter;
            // Only these four are initialised with the device; the other objects are used as
            // constructed.
            Wattage.Init(device);
            Performance.Init(device);
            Adapter.Init(device);
            FanControl.Init(device);
        }

        public SystemLightingFeature Lighting { get; }
        public WattageFeature Wattage { get; }
        public SystemLedPowerSettingsFeature LedSettings { get; }
        public PowerPerformanceModeFeature PowerPerformance { get; }
        public PerformanceModeFeature Performance { get; }
        public AdapterPowerFeature Adapter { get; }
        public SFPowerFeature Power { get; }
        public SFPerformanceFeature FanControl { get; }
        public MappingsFeature KeyMappings { get; }
        public LedBrightnessFeature Brightness { get; }
        public LedPowerSettingsFeature PowerSettings { get; }
        /// <summary>Built with the host's callback resolvers.</summary>
        public GenericDeviceFeature Generic { get; }
        /// <summary>Built with the host's generic callback resolvers.</summary>
        public GenericDeviceFeature GenericCallbacks { get; }
        public MappingsValidator Validator { get; }
        public MappingsValidatorSingleOBM SingleObmValidator { get; }
    }
}
