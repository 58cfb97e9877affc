/*
 * Describes one laptop model to the configurator framework. The device instance supplies fixed
 * identity values, keyboard layouts and basic lighting effect names. The feature list gathers the
 * feature GUIDs this device exposes and pairs them with that instance. The configurator takes all
 * three, gives its own feature list to the base class, links the implementation back to itself,
 * and forwards every command to that implementation.
 */
using System.Collections.Generic;
using Common.Configurator;
using Common.Internal;
using Contract.Common;
using Contract.DefaultMappingsLib;
using Contract.Feature.Mode;
using Contract.System.ChargerLib;
using Contract.System.LightingLib;
using Contract.System.PerformanceModeLib;
using Contract.System.VGALib;
using Contract.System.WattageLib;
using Contract.UISettingsLib;
using Contract.MappingsLib;
using Contract.GamingModeLib;
using Contract.ChromaSDKLib;
using Contract.System.FunctionSwitchLib;
using Contract.LightingEffectsLib;
using Contract.LedPowerStateLib;

namespace Configurator.Charlotte7
{
    public class Charlotte7 : BaseConfigurator
	{
		/// <summary>
		/// The object commands run against; its Configurator property is pointed back at this
		/// instance by the constructor.
		/// </summary>
		private readonly Charlotte7FeatureImpl _implementation;

		public Charlotte7(ITextLogger logger, IThreadSafeList<Common.DeviceDetection.ConnectedDevice> connectedDevices,
				Charlotte7DeviceInstance instance, Charlotte7FeatureList features, Charlotte7FeatureImpl implementation)
			: base(logger, connectedDevices)
		{
			// Copies the device's feature ids into the inherited Features collection.
			Features.AddRange(features);
			DeviceInstance = instance;

			_implementation = implementation;
			// The back-reference is set last, after features and the device instance are in place.
			_implementation.Configurator = this;
		}

		/// <summary>
		/// The command runs only if CanExecute accepts this configurator. Because the
		/// implementation is cast with "as", null is passed if it does not implement
		/// IFeatureResolver&lt;TFeature&gt;. The result is true whenever the command's Error is
		/// null or empty, so a command that CanExecute skipped still returns true unless it set an
		/// Error.
		/// </summary>
		public override bool DoCommand<TFeature, TResult>(IConfiguratorCommand<TFeature, TResult> command)
		{
			if (command.CanExecute(this))
				command.Execute(_implementation as IFeatureResolver<TFeature>);

			return string.IsNullOrEmpty(command.Error);
		}
	} // Charlotte7

	/// <summary>
	/// The list is also its own Features value, so enumerating Features yields the GUIDs in the
	/// order they were added.
	/// </summary>
	public class Charlotte7FeatureList : List<System.Guid>, IConfiguratorFeatures
	{
		public Charlotte7FeatureList(Charlotte7DeviceInstance instance)
		{
			// The first entry is parsed from a literal, unlike the library _id constants used for
			// the rest.
			Add(System.Guid.Parse("95B9B10E-3D4C-4295-BF14-AFE3F8440A80"));

			// Device Mode
			Add(FeatureMode._id);

			Add(UISettings._id);
			Add(DefaultMappings._id);
			Add(LedPowerState._id);
			Add(ChromaSDK._id);
			Add(LightingEffects._id);
			Add(Profile._id);

			Add(GamingMode._id);
			Add(Mappings._id);

			// System
			Add(FunctionSwitch._id);
			Add(SystemLighting._id);

			Add(SystemLedPowerSettings._id);

			Add(PowerPerformanceMode._id);
			Add(Wattage._id);

			Add(VGA._id);
			Add(Charger._id);

			DeviceInstance = instance;
			Features = this;
		}

		public Common.Internal.IDeviceInstance DeviceInstance { get; set; }

		public IEnumerable<System.Guid> Features { get; set; }
	} // Charlotte7FeatureList

	public class Charlotte7DeviceInstance : IDeviceInstance, IKeyboardInstance, ISupportedBasicEffectInstance
	{
		public Charlotte7DeviceInstance()
		{
			// The default layout goes in first, followed by 17 more, for 18 layouts in total.
			Supported_Layouts = new List<uint>();
			Supported_Layouts.Add(Default_Layout);
			Supported_Layouts.Add(Layout.UNITEDKINGDOM);
			Supported_Layouts.Add(Layout.FRENCH);
			Supported_Layouts.Add(Layout.GERMAN);
			Supported_Layouts.Add(Layout.NORDIC);
			Supported_Layouts.Add(Layout.TRADITIONALCHINESE);
			Supported_Layouts.Add(Layout.JAPANESE);
			Supported_Layouts.Add(Layout.RUSSIAN);
			Supported_Layouts.Add(Layout.KOREAN);
			Supported_Layouts.Add(Layout.GREEK);
			Supported_Layouts.Add(Layout.TURKISH);
			Supported_Layouts.Add(Layout.THAILAND);
			Supported_Layouts.Add(Layout.PORTUGUESE_BRAZIL);
			Supported_Layouts.Add(Layout.SPANISH);
			Supported_Layouts.Add(Layout.SWISS);
			Supported_Layouts.Add(Layout.SPANISH_EUROPEAN);
			Supported_Layouts.Add(Layout.ITALIAN);
			Supported_Layouts.Add(Layout.PORTUGUESE_PORTUGAL);

			// Eleven effect names, held as plain strings.
			SupportedBasicEffects = new List<string>() { "static", "breathing", "spectrum", "reactive", "wave", "ripple", "fire", "starlight", "audiometer", "ambient", "colorwheel" };
		}

		/// <summary>
		/// Every identity value is a constant, so all instances report the same values.
		/// </summary>
		public uint Edition_ID { get { return 0; } }

		public uint Product_ID { get { return 0x276; } }

		public string SKU_ID { get { return string.Empty; } }

		public uint Vendor_ID { get { return Constants.RAZER_VID; } }

		public uint Base_Product_ID { get { return 0; } }

		public string Name { get { return "Gaming Laptop"; } }

		public uint Type { get { return 10; } }

		public bool IsWireless { get { return false; } }

		public uint Default_Layout { get { return Layout.ENGLISH; } }

		/// <summary>
		/// The property has only a getter, but callers can still change the list it returns.
		/// </summary>
		public List<uint> Supported_Layouts { get; }

		public List<string> SupportedBasicEffects { get; }
	} // Charlotte7DeviceInstance
}
