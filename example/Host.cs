/*
 * Builds one SimpleInjector container that holds the host's services. Each service is a singleton,
 * registered under its own class and under the interfaces or collections given for it. The
 * Charlotte7 package then adds its own registrations, the container is verified, and the
 * Charlotte7 configurator and its feature implementation are resolved. Callers then use Connect to
 * hand a device built from the package's device instance to device detection, and Send to pass UI
 * commands to the configurator. Get reaches any registered service, including the shared host
 * objects that raise events.
 */
using System;
using System.Linq;
using Common.Configurator;
using Common.DeviceCallbacks;
using Common.DeviceDetection;
using Common.GameManager;
using Common.Internal;
using Common.IxtelinCentral.Accounts;
using Common.MappingsLib;
using Common.MappingsValidatorLib;
using Common.ProfileLib;
using Configurator.Charlotte7;
using Configurator.Features;
using Contract.Common;
using Contract.DefaultMappingsLib;
using Contract.DeviceFeatureLib;
using Contract.Feature.Mode;
using Contract.GamingModeLib;
using Contract.LedBrightnessLib;
using Contract.LedPowerSettingsLib;
using Contract.LedPowerStateLib;
using Contract.System.FunctionSwitchLib;
using Contract.System.LightingLib;
using Contract.System.PerformanceModeLib;
using Contract.System.WattageLib;
using Contract.UISettingsLib;
using SimpleInjector;
using SystemFeaturesLib.Callback;
using SystemFeaturesLib.Common;

namespace Example
{
    /// <summary>
    /// The host's part: a container with the host's services (the stand-ins from stubs/), the
    /// project's MappingsValidator as the host's validator, the Charlotte7 package, and device
    /// detection that connects the laptop.
    /// </summary>
    public sealed class Host
    {
        public Host()
        {
            // Every helper below registers into this container. All registration has to finish
            // before the Verify and GetInstance calls at the end, because SimpleInjector locks a
            // container once it starts resolving.
            Container = new Container();
            // Single shares one registration between the class and its interfaces, so resolving
            // ConsoleLogger or ITextLogger yields the same object. Connect relies on this: it
            // fetches HostDeviceDetection by class and reaches the same object that is registered
            // as IDeviceDetection.
            Single<ConsoleLogger>(typeof(ITextLogger));
            Single<ThreadSafeList<ConnectedDevice>>(typeof(IThreadSafeList<ConnectedDevice>));
            Single<HostDeviceDetection>(typeof(IDeviceDetection));
            Single<MemoryStore>();
            // Each Data call appends a stored-settings resolver for one feature type to that
            // type's IDataFeatureResolver collection. GamingMode, SystemLighting, PerformanceMode
            // and LedBrightness also get a device resolver below, so both of their collections are
            // filled.
            Data<DefaultMappings>();
            Data<UISettings>();
            Data<GamingMode>();
            Data<FunctionSwitch>();
            Data<SystemLighting>();
            Data<SystemLedPowerSettings>();
            Data<PowerPerformanceMode>();
            Data<PerformanceMode>();
            Data<Wattage>();
            Data<LedBrightness>();
            Data<LedPowerSettings>();
            // Many appends to collections instead of filling a single service, and it also
            // registers the class itself. Program can therefore fetch SFPowerResolver by class and
            // change the very instance that sits in the ISFPowerResolver collection.
            Many<DataMappingsResolver>(typeof(IDataMappingsResolver));
            Many<DataProfileResolver>(typeof(IDataProfileResolver));
            DeviceWrites<FeatureMode>();
            DeviceWrites<LedPowerState>();
            DeviceWrites<GamingMode>();
            DeviceWrites<SystemLighting>();
            DeviceWrites<PerformanceMode>();
            DeviceWrites<LedBrightness>();
            // One GenericDeviceResolver instance sits in three collections at once: device
            // resolvers, callback resolvers and generic callback resolvers for DeviceFeature.
            Many<GenericDeviceResolver>(typeof(IDeviceFeatureResolver<DeviceFeature>), typeof(ICallbackResolver<DeviceFeature>), typeof(IGenericCallbackResolver<DeviceFeature>));
            Many<DeviceMappingsResolver>(typeof(IDeviceMappingsResolver), typeof(IDeviceMappingsFunctionLock));
            Many<SFPowerResolver>(typeof(ISFPowerResolver));
            Many<SFDeviceResolver>(typeof(ISFDeviceResolver));
            Many<SFPerformanceResolver>(typeof(ISFPerformanceResolver));
            Single<SFPowerPerformanceModeResolver>(typeof(ISFPowerPerformanceModeResolver));
            Single<SFPowerEvents>(typeof(ISFPowerEvents));
            // A single HostCallbacks object backs all four callback interfaces. Program fetches it
            // by class to raise the adapter, fan, display and brightness events on the same object
            // the container hands out for those interfaces.
            Single<HostCallbacks>(typeof(ISFAdapterPowerCallback), typeof(ISFFanForcedAutoCallback), typeof(ISFDisplayChangedCallback), typeof(IBrightnessCallback));
            Single<FeatureManager>(typeof(IFeatureManager));
            Single<Accounts>(typeof(IAccounts));
            Single<GameManager>(typeof(IGameManager));
            Single<MappingsChecker>(typeof(IMappingsChecker));
            Single<MappingCallbackManager>(typeof(IMappingCallbackManager));
            // The validator is registered only under its interface, not also under its own class
            // as the helpers do.
            Container.Register<IMappingsValidator, MappingsValidator>(Lifestyle.Singleton);

            new Charlotte7Package().RegisterServices(Container);
            // Verify builds every registration once and throws if a dependency is missing or
            // lifestyles clash. A gap in the list above therefore fails here in the constructor,
            // not at the first command.
            Container.Verify();

            // Single throws when the BaseConfigurator collection holds no Charlotte7 or more than
            // one.
            Configurator = Container.GetAllInstances<BaseConfigurator>().OfType<Charlotte7>().Single();
            Impl = Container.GetInstance<Charlotte7FeatureImpl>();
        }

