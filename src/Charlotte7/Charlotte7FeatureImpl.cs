/*
 * Serves as the configurator for one device family. It answers the data and device requests of
 * many feature types by forwarding each one to its own feature object, and it reacts to system
 * events about games, power, battery, display, brightness, adapter power, accounts and device
 * removal. The constructor picks a profile store by product ID, builds the feature objects,
 * subscribes to the events and then wires several features to one another, so that wattage,
 * performance and adapter power data are shared. Switching to firmware mode initialises the
 * per-device wrappers, creates a profile when none exists and pushes the active profile to the
 * device. Profile add, rename, duplicate and import run on the profile store first and then on the
 * profile-aware features in a fixed order. Several event handlers write state straight into fields
 * of the SF power and adapter power features, and later calls read that state back.
 */
using Common.Configurator;
using Common.DeviceCallbacks;
using Common.DeviceDetection;
using Common.GameManager;
using Common.Host;
using Common.Internal;
using Common.MappingsLib;
using Common.ProfileLib;
using Common.IxtelinCentral.Accounts;
using Configurator.Features;
using Contract.Central;
using Contract.Common;
using Contract.DefaultMappingsLib;
using Contract.DeviceFeatureLib;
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
using Newtonsoft.Json.Linq;
using SimpleInjector;
using SystemFeaturesLib.Callback;
using SystemFeaturesLib.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Configurator.Charlotte7
{
    /// <summary>
    /// For the feature types it does not own, many Add, Delete and Get members return false
    /// outright, so callers see those operations as unsupported. Only the members that forward to a
    /// feature object do real work, and they return false when that feature object is absent.
    /// </summary>
    public class Charlotte7FeatureImpl : IConfiguratorImpl, IFeatureResolver<FeatureMode>, IFeatureResolver<UISettings>, IFeatureResolver<LedPowerState>,
        IFeatureResolver<DefaultMappings>, IProfileResolver, IFeatureResolver<Profile>,
        IFeatureResolver<GamingMode>,
        IFeatureResolver<SystemLedPowerSettings>,
        IFeatureResolver<FunctionSwitch>,
        IFeatureResolver<SystemLighting>,
        IFeatureResolver<PowerPerformanceMode>,
        IFeatureResolver<Wattage>,
        IFeatureResolver<VGA>,
        IFeatureResolver<Charger>,
        ISFBatteryLevelResolver,
        ISFBatteryStateResolver,
        ISFPluggedInBatteryLevelResolver,
        ISFPluggedInBatteryStateResolver,
        ISFLinkStateBatteryLevelResolver,
        ISFLinkStateBatteryStateResolver,
        ISFOnBatteryLedPowerSettingsResolver,
        ISFPluggedInLedPowerSettingsResolver,
        ISFLinkStateLedPowerSettingsResolver,
        ISFPowerPerformanceModeResolver,
        ISFGPUModeResolver,
        ISFDDSSkuResolver,
        IMappingsResolver,
        IFeatureResolver<Mappings>
    {
        /// <summary>
        /// Shared by every handler and feature created here; the constructor hands the same logger
        /// to each feature object.
        /// </summary>
        private readonly ITextLogger _logger;
        /// <summary>
        /// Source of MappingsUpdatedEvent. It is also passed to MappingsFeature, so both observe
        /// the same checker.
        /// </summary>
        private readonly IMappingsChecker _checker;
        /// <summary>
        /// Raises game start and stop events. IsGameRunning is checked again inside each handler
        /// before gaming mode is changed.
        /// </summary>
        private readonly IGameManager _gameManager;
        private readonly FeatureModeFeature _featureModeFeature;
        private readonly UISettingsFeature _uiSettingsFeature;
        private readonly LedPowerStateFeature _ledPowerStateFeature;
        private readonly MappingsFeature _mappingsFeature;
        /// <summary>
        /// Profile store chosen in the constructor: the one whose Id equals the device's
        /// Product_ID, otherwise the one with Id 0. If neither exists it stays null, and every
        /// profile method below then returns false.
        /// </summary>
        private readonly IDataProfileResolver _profileResolver;
        private readonly GamingModeFeature _gamingModeFeature;
        private readonly SystemLedPowerSettingsFeature _systemLedPowerSettingsFeature;
        private readonly FunctionSwitchFeature _functionSwitchFeature;
        private readonly SystemLightingFeature _systemLightingFeature;
        private readonly PowerPerformanceModeFeature _powerPerformanceModeFeature;
        private readonly PerformanceModeFeature _performanceModeFeature;
        private readonly WattageFeature _wattageFeature;
        private readonly VGAFeature _vgaFeature;
        private readonly ChargerFeature _chargerFeature;
        private readonly MappingStateFeature _mappingStateFeature;
        /// <summary>
        /// Central power feature. The display status, idle state, power line status and low-battery
        /// fields on it are written directly by the event handlers in this class.
        /// </summary>
        private readonly SFPowerFeature _sfPowerFeature;
        /// <summary>
        /// Event source for battery percentage, battery level status, idle status and display
        /// state. Two of its handlers return a bool to the raiser.
        /// </summary>
        private readonly ISFPowerEvents _sfPowerEvents;
        private readonly SFPerformanceFeature _sfPerformanceFeature;
        /// <summary>
        /// Holds the cached adapter values (m_isLowWattage, m_currentWattage, m_recommendedWattage)
        /// that the adapter power event fills. _accounts_PostLoadUserSettings reads them back. The
        /// power-performance and charger features are given the same instance.
        /// </summary>
        private readonly AdapterPowerFeature _adapterPowerFeature;
        private readonly Charlotte7GPURefreshRate _gpuRefreshRate;
        private readonly GenericDeviceFeature _genericFeature;
        /// <summary>
        /// Answers HasFeature by device and feature id. It gates the GUID-based low-battery path
        /// and the wattage step of driver-connect mode.
        /// </summary>
        private readonly IFeatureManager _featureManager;
        /// <summary>
        /// Login state source. The battery and adapter power handlers drop their update when
        /// IsLoggedInUser(false) reports false.
        /// </summary>
        private readonly IAccounts _accounts;
        private readonly ISFDisplayChangedCallback _sfDisplayChangedCallback;
        private readonly IBrightnessCallback _brightnessCallback;
        private readonly ISFFanForcedAutoCallback _sfFanForcedAutoCallback;
        private readonly ISFAdapterPowerCallback _sfAdapterPowerCallback;
        /// <summary>
        /// Every event source, deviceManager and accounts are dereferenced immediately for
        /// subscription, so they must be non-null. Resolver collections go straight to the features
        /// that consume them, and device is shared by almost all features.
        /// </summary>
        public Charlotte7FeatureImpl(ITextLogger logger, Charlotte7DeviceInstance device,
            IMappingCallbackManager cbManager, IMappingsChecker checker, IGameManager gameManager,
            IEnumerable<IDataFeatureResolver<DefaultMappings>> defaultMappingsDataResolvers,
            IEnumerable<IDataFeatureResolver<UISettings>> uiSettingsDataResolvers,
            IEnumerable<IDataProfileResolver> profileResolvers,
            IEnumerable<IDataFeatureResolver<GamingMode>> gamingModeDataResolvers,
            IEnumerable<IDataFeatureResolver<FunctionSwitch>> functionSwitchDataResolvers,
            IEnumerable<IDataFeatureResolver<SystemLighting>> systemLightingDataResolvers,
            IEnumerable<IDataFeatureResolver<SystemLedPowerSettings>> systemLedPowerSettingsDataResolver,
            IEnumerable<IDataFeatureResolver<PowerPerformanceMode>> powerPerformanceModeDataResolvers,
            IEnumerable<IDataFeatureResolver<PerformanceMode>> performanceModeDataResolvers,
            IEnumerable<IDataFeatureResolver<Wattage>> wattageDataResolvers,
            IEnumerable<IDataMappingsResolver> mappingDataResolvers,

            IEnumerable<IDeviceFeatureResolver<FeatureMode>> featureModeDeviceResolvers,
            IEnumerable<IDeviceFeatureResolver<LedPowerState>> ledPowerStateDeviceResolvers,
            IEnumerable<IDeviceFeatureResolver<DeviceFeature>> deviceFeatureDeviceResolvers,
            IEnumerable<IDeviceFeatureResolver<GamingMode>> gamingModeDeviceResolvers,
            IEnumerable<IDeviceFeatureResolver<SystemLighting>> systemLightingDeviceResolvers,
            IEnumerable<IDeviceFeatureResolver<PerformanceMode>> performanceModeDeviceResolvers,
            IEnumerable<IDeviceMappingsResolver> mappingDeviceResolvers,
            IEnumerable<IDeviceMappingsFunctionLock> mappingFunctionLockDeviceResolvers,
            IEnumerable<IDataFeatureResolver<SystemLedPowerSettings>> systemLedPowerSettingsDataResolvers,

            IEnumerable<ISFPowerResolver> sfPowerResolvers,
            IEnumerable<ISFDeviceResolver> sfDeviceResolvers,
            IEnumerable<ISFPerformanceResolver> sfPerformanceResolvers,
            ISFPowerPerformanceModeResolver sfPowerPerformanceResolver,
            ISFFanForcedAutoCallback sfFanForcedAutoCallback,
            IDeviceDetection deviceManager,
            ISFPowerEvents sfPowerEvents,
            IFeatureManager featureManager,
            IAccounts accounts,
            ISFDisplayChangedCallback sfDisplayChangedCallback,
            IBrightnessCallback brightnessCallback,
            ISFAdapterPowerCallback sfAdapterPowerCallback)
        {
            _logger = logger;
            _checker = checker;
            _gameManager = gameManager;
            _sfPowerEvents = sfPowerEvents;
            _featureManager = featureManager;
            _accounts = accounts;
            _sfAdapterPowerCallback = sfAdapterPowerCallback;
            _sfDisplayChangedCallback = sfDisplayChangedCallback;
            _brightnessCallback = brightnessCallback;
            _sfFanForcedAutoCallback = sfFanForcedAutoCallback;

            {
                // FirstOrDefault takes the first resolver whose Id equals the device's Product_ID,
                // so if several share an Id the earlier registration wins.
                var profileResolver = profileResolvers.FirstOrDefault(resolver => resolver.Id == device.Product_ID);
                if (profileResolver == null)
                {
                    profileResolver = profileResolvers.FirstOrDefault(resolver => resolver.Id == 0); //this should never be null. there should be a default one somewhere. 
                }
                // If no resolver has Id 0 either, null is stored here, and the profile methods
                // check for that case.
                _profileResolver = profileResolver;
            }
            // Construction order matters: _systemLightingFeature must exist before
            // SystemLedPowerSettingsFeature and SFPowerFeature receive it. Likewise
            // _performanceModeFeature and _adapterPowerFeature must exist before SFPowerFeature
            // and SFPerformanceFeature are built with them.
            _uiSettingsFeature = new UISettingsFeature(device, logger, uiSettingsDataResolvers);
            _systemLightingFeature = new SystemLightingFeature(device, logger, systemLightingDeviceResolvers, systemLightingDataResolvers, sfPowerResolvers, sfDeviceResolvers);
            _wattageFeature = new WattageFeature(device, logger, wattageDataResolvers);
            _systemLedPowerSettingsFeature = new SystemLedPowerSettingsFeature(device, logger, systemLedPowerSettingsDataResolver, _systemLightingFeature);
            _functionSwitchFeature = new FunctionSwitchFeature(device, logger, functionSwitchDataResolvers, mappingFunctionLockDeviceResolvers);
            _powerPerformanceModeFeature = new PowerPerformanceModeFeature(device, logger, powerPerformanceModeDataResolvers,
                sfPowerPerformanceResolver, featureManager);
            _performanceModeFeature = new PerformanceModeFeature(device, logger, performanceModeDeviceResolvers, performanceModeDataResolvers, sfPerformanceResolvers, featureManager);
            _vgaFeature = new VGAFeature(device, logger);
            _chargerFeature = new ChargerFeature(device, logger);
            _mappingStateFeature = new MappingStateFeature(device, logger, mappingDeviceResolvers);
            _featureModeFeature = new FeatureModeFeature(device, logger, featureModeDeviceResolvers);
            _ledPowerStateFeature = new LedPowerStateFeature(device, logger, ledPowerStateDeviceResolvers);
            // The adapter power feature is built from the callback alone, without the device, and
            // Init later binds it per device.
            _adapterPowerFeature = new AdapterPowerFeature(logger, _sfAdapterPowerCallback);
            // SFPowerFeature gets references to lighting, performance mode, LED power settings,
            // the feature manager and adapter power. It therefore has to be built after all of
            // them.
            _sfPowerFeature = new SFPowerFeature(device, logger, sfPowerResolvers, _systemLightingFeature, _performanceModeFeature, _systemLedPowerSettingsFeature, featureManager, _adapterPowerFeature);
            _sfPerformanceFeature = new SFPerformanceFeature(device, logger, sfPerformanceResolvers, _performanceModeFeature);
            _gamingModeFeature = new GamingModeFeature(device, logger, gamingModeDeviceResolvers, gamingModeDataResolvers);
            // MappingsFeature receives the same checker and callback manager this class uses, plus
            // both data and default-mappings resolvers.
            _mappingsFeature = new MappingsFeature(device, logger, mappingDeviceResolvers, mappingDataResolvers, defaultMappingsDataResolvers, checker, cbManager);
            _gpuRefreshRate = new Charlotte7GPURefreshRate(_logger);
            _genericFeature = new GenericDeviceFeature(device, logger, deviceFeatureDeviceResolvers);

            // Register for Events
            _checker.MappingsUpdatedEvent += _checker_MappingsUpdated;
            // Game events are applied to every connected device rather than to the instance
            // product only.
            _gameManager.GameStartedEvent += _gameManager_GameStartedEvent;
            _gameManager.GameStoppedEvent += _gameManager_GameStoppedEvent;
            // Battery percentage, battery level status, idle status and display state all route
            // into _sfPowerFeature.
            _sfPowerEvents.BatteryPercentageUpdateEvent += _sfPowerEvents_BatteryPercentageUpdateEvent;
            _sfPowerEvents.BatteryLevelFeatureStatusEvent += _sfPowerEvents_BatteryLevelFeatureStatusEvent;
            _sfPowerEvents.DeviceIdleStatusUpdateEvent += _sfPowerEvents_DeviceIdleStatusUpdateEvent;
            _sfPowerEvents.OnDisplayStateChangedEvent += _sfPowerEvents_OnDisplayStateChangedEvent;
            // Login completion is handled as a no-op. The post-load handler re-reads adapter power
            // and recomputes the power status.
            accounts.LoginComplete += _accounts_LoginComplete;
            accounts.OnPostLoadUserSettings += _accounts_PostLoadUserSettings;
            _sfDisplayChangedCallback.DisplayChangedEvent += _sfDisplayChangedCallback_DisplayChangedEvent;
            _brightnessCallback.BrightnessChangeEvent += _brightnessCallback_BrightnessChangeEvent;
            _sfFanForcedAutoCallback.FanForcedAutoChangedEvent += _sfFanForcedAutoCallback_FanForcedAutoChangedEvent;
            _sfAdapterPowerCallback.AdapterPowerChangedEvent += _sfAdapterPowerCallback_AdapterPowerChangedEvent;

            // Device removal releases the same six wrappers that InitializeMwWrapper sets up, for
            // the removed device only.
            deviceManager.DeviceRemoved += DeviceManager_DeviceRemoved;

            // Cross-references are assigned only after every feature exists. Setting them earlier
            // would pass the still-null fields.
            _performanceModeFeature.SetWattageFeature = _wattageFeature;
            _powerPerformanceModeFeature.SetWattageFeature = _wattageFeature;
            _sfPowerFeature.SetWattageFeature = _wattageFeature;

            // The chain runs SFPowerFeature → PowerPerformanceModeFeature →
            // PerformanceModeFeature, each holding a reference to the next.
            _powerPerformanceModeFeature.SetPerformanceMode = _performanceModeFeature;
            _sfPowerFeature.SetPowerPerformance = _powerPerformanceModeFeature;

            // For caching adapter power data
            _powerPerformanceModeFeature.SetAdapterPowerFeature = _adapterPowerFeature;
            _chargerFeature.SetAdapterPowerFeature = _adapterPowerFeature;
        }

        /// <summary>
        /// Deinit is called per feature in a fixed order: VGA, charger, wattage, SF performance,
        /// adapter power, performance mode. It receives the removed device from the event args.
        /// </summary>
        private void DeviceManager_DeviceRemoved(DeviceDetection_EventArgs args)
        {
            _logger.Info($"Device is removed: {args.Device}");
            
            _vgaFeature?.Deinit(args.Device);
            _chargerFeature?.Deinit(args.Device);
            _wattageFeature?.Deinit(args.Device);
            _sfPerformanceFeature?.Deinit(args.Device);
            _adapterPowerFeature?.Deinit(args.Device);
            _performanceModeFeature?.Deinit(args.Device);
        }

        /// <summary>
        /// IsGameRunning is re-checked when the event is handled, so a start event only turns
        /// gaming mode on while a game is still running. A null _gameManager yields null, which is
        /// not true, so nothing happens.
        /// </summary>
        private void _gameManager_GameStartedEvent()
        {
            if (_gameManager?.IsGameRunning() == true)
            {
                foreach (var device in Configurator.Devices)
                {
                    _gamingModeFeature.GameStartedStopped(device, true);
                }
            }
        }

        /// <summary>
        /// Stop is applied only when IsGameRunning is false. If another game keeps it true, or
        /// _gameManager is null (null == false is false), gaming mode stays as it is.
        /// </summary>
        private void _gameManager_GameStoppedEvent()
        {
            if (_gameManager?.IsGameRunning() == false)
            {
                foreach (var device in Configurator.Devices)
                {
                    _gamingModeFeature.GameStartedStopped(device, false);
                }
            }
        }

        /// <summary>
        /// Only caches the display state on _sfPowerFeature; nothing is sent to the device here.
        /// </summary>
        private void _sfPowerEvents_OnDisplayStateChangedEvent(DisplayStatus status)
        {
            _sfPowerFeature._displayStatus = status;
        }

        /// <summary>
        /// The update is dropped only when the account reports not logged in. A null _accounts lets
        /// it through, because null == false evaluates to false.
        /// </summary>
        private void _sfPowerEvents_BatteryPercentageUpdateEvent(UInt32 percentage)
        {
            if (_accounts?.IsLoggedInUser(false) == false)
            {
                return;
            }
            _sfPowerFeature.UpdateBatteryPercentage(percentage, Configurator.Devices);
        }

        /// <summary>
        /// The answer to the event source is the SF power feature's verdict over all connected
        /// devices.
        /// </summary>
        private bool _sfPowerEvents_BatteryLevelFeatureStatusEvent()
        {
            return _sfPowerFeature.BatteryLevelFeatureStatus(Configurator.Devices);
        }

        /// <summary>
        /// Stores the idle flag for the SF power feature and always reports success to the raiser.
        /// </summary>
        private bool _sfPowerEvents_DeviceIdleStatusUpdateEvent(bool idleState)
        {
            _sfPowerFeature._isIdleState = idleState;
            return true;
        }

        private void _accounts_LoginComplete(LoginAccountsEventArgs args)
        {
            return;
        }

        /// <summary>
        /// After user settings load, the adapter level is read again and sent to the UI for the
        /// cloud, external and user reasons only, while a matching device is connected. Power
        /// status is then taken from the cached wattage for every reason.
        /// </summary>
        private void _accounts_PostLoadUserSettings(UserSettingsChangedEnum status)
        {
            // device may be null if no connected device matches the instance product ID; the
            // reload branch, the only one that uses it, is then skipped.
            var device = Configurator.Devices.FirstOrDefault(d => d.Product_ID == Configurator.DeviceInstance.Product_ID);
            // Debug trace marking entry into the post-load adapter power check.
            _logger.Debug("_accounts_PostLoadUserSettings: Check recommended adapter power settings and pass to UI.");
            if (device != null && (status == UserSettingsChangedEnum.CloudReload || status == UserSettingsChangedEnum.External ||
                status == UserSettingsChangedEnum.User))
            {
                // Re-reads the adapter level from the device before sending it, so the UI receives
                // the current value rather than the cached one.
                _adapterPowerFeature.GetAdapterPowerLevel(device.Handle);
                _adapterPowerFeature.SendAdapterPowerLevelEvent(device.Handle);
            }
            // Example: a cached m_currentWattage of 0 gives Offline and then ONBATTERY, while 65
            // gives Online and then PLUGGEDIN.
            PowerLineStatus currentPowerStatus = _adapterPowerFeature.m_currentWattage > 0 ? PowerLineStatus.Online : PowerLineStatus.Offline;
            // The line status field is written before SetPowerStatusChanged runs, so it already
            // holds the new value when that call executes.
            _sfPowerFeature._powerLineStatus = currentPowerStatus;
            
            PowerStatusEnum powerStatus = (currentPowerStatus == PowerLineStatus.Online) ?
                PowerStatusEnum.PLUGGEDIN : PowerStatusEnum.ONBATTERY;
            _sfPowerFeature.SetPowerStatusChanged(powerStatus);
        }

        /// <summary>
        /// Must be assigned before any subscribed event fires, because every handler reads Devices
        /// and DeviceInstance from it.
        /// </summary>
        public BaseConfigurator Configurator { get; set; }

        /// <summary>
        /// The display change is passed on for the device that matches the instance product ID,
        /// and skipped when none matches.
        /// </summary>
        private void _sfDisplayChangedCallback_DisplayChangedEvent(UInt32 setting, UInt32 width, UInt32 height)
        {
            var device = Configurator.Devices.FirstOrDefault(d => d.Product_ID == Configurator.DeviceInstance.Product_ID);
            if (device == null)
            {
                return;
            }
            _logger.Debug($"_sfDisplayChangedCallback_DisplayChangedEvent: Passing of the Display Setting to UI.");
            // Setting, width and height are forwarded unchanged together with the matched device's
            // handle.
            _sfDisplayChangedCallback?.DisplayChangedSR(device.Handle, setting, width, height);
        }
        #region Feature Mode

        /// <summary>
        /// FeatureMode is write-only here: Add, Delete and Get report failure, and only Set acts.
        /// </summary>
        public bool Add(ref FeatureMode item)
        {
            return false;
        }

        public bool Delete(FeatureMode item)
        {
            return false;
        }

        public bool Get(ref FeatureMode item)
        {
            return false;
        }

        /// <summary>
        /// Result starts true and only the firmware branch can change it. Driver and driver-connect
        /// failures are only logged, and an unsupported mode logs a warning but still returns true.
        /// </summary>
        public bool Set(FeatureMode item)
        {
            bool result = true;
            switch (item.Mode)
            {
                // Firmware mode, it's default mode in FW
                case Contract.Feature.Mode.Mode.MODE_TYPE_FIRMWARE: // Firmware base controller

                    // This will make sure all Managed Wrapper for all devices init are connected before SetActiveProfileToDevice
                    InitializeMwWrapper(item);

                    // Check Profile Data
                    int profileCount = 0;
                    // If the count cannot be read, for example with no profile store, profile
                    // handling is skipped and the result stays true.
                    if (Count(item.Device, ref profileCount))
                    {
                        // data does not contain any profile, Create Profile with default values
                        // create a new active profile
                        if (profileCount <= 0)
                        {
                            // A negative count also reaches this path, because the test is
                            // profileCount <= 0.
                            Profile newDefaultProfile = new Profile()
                            {
                                Device = item.Device
                            };
                            // Add(ref Profile) writes to the store and every profile feature and
                            // also pushes the new profile to the device. The push below then sends
                            // it a second time.
                            if (Add(ref newDefaultProfile) && newDefaultProfile != null)
                            {
                                _logger.Info("Default profile added");
                                result = true;
                            }
                            else
                            {
                                _logger.Error("Failed to add default profile.");
                                result = false;
                            }
                        }
                        // Reads the fan speed range on every firmware-mode switch, before the
                        // profile push and even when profiles already exist.
                        _sfPerformanceFeature?.GetManualFanSpeedRange(item.Device);     // Get Manual Fan Min, Max Speed.
                        // Overwrites result. Example: a failed default add followed by a
                        // successful push gives true. isNewProfile is true only when the count was
                        // exactly 0; a negative count was added above but passes false.
                        result = SetActiveProfileToDevice(item.Device, profileCount == 0);
                        if (!result)
                        {
                            _logger.Error("Failed active profile to device.");
                            break;
                        }
                    }
                    break;
                // Driver mode, FW devices don't support yet need to enable control for driver mode
                case Contract.Feature.Mode.Mode.MODE_TYPE_DRIVER: // driver controlled

                    // This will make sure all Managed Wrapper for all devices init are connected before SetActiveProfileToDevice
                    InitializeMwWrapper(item);

                    // A missing feature (null) and a false return both count as failure. The
                    // failure is logged and result stays true.
                    if (_featureModeFeature?.Set(item) != true)
                    {
                        _logger.Error($"Failed to set FeatureMode {item} to device");
                        break;
                    }
                    _logger.Debug($"Device pid : {item.Device.Product_ID} now in {(item.Mode == Contract.Feature.Mode.Mode.MODE_TYPE_DRIVER ? "driver" : "firmware")} mode");
                    break;
                // Sets the mode on the device, then switches gaming mode off and resets
                // performance mode. Each failure is logged and later steps still run, except that
                // a failed Custom performance set skips the wattage step.
                case Contract.Feature.Mode.Mode.MODE_TYPE_DRIVER_CONNECT: // driver controlled
                    {

                        if (_featureModeFeature?.Set(item) != true)
                        {
                            _logger.Error($"Failed to set FeatureMode {item} to device");
                        }
                        else
                        {
                            _logger.Debug($"Device pid : {item.Device.Product_ID} now in {(item.Mode == Contract.Feature.Mode.Mode.MODE_TYPE_DRIVER ? "driver" : "firmware")} mode");
                        }

                        // switch back to firmware
                        if (item.Mode.Equals(Contract.Feature.Mode.Mode.MODE_TYPE_DRIVER_CONNECT))
                        {
                            _logger.Info($"Turning off GamingMode for device {item.Device.Product_ID}");
                            // in connect in software mode we need to set firmware mode active
                            // turn off gamingmode
                            GamingMode gamingModeOff = new GamingMode() { Device = item.Device.Clone() };
                            gamingModeOff.State = Contract.GamingModeLib.GamingModeState.Off;
                            if (_gamingModeFeature?.DeviceSetExt(gamingModeOff) != true)
                            {
                                _logger.Error($"Failed to set GamingMode {item} to device");
                            }

                            // set powermode

                            if (0x0081 == item.Device.Edition_ID)
                            {
                                _logger.Info($"Resetting PerformanceMode for device {item.Device.Product_ID} EID {item.Device.Edition_ID} to Custom.");
                                PerformanceMode performanceMode = new PerformanceMode() { Device = item.Device.Clone() };
                                performanceMode.Mode = PerformanceModeType.Custom;
                                // Only an explicit false stops here. A null performance feature
                                // yields null and falls through to the wattage step.
                                if (_performanceModeFeature?.DeviceSetExt(performanceMode) == false)
                                {
                                    _logger.Error($"Failed to set PerformanceMode {item} to device");
                                    break;
                                }

                                // apply management needed, set to maximum performance
                                if (_featureManager.HasFeature(item.Device, Wattage._id))
                                {
                                    Wattage wattageData = new Wattage() { Device = item.Device, CPUWattageMode = WattageMode.WattageMaximumPerformance, GPUWattageMode = WattageMode.WattageBoosted };
                                    if (!_wattageFeature.DeviceSetMw(wattageData))
                                    {
                                        _logger.Error("Failed to set wattage to device.");
                                    }
                                }
                            }
                            else
                            {
                                _logger.Info($"Resetting PerformanceMode for device {item.Device.Product_ID} to Balanced.");
                                PerformanceMode performanceMode = new PerformanceMode() { Device = item.Device.Clone() };
                                performanceMode.Mode = PerformanceModeType.Balanced;
                                // In this branch a failed Balanced set is logged without breaking,
                                // which has the same effect because nothing follows it.
                                if (_performanceModeFeature?.DeviceSetExt(performanceMode) == false)
                                {
                                    _logger.Error($"Failed to set PerformanceMode {item} to device");
                                }
                            }
                        }
                    }
                    break;
                // Mode value 1 is accepted silently: no action, no warning, and result stays true.
                case 1:
                    break;
                default:
                    _logger.Warn($"Mode {item.Mode} unsupported by device.");
                    break;
            }
            return result;
        }


        /// <summary>
        /// Initialises six per-device wrappers in a fixed order. Each failure is logged at info
        /// level and the remaining ones still run, so one missing or failing feature does not block
        /// the others.
        /// </summary>
        private void InitializeMwWrapper(FeatureMode item)
        {
            if (_vgaFeature == null || !_vgaFeature.Init(item.Device))
            {
                _logger.Info($"Failed to set managed wrapper for _vgaFeature: {item.Device}");
            }
            if (_chargerFeature == null || !_chargerFeature.Init(item.Device))
            {
                _logger.Info($"Failed to set managed wrapper for _chargerFeature: {item.Device}");

            }
            if (_wattageFeature == null || !_wattageFeature.Init(item.Device))
            {
                _logger.Info($"Failed to set managed wrapper for _wattageFeature: {item.Device}");
            }
            if (_sfPerformanceFeature == null || !_sfPerformanceFeature.Init(item.Device))
            {
                _logger.Info($"Failed to set managed wrapper for _sfPerformanceFeature: {item.Device}");
            }
            if (_performanceModeFeature == null || !_performanceModeFeature.Init(item.Device))
            {
                _logger.Info($"Failed to set managed wrapper for _performanceModeFeature: {item.Device}");
            }
            if (_adapterPowerFeature == null || !_adapterPowerFeature.Init(item.Device))
            {
                _logger.Info($"Failed to set managed wrapper for _adapterPowerFeature: {item.Device}");
            }
        }
        #endregion

        #region UISettings

        /// <summary>
        /// UISettings supports all four operations. Each forwards to the UI settings feature and
        /// returns false when that feature is absent.
        /// </summary>
        public bool Add(ref UISettings item)
        {
            if (_uiSettingsFeature == null)
                return false;
            return _uiSettingsFeature.Add(ref item);
        }

        public bool Delete(UISettings item)
        {
            if (_uiSettingsFeature == null)
                return false;
            return _uiSettingsFeature.Delete(item);
        }

        public bool Get(ref UISettings item)
        {
            if (_uiSettingsFeature == null)
                return false;
            return _uiSettingsFeature.Get(ref item);
        }

        public bool Set(UISettings item)
        {
            if (_uiSettingsFeature == null)
                return false;
            return _uiSettingsFeature.Set(item);
        }
        #endregion

        #region LedPowerState

        /// <summary>
        /// LedPowerState supports only Set, which goes to the device feature; Add, Delete and Get
        /// report failure.
        /// </summary>
        public bool Add(ref LedPowerState item)
        {
            return false;
        }

        public bool Delete(LedPowerState item)
        {
            return false;
        }

        public bool Get(ref LedPowerState item)
        {
            return false;
        }

        public bool Set(LedPowerState item)
        {
            if (_ledPowerStateFeature == null)
                return false;
            return _ledPowerStateFeature.Set(item);
        }
        #endregion

        #region DefaultMappings
        /// <summary>
        /// DefaultMappings can only be read, and the mappings feature serves it.
        /// </summary>
        public bool Add(ref DefaultMappings item)
        {
            return false;
        }

        public bool Delete(DefaultMappings item)
        {
            return false;
        }

        public bool Get(ref DefaultMappings item)
        {
            if (_mappingsFeature == null)
                return false;
            return _mappingsFeature.Get(ref item);
        }

        public bool Set(DefaultMappings item)
        {
            return false;
        }
        #endregion

        #region Profile

        /// <summary>
        /// Reads the device's active profile from the store, then applies it through gaming mode,
        /// function switch, mappings, system lighting and finally power-performance mode. Feature
        /// failures are only logged; false comes back only when the store is missing or the profile
        /// read fails.
        /// </summary>
        private bool SetActiveProfileToDevice(Device device, bool isNewProfile)
        {
            if (_profileResolver == null)
            {
                _logger.Error($"_profileResolver is null");
                return false;
            }

            // get current profile
            Profile currentProfile = new Profile();
            currentProfile.Device = device;
            // Get fills currentProfile in place through ref. The null check covers a store that
            // replaces it with null.
            if (!Get(ref currentProfile) || currentProfile == null)
            {
                _logger.Error("Data - Failed to get active profile.");
                return false;
            }

            bool anyFailed = false;
            if (_gamingModeFeature?.ProfileToDevice(device, currentProfile) != true)
            {
                anyFailed = true;
            }
            if (_functionSwitchFeature?.ProfileToDevice(device, currentProfile) != true)
            {
                anyFailed = true;
            }
            if (_mappingsFeature?.ProfileToDevice(device, currentProfile) != true)
            {
                anyFailed = true;
            }

            // get default settings for each and pass to ProfileToDevice.
            SystemLedPowerSettings systemLedPowerSettingsData = new SystemLedPowerSettings
            {
                Device = device
            };
            // A failed read is logged, and lighting still receives the settings object, holding
            // whatever the read left in it.
            if (!_systemLedPowerSettingsFeature.Get(ref systemLedPowerSettingsData))
            {
                _logger.Error("_systemLedPowerSettingsFeature Get failed {0}", device.Name);
            }
            // Lighting returns its success flag together with a power status. That status (Item2)
            // is the input to ProcessPerformanceMode, so lighting has to run first.
            Tuple<bool, PowerStatusEnum> statusOut = _systemLightingFeature?.ProfileToDeviceSysLight(device, currentProfile, systemLedPowerSettingsData);
            if (!statusOut.Item1)
            {
                anyFailed = true;
            }

            // Runs last with the caller's isNewProfile: true from Add and from a firmware switch
            // with zero profiles, false from Set and Delete.
            _powerPerformanceModeFeature.ProcessPerformanceMode(device, isNewProfile, currentProfile, statusOut.Item2);

            if (anyFailed)
            {
                _logger.Error("Failed to set active profile to device for one or more features.");
            }

            return true;
        }

        /// <summary>
        /// Pure forwards to the profile store, returning false when no store was found in the
        /// constructor.
        /// </summary>
        public bool Count(Device device, ref int item)
        {
            if (_profileResolver == null)
                return false;
            return _profileResolver.Count(device, ref item);
        }

        public bool GetAt(int index, ref Profile item)
        {
            if (_profileResolver == null)
                return false;
            return _profileResolver.GetAt(index, ref item);
        }

        /// <summary>
        /// Features are renamed before the store. A feature failure is logged, but only the store
        /// rename decides the result.
        /// </summary>
        public bool Rename(Profile item)
        {
            if (item != null && _profileResolver != null)
            {
                bool anyFeatureFailed = false;

                if (_gamingModeFeature?.ProfileRename(item) != true)
                {
                    anyFeatureFailed = true;
                }
                if (_mappingsFeature?.ProfileRename(item) != true)
                {
                    anyFeatureFailed = true;
                }
                if (_functionSwitchFeature?.ProfileRename(item) != true)
                {
                    anyFeatureFailed = true;
                }
                if (_systemLightingFeature?.ProfileRename(item) != true)
                {
                    anyFeatureFailed = true;
                }
                if (_powerPerformanceModeFeature?.ProfileRename(item) != true)
                {
                    anyFeatureFailed = true;
                }
                if (_systemLedPowerSettingsFeature?.ProfileRename(item) != true)
                {
                    anyFeatureFailed = true;
                }
                if (_wattageFeature?.ProfileRename(item) != true)
                {
                    anyFeatureFailed = true;
                }
                if (anyFeatureFailed)
                {
                    _logger.Error($"Failed to rename profile for one or more features: {item}");
                }

                if (!_profileResolver.Rename(item))
                {
                    _logger.Error($"Failed to rename using _profileResolver: {item}");
                    return false;
                }
                return true;
            }
            _logger.Error("data _profileResolver is null");
            return false;
        }

        /// <summary>
        /// The store add must succeed first. Because item is passed by ref, each feature then sees
        /// whatever the store wrote into it. Features run in order: gaming, mappings, function
        /// switch, lighting, LED power, power-performance, wattage.
        /// </summary>
        private bool Add(ref Profile item, bool bSendToDevice)
        {
            if (_profileResolver != null)
            {
                if (_profileResolver.Add(ref item))
                {
                    bool anyFeatureFailed = false;

                    if (_gamingModeFeature?.ProfileAdd(ref item) != true)
                    {
                        anyFeatureFailed = true;
                    }
                    if (_mappingsFeature?.ProfileAdd(ref item) != true)
                    {
                        anyFeatureFailed = true;
                    }
                    if (_functionSwitchFeature?.ProfileAdd(ref item) != true)
                    {
                        anyFeatureFailed = true;
                    }
                    if (_systemLightingFeature?.ProfileAdd(ref item) != true)
                    {
                        anyFeatureFailed = true;
                    }
                    if (_systemLedPowerSettingsFeature?.ProfileAdd(ref item) != true)
                    {
                        anyFeatureFailed = true;
                    }
                    if (_powerPerformanceModeFeature?.ProfileAdd(ref item) != true)
                    {
                        anyFeatureFailed = true;
                    }
                    if (_wattageFeature?.ProfileAdd(ref item) != true)
                    {
                        anyFeatureFailed = true;
                    }
                    if (anyFeatureFailed)
                    {
                        _logger.Error("Failed to add profile for 1 or more features");
                    }

                    // With bSendToDevice set, the new profile is pushed with isNewProfile true. A
                    // failed push turns the whole add into false even though the store and the
                    // features already hold it.
                    if (bSendToDevice && !SetActiveProfileToDevice(item.Device, true))
                    {
                        _logger.Error("SetActiveProfileToDevice failed");
                        return false;
                    }
                    return true;
                }
            }
            else
            {
                _logger.Error($"_profileResolver is null");
            }
            return false;
        }

        /// <summary>
        /// The public Add always sends the new profile to the device.
        /// </summary>
        public bool Add(ref Profile item)
        {
            return (Add(ref item, true));
        }

        /// <summary>
        /// After deletion, the profile at index 0 is treated as the default. It is made active in
        /// the store and pushed with isNewProfile false. A failed store delete is logged but does
        /// not stop the switch to index 0.
        /// </summary>
        public bool Delete(Profile item)
        {
            if (_profileResolver != null)
            {
                if (!_profileResolver.Delete(item))
                {
                    _logger.Error($"Failed to delete using data _profileResolver: {item}");
                }

                // get default profile and set it to device
                Profile defaultProfile = new Profile();
                defaultProfile.Device = item.Device;

                // this should be default profile.
                if (GetAt(0, ref defaultProfile) && defaultProfile != null)
                {
                    if (!_profileResolver.Set(defaultProfile))
                    {
                        _logger.Error($"Failed to set using data _profileResolver: {defaultProfile}");
                        return false;
                    }
                    return SetActiveProfileToDevice(defaultProfile.Device, false);
                }
            }
            _logger.Error($"data _profileResolver is null");
            return false;
        }

        public bool Get(ref Profile item)
        {
            if (_profileResolver == null)
                return false;
            return _profileResolver.Get(ref item);
        }

        /// <summary>
        /// Selecting a profile: the store Set runs first, then the push. A store failure returns
        /// false before anything reaches the device.
        /// </summary>
        public bool Set(Profile item)
        {
            if (_profileResolver != null)
            {
                if (!_profileResolver.Set(item))
                {
                    _logger.Error($"Failed to set using data _profileResolver: {item}");
                    return false;
                }
                return SetActiveProfileToDevice(item.Device, false);
            }
            _logger.Error($"_profileResolver is null");
            return false;
        }

        public bool Duplicate(ref Profile item)
        {
            if (_profileResolver != null)
            {
                // old keeps the original reference before the store's Duplicate can repoint item
                // through ref. Each feature therefore receives both the source and the copy.
                Profile old = item;
                if (_profileResolver.Duplicate(ref item))
                {
                    bool anyFeatureFailed = false;

                    if (_gamingModeFeature?.ProfileDuplicate(old, ref item) != true)
                    {
                        anyFeatureFailed = true;
                    }
                    if (_mappingsFeature?.ProfileDuplicate(old, ref item) != true)
                    {
                        anyFeatureFailed = true;
                    }
                    if (_functionSwitchFeature?.ProfileDuplicate(old, ref item) != true)
                    {
                        anyFeatureFailed = true;
                    }
                    if (_systemLightingFeature?.ProfileDuplicate(old, ref item) != true)
                    {
                        anyFeatureFailed = true;
                    }
                    if (_systemLedPowerSettingsFeature?.ProfileDuplicate(old, ref item) != true)
                    {
                        anyFeatureFailed = true;
                    }
                    if (_powerPerformanceModeFeature?.ProfileDuplicate(old, ref item) != true)
                    {
                        anyFeatureFailed = true;
                    }
                    if (_wattageFeature?.ProfileDuplicate(old, ref item) != true)
                    {
                        anyFeatureFailed = true;
                    }
                    if (anyFeatureFailed)
                    {
                        _logger.Error("Profile duplicate failed for one or more features.");
                    }
                    // The duplicate is stored but not pushed to the device; feature failures are
                    // only logged.
                    return true;
                }
                _logger.Error($"Profile duplicate failed.");
            }
            _logger.Error("data _profileResolver is null");
            return false;
        }

        public bool Import(ref Profile item)
        {
            if (_profileResolver != null)
            {
                // The import is stored in the store and every profile feature but not applied to
                // the device. The result is true once the store import succeeds.
                if (_profileResolver.Import(ref item))
                {
                    bool anyFeatureFailed = false;

                    if (_gamingModeFeature?.ProfileImport(ref item) != true)
                    {
                        anyFeatureFailed = true;
                    }
                    if (_mappingsFeature?.ProfileImport(ref item) != true)
                    {
                        anyFeatureFailed = true;
                    }
                    if (_functionSwitchFeature?.ProfileImport(ref item) != true)
                    {
                        anyFeatureFailed = true;
                    }
                    if (_systemLightingFeature?.ProfileImport(ref item) != true)
                    {
                        anyFeatureFailed = true;
                    }
                    if (_systemLedPowerSettingsFeature?.ProfileImport(ref item) != true)
                    {
                        anyFeatureFailed = true;
                    }
                    if (_powerPerformanceModeFeature?.ProfileImport(ref item) != true)
                    {
                        anyFeatureFailed = true;
                    }
                    if (_wattageFeature?.ProfileImport(ref item) != true)
                    {
                        anyFeatureFailed = true;
                    }
                    if (anyFeatureFailed)
                    {
                        _logger.Error("Profile import failed for one or more features.");
                    }
                    return true;
                }
            }
            _logger.Error($"data _profileResolver is null");
            return false;
        }
        #endregion

        #region GamingMode
        /// <summary>
        /// GamingMode supports Get and Set through the gaming mode feature; Add and Delete report
        /// failure.
        /// </summary>
        public bool Add(ref GamingMode item)
        {
            return false;
        }

        public bool Delete(GamingMode item)
        {
            return false;
        }

        public bool Get(ref GamingMode item)
        {
            if (_gamingModeFeature == null)
                return false;
            return _gamingModeFeature.Get(ref item);
        }

        public bool Set(GamingMode item)
        {
            if (_gamingModeFeature == null)
                return false;
            return _gamingModeFeature.Set(item);
        }

        /// <summary>
        /// A non-zero handle must match a connected device, or the event is dropped; handle 0 skips
        /// that check. Either way, lighting receives the instance-product device, while the
        /// original handle and delta pass through unchanged.
        /// </summary>
        private void _brightnessCallback_BrightnessChangeEvent(Int64 handle, int delta)
        {
            Device device = null;
            if (handle != 0)
            {
                device = Configurator.Devices.FirstOrDefault(d => d.Handle == handle);
                if (device == null)
                {
                    return;
                }
            }

            device = Configurator.Devices.FirstOrDefault(d => d.Product_ID == Configurator.DeviceInstance.Product_ID);
            if (device == null)
            {
                _logger.Error($"_brightnessCallback_BrightnessChangeEvent: Can't find device");
                return;
            }
            _systemLightingFeature.BrightnessChangeEvent(handle, delta, device, _brightnessCallback);
        }
        #endregion

        #region Mappings
        /// <summary>
        /// Mappings supports Get and Set through the mappings feature; Add and Delete report
        /// failure.
        /// </summary>
        public bool Add(ref Mappings item)
        {
            return false;
        }

        public bool Delete(Mappings item)
        {
            return false;
        }

        public bool Get(ref Mappings item)
        {
            if (_mappingsFeature == null)
                return false;
            return _mappingsFeature.Get(ref item);
        }

        public bool Set(Mappings item)
        {
            if (_mappingsFeature == null)
                return false;
            return _mappingsFeature.Set(item);
        }


        /// <summary>
        /// Mapping state has only a setter here, served by the mapping state feature.
        /// </summary>
        public bool Set(MappingState item)
        {
            if (_mappingStateFeature == null)
                return false;
            return _mappingStateFeature.Set(item);
        }

        /// <summary>
        /// A non-zero handle must belong to a connected device, otherwise the event is ignored. The
        /// mappings of the instance-product device are then refreshed.
        /// </summary>
        private void _checker_MappingsUpdated(Int64 handle)
        {
            Device device = null;
            if (handle != 0)
            {
                device = Configurator.Devices.FirstOrDefault(d => d.Handle == handle);
                if (device == null)
                {
                    return;
                }
            }

            device = Configurator.Devices.FirstOrDefault(d => d.Product_ID == Configurator.DeviceInstance.Product_ID);
            if (device == null || _mappingsFeature == null)
            {
                return;
            }

            // A fresh Mappings object is filled by MappingsUpdated through ref. Nothing here reads
            // it afterwards.
            Mappings mappings = new Mappings();
            _mappingsFeature?.MappingsUpdated(device, ref mappings);
        }
        #endregion

        #region SystemLedPowerSettings
        /// <summary>
        /// LED power settings support Get and Set only.
        /// </summary>
        public bool Add(ref SystemLedPowerSettings item)
        {
            return false;
        }

        public bool Delete(SystemLedPowerSettings item)
        {
            return false;
        }

        public bool Get(ref SystemLedPowerSettings item)
        {
            if (_systemLedPowerSettingsFeature == null)
                return false;
            return _systemLedPowerSettingsFeature.Get(ref item);
        }

        public bool Set(SystemLedPowerSettings item)
        {
            if (_systemLedPowerSettingsFeature == null)
                return false;
            return _systemLedPowerSettingsFeature.Set(item);
        }
        #endregion

        #region FunctionSwitch
        /// <summary>
        /// FunctionSwitch supports all four operations through its feature; only Set adds extra
        /// work.
        /// </summary>
        public bool Add(ref FunctionSwitch item)
        {
            if (_functionSwitchFeature == null)
                return false;
            return _functionSwitchFeature.Add(ref item);
        }

        public bool Delete(FunctionSwitch item)
        {
            if (_functionSwitchFeature == null)
                return false;
            return _functionSwitchFeature.Delete(item);
        }

        public bool Get(ref FunctionSwitch item)
        {
            if (_functionSwitchFeature == null)
                return false;
            return _functionSwitchFeature.Get(ref item);
        }

        /// <summary>
        /// After the switch is set, the current mappings are read and set again. Result is the AND
        /// of both writes. Example: switch true and mappings set false give false; if the mappings
        /// cannot be read, the switch result stands alone.
        /// </summary>
        public bool Set(FunctionSwitch item)
        {
            bool result = _functionSwitchFeature != null ? _functionSwitchFeature.Set(item) : false;

            Mappings mappings = new Mappings() { Device = item.Device };
            bool mappingsRead = _mappingsFeature != null ? _mappingsFeature.Get(ref mappings) : false;
            if (mappingsRead)
            {
                result &= _mappingsFeature.Set(mappings);
            }
            return result;
        }
        #endregion

        #region SystemLighting
        public bool Add(ref SystemLighting item)
        {
            return false;
        }

        public bool Delete(SystemLighting item)
        {
            return false;
        }

        public bool Get(ref SystemLighting item)
        {
            if (_systemLightingFeature == null)
                return false;
            return _systemLightingFeature.Get(ref item);
        }

        /// <summary>
        /// For each connected device that has the GUID feature and whose LED power settings can be
        /// read, low-battery lighting is evaluated. result ends as the value for the last such
        /// device.
        /// </summary>
        public bool Set(SystemLighting item)
        {
            bool result = false;

            foreach (Device device in Configurator.Devices)
            {
                if (_featureManager.HasFeature(device, Guid.Parse("95B9B10E-3D4C-4295-BF14-AFE3F8440A80")))
                {
                    if (_systemLedPowerSettingsFeature != null)
                    {
                        SystemLedPowerSettings systemLedPowerSettingsData = new SystemLedPowerSettings
                        {
                            Device = device
                        };
                        if (_systemLedPowerSettingsFeature.Get(ref systemLedPowerSettingsData))
                        {
                            result = SetLowBatteryActive(device, systemLedPowerSettingsData);
                        }
                    }
                    else
                    {
                        // A missing settings feature aborts before any lighting write, including
                        // the data store write below.
                        _logger.Error("_systemLedPowerSettingsFeature is null");
                        return false;
                    }
                }
            }

            // When low-battery lighting is active (result true), the new lighting is kept off the
            // device. With two qualifying devices, where the first gives true and the second
            // false, the lighting is still sent.
            if (!result && _systemLightingFeature != null)
            {
                _systemLightingFeature.DeviceSetExt(item);
            }

            if (_systemLightingFeature == null)
                return false;
            // The data store is updated whenever the lighting feature exists, whether or not the
            // device write ran.
            return _systemLightingFeature.DataSetExt(item);
        }
        #endregion

        #region SystemLedPowerSettings
        /// <summary>
        /// The three level setters and the three state setters differ only in the mode they pass:
        /// OnBattery, PluggedIn or Linked.
        /// </summary>
        public bool SetTurnOffOnBatteryLevelValue(Device device, UInt32 level)
        {
            if (_systemLedPowerSettingsFeature == null)
                return false;
            return _systemLedPowerSettingsFeature.SetTurnOffOnBatteryLevelValue(device, level, SystemLedPowerSettingsModeEnum.OnBattery);
        }

        public bool SetTurnOffPluggedInBatteryLevelValue(Device device, UInt32 level)
        {
            if (_systemLedPowerSettingsFeature == null)
                return false;
            return _systemLedPowerSettingsFeature.SetTurnOffOnBatteryLevelValue(device, level, SystemLedPowerSettingsModeEnum.PluggedIn);
        }

        public bool SetTurnOffLinkStateBatteryLevelValue(Device device, UInt32 level)
        {
            if (_systemLedPowerSettingsFeature == null)
                return false;
            return _systemLedPowerSettingsFeature.SetTurnOffOnBatteryLevelValue(device, level, SystemLedPowerSettingsModeEnum.Linked);
        }

        public bool SetTurnOffOnBatteryStateValue(Device device, bool state)
        {
            if (_systemLedPowerSettingsFeature == null)
                return false;
            return _systemLedPowerSettingsFeature.SetTurnOffOnBatteryStateValue(device, state, SystemLedPowerSettingsModeEnum.OnBattery);
        }

        public bool SetTurnOffPluggedInBatteryStateValue(Device device, bool state)
        {
            if (_systemLedPowerSettingsFeature == null)
                return false;
            return _systemLedPowerSettingsFeature.SetTurnOffOnBatteryStateValue(device, state, SystemLedPowerSettingsModeEnum.PluggedIn);
        }

        public bool SetTurnOffLinkStateBatteryStateValue(Device device, bool state)
        {
            if (_systemLedPowerSettingsFeature == null)
                return false;
            return _systemLedPowerSettingsFeature.SetTurnOffOnBatteryStateValue(device, state, SystemLedPowerSettingsModeEnum.Linked);
        }

        /// <summary>
        /// Each per-power-state LED settings object is forwarded to the matching setter by type.
        /// </summary>
        public bool SetPluggedInLedPowerSettings(Device device, PluggedInLedPowerSettings item)
        {
            if (_systemLedPowerSettingsFeature == null)
                return false;
            return _systemLedPowerSettingsFeature.SetPluggedInLedPowerSettings(device, item);
        }

        public bool SetOnBatteryLedPowerSettings(Device device, OnBatteryLedPowerSettings item)
        {
            if (_systemLedPowerSettingsFeature == null)
                return false;
            return _systemLedPowerSettingsFeature.SetOnBatteryLedPowerSettings(device, item);
        }

        public bool SetLinkStateLedPowerSettings(Device device, LinkStateLedPowerSettings item)
        {
            if (_systemLedPowerSettingsFeature == null)
                return false;
            return _systemLedPowerSettingsFeature.SetLinkStateLedPowerSettings(device, item);
        }
        #endregion

        #region PowerPerformanceMode
        /// <summary>
        /// PowerPerformanceMode supports Get and Set; Add and Delete report failure.
        /// </summary>
        public bool Add(ref PowerPerformanceMode item)
        {
            return false;
        }

        public bool Delete(PowerPerformanceMode item)
        {
            return false;
        }

        public bool Get(ref PowerPerformanceMode item)
        {
            if (_powerPerformanceModeFeature == null)
                return false;
            return _powerPerformanceModeFeature.Get(ref item);
        }

        public bool Set(PowerPerformanceMode item)
        {
            _logger.Info($"PowerPerformanceMode SET called with data: {item.ToString()}");
            // Hands the mode and the full list of connected devices to the feature.
            return _powerPerformanceModeFeature.SetWithDevices(item, Configurator.Devices);
        }
        #endregion

        /// <summary>
        /// Fan forced-auto changes are handled as a no-op.
        /// </summary>
        private void _sfFanForcedAutoCallback_FanForcedAutoChangedEvent(Contract.Common.Device device, bool isForce)
        {
            return;
        }

        /// <summary>
        /// The low-battery flag is cleared before the login check, so it resets even when a
        /// logged-out user causes the rest to be skipped.
        /// </summary>
        private void _sfAdapterPowerCallback_AdapterPowerChangedEvent(Contract.Common.Device device, Int32 isLowPower, UInt32 currentWattage, UInt32 recommendedWattage)
        {
            // Reset LB mode
            _sfPowerFeature._isLowBatteryActive = false;
            if (_accounts?.IsLoggedInUser(false) == false)
            {
                return;
            }
            // Cached for _accounts_PostLoadUserSettings, which derives the power status from
            // m_currentWattage later.
            _adapterPowerFeature.m_isLowWattage = isLowPower;
            _adapterPowerFeature.m_currentWattage = currentWattage;
            _adapterPowerFeature.m_recommendedWattage = recommendedWattage;

            // Example: currentWattage 0 gives Offline and any positive value gives Online; the
            // status is passed along with all connected devices.
            PowerLineStatus status = currentWattage > 0 ? PowerLineStatus.Online : PowerLineStatus.Offline;
            _sfPowerFeature.UpdatePowerStatusFromFW(Configurator.Devices, status);
        }

        #region Wattage
        /// <summary>
        /// Wattage supports Get and Set through the wattage feature; Add and Delete report failure.
        /// </summary>
        public bool Add(ref Wattage item)
        {
            return false;
        }

        public bool Delete(Wattage item)
        {
            return false;
        }

        public bool Get(ref Wattage item)
        {
            if (_wattageFeature == null)
                return false;
            return _wattageFeature.Get(ref item);
        }

        public bool Set(Wattage item)
        {
            if (_wattageFeature == null)
                return false;
            return _wattageFeature.Set(item);
        }
        #endregion

        #region VGA
        /// <summary>
        /// VGA supports Get and Set; the wrapper behind it is initialised per device by
        /// InitializeMwWrapper.
        /// </summary>
        public bool Add(ref VGA item)
        {
            return false;
        }

        public bool Delete(VGA item)
        {
            return false;
        }

        public bool Get(ref VGA item)
        {
            if (_vgaFeature == null)
                return false;
            return _vgaFeature.Get(ref item);
        }

        public bool Set(VGA item)
        {
            if (_vgaFeature == null)
                return false;
            return _vgaFeature.Set(item);
        }
        #endregion       

        /// <summary>
        /// Returns whether the SF power feature put low-battery lighting into effect.
        /// SystemLighting Set uses this to decide whether to skip the device write.
        /// </summary>
        private bool SetLowBatteryActive(Device device, SystemLedPowerSettings item)
        {
            return _sfPowerFeature.SetLowBatteryActive(device, item);
        }

        #region PerformanceMode
        /// <summary>
        /// Performance mode is set per power state through the power-performance feature, and
        /// returns false when that feature is absent.
        /// </summary>
        public bool SetOnBatteryPerformanceMode(Device device, PerformanceMode item)
        {
            if (_powerPerformanceModeFeature == null)
                return false;
            return _powerPerformanceModeFeature.SetOnBatteryPerformanceMode(device, item);
        }

        public bool SetPluggedInPerformanceMode(Device device, PerformanceMode item)
        {
            if (_powerPerformanceModeFeature == null)
                return false;
            return _powerPerformanceModeFeature.SetPluggedInPerformanceMode(device, item);
        }
        #endregion

        #region GPUModeFeature
        /// <summary>
        /// Returns null when no refresh-rate helper exists. Otherwise returns the helper's map from
        /// string keys to lists of refresh rates.
        /// </summary>
        public Dictionary<string, List<uint>> GetGPURefreshRates(Device device)
        {
            if (_gpuRefreshRate == null)
                return null;
            return _gpuRefreshRate.GetGPURefreshRates(device);
        }
        #endregion

        #region IsDDSSkuFeature
        /// <summary>
        /// Queries through the generic feature with a custom-JSON request that names the parameter.
        /// The reply replaces DataAsString, and its "mode" field decides: "1" gives true, any other
        /// non-empty value false, and an empty value logs an error and returns false.
        /// </summary>
        public bool GetIsDDSSku(Device device)
        {
            _logger.Error($"Inside GetIsDDSSku.............");
            if (_genericFeature == null)
            {
                _logger.Error($"_genericFeature is null.");
                return false;
            }
            
            DeviceFeature df = new DeviceFeature();
            df.Device = device;
            df.ParamName = "GenericParam";
            df.ParamType = ParamType.ParamCustomJSON;
            
            JObject jobjData = new JObject
            {
                ["Param"] = "DeviceConfig_IsDDSSKu"
            };

            df.DataAsString = jobjData.ToString();

            // Get sends the request in df and overwrites df.DataAsString with the device's JSON
            // reply.
            if (_genericFeature.Get(ref df))
            {
                JObject jobjRes = JObject.Parse(df.DataAsString);
                if (jobjRes != null && jobjRes["mode"].ToString() != "")
                {
                    if (jobjRes["mode"].ToString() == "1")
                    {
                        return true;
                    }

                    return false;

                }
                else
                {
                    _logger.Error("Error in Get DeviceConfig_IsDDSSKu for device: {0}", device);
                }
            }
            else
            {
                _logger.Error("Error in GenericFeature for device: {0}", device);
            }

            return false;
        }
        #endregion

        #region Charger
        /// <summary>
        /// Charger supports Get and Set; its wrapper is initialised per device by
        /// InitializeMwWrapper and also uses the shared adapter power feature.
        /// </summary>
        public bool Add(ref Charger item)
        {
            return false;
        }

        public bool Delete(Charger item)
        {
            return false;
        }

        public bool Get(ref Charger item)
        {
            if (_chargerFeature == null)
                return false;
            return _chargerFeature.Get(ref item);
        }

        public bool Set(Charger item)
        {
            if (_chargerFeature == null)
                return false;
            return _chargerFeature.Set(item);
        }
        #endregion
    }
}
