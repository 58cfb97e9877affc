/*
 * Registers the Charlotte7 device, its feature list, feature implementation and configurator with
 * a SimpleInjector container, all as singletons.
 */
using Common.Configurator;
using Common.DeviceCallbacks;
using Common.Extensions;
using Common.Internal;
using Contract.ChromaSDK;
using Contract.Central;
using Contract.Common;
using Contract.LightingEffects;
using Contract.Macro;
using Contract.System.FunctionSwitchLib;
using Contract.System.ChargerLib;
using Contract.System.PerformanceModeLib;
using SimpleInjector.Advanced;

namespace Configurator.Charlotte7
{
    public class Charlotte7Package : SimpleInjector.Packaging.IPackage
    {
        public void RegisterServices(SimpleInjector.Container container)
        {
            // One registration object is reused for the concrete type and three collections, so
            // every one of these resolves to the same instance; separate registrations would each
            // create their own singleton.
            var conf = SimpleInjector.Lifestyle.Singleton.CreateRegistration<Charlotte7DeviceInstance>(container);
            container.AddRegistration(typeof(Charlotte7DeviceInstance), conf);
            container.AppendToCollection(typeof(IDeviceInstance), conf);
            container.AppendToCollection(typeof(IKeyboardInstance), conf);
            container.AppendToCollection(typeof(ISupportedBasicEffectInstance), conf);

            // Same sharing pattern: the concrete feature list and the IConfiguratorFeatures entry
            // are one object.
            var feat = SimpleInjector.Lifestyle.Singleton.CreateRegistration<Charlotte7FeatureList>(container);
            container.AddRegistration(typeof(Charlotte7FeatureList), feat);
            container.AppendToCollection(typeof(IConfiguratorFeatures), feat);
            container.Register<Charlotte7FeatureImpl>(SimpleInjector.Lifestyle.Singleton);

            // Charlotte7 is reachable only through the BaseConfigurator collection, not by its own
            // type.
            container.AppendToCollection(typeof(BaseConfigurator), SimpleInjector.Lifestyle.Singleton.CreateRegistration<Charlotte7>(container));
        }
    }
}