        public Container Container { get; }
        public Charlotte7 Configurator { get; }
        public Charlotte7FeatureImpl Impl { get; }
        /// <summary>
        /// Null until Connect runs; Program connects with default values before any command other
        /// than connect.
        /// </summary>
        public Device Device { get; private set; }

        public T Get<T>() where T : class
        {
            return Container.GetInstance<T>();
        }

        /// <summary>Connects the laptop: a device with the vendor and product id of the instance.</summary>
        public Device Connect(long handle = 1, string skuId = "", uint editionId = 0)
        {
            var instance = Get<Charlotte7DeviceInstance>();
            // The device takes its vendor id, product id and name from the package's device
            // instance. The handle, SKU and edition come from the caller, with defaults of 1,
            // empty and 0.
            Device = new Device { Vendor_ID = instance.Vendor_ID, Product_ID = instance.Product_ID, Handle = handle, SKU_ID = skuId, Edition_ID = editionId, Name = instance.Name };
            // Device is stored before detection is told, so anything this call triggers can
            // already read it through the property.
            Get<HostDeviceDetection>().Connect(Device);
            return Device;
        }

        /// <summary>Sends one UI request through the configurator, as the host does.</summary>
        public bool Send<T>(ConfiguratorCommand<T> command)
        {
            // The result only says whether the command ran. Program reads Error, Count and Item
            // from the command object itself afterwards.
            return Configurator.DoCommand(command);
        }

        private void Single<T>(params Type[] services) where T : class
        {
            // One registration object added under several service types makes all of them return
            // the same singleton. Separate CreateRegistration calls would give one instance per
            // call.
            var registration = Lifestyle.Singleton.CreateRegistration<T>(Container);
            Container.AddRegistration(typeof(T), registration);
            foreach (var service in services)
            {
                Container.AddRegistration(service, registration);
            }
        }

        private void Many<T>(params Type[] collections) where T : class
        {
            var registration = Lifestyle.Singleton.CreateRegistration<T>(Container);
            Container.AddRegistration(typeof(T), registration);
            foreach (var collection in collections)
            {
                // Append adds to whatever the collection already holds rather than replacing it,
                // and entries keep their call order.
                Container.Collection.Append(collection, registration);
            }
        }

        private void Data<T>() where T : IFeature
        {
            Many<DataFeatureResolver<T>>(typeof(IDataFeatureResolver<T>));
        }

        private void DeviceWrites<T>() where T : IFeature
        {
            Many<DeviceFeatureResolver<T>>(typeof(IDeviceFeatureResolver<T>));
        }
    }
}
