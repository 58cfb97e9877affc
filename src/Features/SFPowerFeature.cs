/*
 * Pushes power-source and battery-level changes into a product-specific resolver, then reapplies
 * the stored lighting, performance-mode and wattage settings to each device that reports the
 * SFPower capability id. The constructor picks one resolver from the injected list, preferring a
 * match on the device's product id and falling back to id 0. Every later resolver call goes
 * through the two wrapper methods at the end. The three power-update methods share one sequence
 * per device: map the line status to a resolver status, report it, restore lighting, then choose a
 * performance mode and possibly wattage. The two event-driven variants drop any event whose live
 * line status equals the one cached in _powerLineStatus. Battery updates report the percentage,
 * recompute the low-battery flag through SetLowBatteryActive, and rewrite lighting unless the host
 * is idle or the display is off.
 */
namespace Configurator.Features
{
    using Common.Configurator;
    using Common.Internal;
    using Contract.Common;
    using Contract.System.LightingLib;
    using Contract.System.PerformanceModeLib;
    using Contract.System.WattageLib;
    using Microsoft.Win32;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows.Forms;

    /// <summary>
    /// SFPower Feature object
    /// </summary>
    public class SFPowerFeature
    {
        /// <summary>
        /// The single resolver chosen at construction. It stays null when no resolver matches the
        /// product id and none has id 0. In that case every resolver-dependent method here logs and
        /// returns false or skips the device.
        /// </summary>
        private readonly SystemFeaturesLib.Common.ISFPowerResolver _sfPowerResolver;
        /// <summary>
        /// Reads stored lighting for a device and writes it back. A null value is tolerated: the
        /// power and battery paths only log it and move on.
        /// </summary>
        private readonly SystemLightingFeature _systemLightingFeature;
        /// <summary>
        /// Required by all three power-update methods. Each of them returns before touching
        /// _powerLineStatus when this is null, so the cached line status then never changes.
        /// </summary>
        private readonly PerformanceModeFeature _performanceModeFeature;
        /// <summary>
        /// Not readonly and not set by the constructor. It stays null until SetPowerPerformance is
        /// assigned. While null, the power-update methods (except UpdatePowerStatusLynette) fall
        /// through to the plain PerformanceMode branch, even on devices that support the
        /// power-performance feature.
        /// </summary>
        private PowerPerformanceModeFeature _powerPerformanceModeFeature;
        /// <summary>
        /// Used without a null check in every device loop to test capabilities by id, so it has to
        /// be supplied for any update method to run.
        /// </summary>
        private readonly IFeatureManager _featureManager;
        /// <summary>
        /// Assigned only through SetWattageFeature. Each wattage branch checks it for null before
        /// use, so wattage simply goes unrestored until a caller provides it.
        /// </summary>
        private WattageFeature _wattageFeature;
        /// <summary>
        /// Supplies the stored low-battery thresholds per device. When null,
        /// UpdateBatteryPercentage skips lighting for every device and BatteryLevelFeatureStatus
        /// returns false.
        /// </summary>
        private readonly SystemLedPowerSettingsFeature _systemLedPowerSettingsFeature;
        /// <summary>
        /// Optional. Every use below is guarded by a null check or a null-conditional call. Its
        /// m_isLowWattage value equal to 1 switches the plugged-in path to a forced Balanced mode.
        /// </summary>
        private readonly AdapterPowerFeature _adapterPowerFeature;

        /// <summary>
        /// member variable for logging.
        /// </summary>
        protected readonly ITextLogger _logger;

        /// <summary>
        /// public member variable for checking low battery status
        /// </summary>
        public bool _isLowBatteryActive { get; set; }

        /// <summary>
        /// public member variable for checking idle status
        /// </summary>
        public bool _isIdleState { get; set; }

        /// <summary>
        /// public member variable for record the bate powerstatus 
        /// </summary>
        public PowerLineStatus _powerLineStatus { get; set; } = PowerLineStatus.Online;

        /// <summary>
        /// public member variable to capture display status to determine allowing of battery percentage
        /// </summary>
        public Common.Host.DisplayStatus _displayStatus { get; set; } = Common.Host.DisplayStatus.DISPLAY_UNKNOWN;


        /// <summary>
        /// Initializes a new instance of the <see cref="SFPowerFeature"/> class.
        /// </summary>
        /// <param name="device"> Device where system sfpower should be applied.</param>
        /// <param name="logger"> Logger Instance for logging.</param>
        /// <param name="sfPowerResolvers"> Resolver used for delegating functionality</param>
        /// <param name="systemLightingFeature">System lighting object.</param>
        /// <param name="performanceModeFeature">Performance object.</param>
        /// <param name="systemLedPowerSettingsFeature">LowbatteryLevel object.</param>
        /// <param name="featureManager">Determines if compatible with device</param>
        public SFPowerFeature(IDeviceInstance device, ITextLogger logger, IEnumerable<SystemFeaturesLib.Common.ISFPowerResolver> sfPowerResolvers, SystemLightingFeature systemLightingFeature, PerformanceModeFeature performanceModeFeature, SystemLedPowerSettingsFeature systemLedPowerSettingsFeature, IFeatureManager featureManager, AdapterPowerFeature adapterPowerFeature)
        {
            // The device argument is used only to pick the resolver and is not stored, so a single
            // instance serves all devices later passed to the update methods.
            _logger = logger;
            // Takes the first resolver whose Id equals the device's Product_ID, so when several
            // share an id, list order decides. For example, Product_ID 5 with resolvers whose ids
            // are [0, 5] selects the second one.
            _sfPowerResolver = sfPowerResolvers.FirstOrDefault(resolver => resolver.Id == device.Product_ID);
            if (_sfPowerResolver == null)
            {
                // Falls back to the resolver registered with id 0. If that is also absent, the
                // field stays null and resolver-dependent calls fail with a logged error.
                _sfPowerResolver = sfPowerResolvers.FirstOrDefault(resolver => resolver.Id == 0);
            }

            // The remaining dependencies are stored as given, without validation. The methods
            // below check most of them for null at use, but not _featureManager.
            _systemLightingFeature = systemLightingFeature;
            _performanceModeFeature = performanceModeFeature;
            _systemLedPowerSettingsFeature = systemLedPowerSettingsFeature;
            _featureManager = featureManager;
            _adapterPowerFeature = adapterPowerFeature;
        }

        /// <summary>
        /// Sets the wattage
        /// </summary>
        public WattageFeature SetWattageFeature
        {
            // Setter-only, with no getter. Assigning it after construction is what enables wattage
            // restoration in the Custom-mode branches of the power updates.
            set
            {
                // Replaces any earlier instance; assigning null turns the wattage branches off
                // again.
                this._wattageFeature = value;
            }
        }

        /// <summary>
        /// Sets the PowerPerformance.
        /// </summary>
        public PowerPerformanceModeFeature SetPowerPerformance
        {
            // Setter-only. Until it is assigned, the power-performance branch is skipped and
            // devices are handled through PerformanceMode instead.
            set
            {
                // Replaces any earlier instance; null makes the methods fall back to the
                // PerformanceMode path.
                this._powerPerformanceModeFeature = value;
            }
        }

        /// <summary>
        /// Gets the battery percentage from the SFPowerResolver
        /// </summary>
        /// <param name="percentage">Percentage</param>
        public bool GetBatteryPercentageValue(ref uint percentage)
        {
            // The ref parameter is written only on success. On failure it keeps the caller's
            // value, which is why SetLowBatteryActive initializes its own copy to 0 first.
            if (_sfPowerResolver != null)
            {
                percentage = _sfPowerResolver.GetBatteryPercentageValue();
                return true;
            }
            // A missing resolver is the only failure this method reports; whatever the resolver
            // returns is passed through as a valid percentage.
            _logger.Error("_sfPowerResolver is null");
            return false;
        }

        /// <summary>
        /// Checks the current battery level against the current activation method, to set a global flag that recognizes if low battery is active
        /// </summary>
        /// <param name="device"> Device to apply system lighting to</param>
        /// <param name="item"> Current setting from low battery feature</param>
        public bool SetLowBatteryActive(Device device, SystemLedPowerSettings item)
        {
            // isEnabled becomes the return value and the new flag. batPercentage records the
            // threshold that matched, so the exact-crossing test further down can compare against
            // it.
            bool isEnabled = false;
            uint percentage = 0;
            uint batPercentage = 0;
            // Without a resolver the percentage is unknown, so low battery is not reported and the
            // flag is left as it was.
            if (!GetBatteryPercentageValue(ref percentage))
            {
                return false;
            }
            // Reads the live line status from SystemInformation rather than the cached
            // _powerLineStatus, so the threshold follows the current source even before a power
            // event has been processed.
            PowerLineStatus pwstatus = SystemInformation.PowerStatus.PowerLineStatus;
            isEnabled = false;    // reset to no lighting
            // Exactly one threshold is consulted. A linked setting uses one level regardless of
            // power source. Otherwise Offline uses the on-battery level and Online the plugged-in
            // level. An Unknown line status matches neither branch and leaves low battery off.
            if (item.IsLinked)
            {
                // The test is inclusive and needs the level's State to be on. With a level of 20,
                // percentages 20 and below enable low battery, while 21 does not.
                if (item.TurnOffLinkStateLevel.State && percentage <= item.TurnOffLinkStateLevel.Percentage)
                {
                    batPercentage = item.TurnOffLinkStateLevel.Percentage;
                    isEnabled = true;
                }
            }
            else if (pwstatus == PowerLineStatus.Offline)
            {
                // Same inclusive test against the on-battery level; a disabled State keeps the
                // result false whatever the percentage.
                if (item.TurnOffOnBatteryLevel.State && percentage <= item.TurnOffOnBatteryLevel.Percentage)
                {
                    batPercentage = item.TurnOffOnBatteryLevel.Percentage;
                    isEnabled = true;
                }
            }
            else if (pwstatus == PowerLineStatus.Online && item.TurnOffPluggedInLevel.State)
            {
                // Here the State check sits in the outer condition, which gives the same outcome
                // as the other two branches.
                if (percentage <= item.TurnOffPluggedInLevel.Percentage)
                {
                    batPercentage = item.TurnOffPluggedInLevel.Percentage;
                    isEnabled = true;
                }
            }

            // Overwritten in both directions, so a rise above the threshold (for example, charging
            // from 20 to 21) clears the flag on the next call.
            _isLowBatteryActive = isEnabled;    // there was a state change in percentage causing low battery to kick in

            // Lighting is refreshed only when the percentage equals the matched threshold, the
            // step that first enters low battery. With a threshold of 20, a reading of 20 triggers
            // the refresh, while 19 keeps the flag true without refreshing. A drop that skips the
            // value, such as 21 to 18, sets the flag without this refresh.
            if (_isLowBatteryActive && percentage == batPercentage)
            {
                if (_systemLightingFeature != null)
                {
                    // Get fills this object from stored data through the ref parameter; Set runs
                    // only when that load succeeds.
                    SystemLighting lighting = new SystemLighting() { Device = device };

                    if (_systemLightingFeature.Get(ref lighting))
                    {
                        _systemLightingFeature.Set(lighting);
                    }
                }
                else
                {
                    // Only logged; the flag has already been updated and the result is still
                    // returned.
                    _logger.Error("_systemLightingResolver is null");
                }
            }

            // True only when one threshold matched, which is the same value just stored in
            // _isLowBatteryActive.
            return isEnabled;
        }

        /// <summary>
        /// Updates the power status
        /// </summary>
        /// <param name="powerStatus"> Power mode change reported by the system</param>
        /// <param name="Devices"> Devices to update</param>
        public void UpdatePowerStatus(PowerModes powerStatus, IEnumerable<Device> Devices)
        {
            // Checked before the cache update, so with no performance feature the event is dropped
            // entirely and _powerLineStatus keeps its previous value.
            if (_performanceModeFeature == null)
            {
                _logger.Error("_performanceModeFeature is null");
                return;
            }

            // Ignores events whose live line status equals the cached one. Because the cache
            // starts as Online, a first event while plugged in does nothing, and repeated
            // notifications with no source change are also dropped.
            PowerLineStatus pwstatus = SystemInformation.PowerStatus.PowerLineStatus;
            if (_powerLineStatus == pwstatus)
            {
                _logger.Error("PowerStatusUpdateEvent: Ignore power event");
                _powerLineStatus = pwstatus;
                return;
            }
            // The cache is updated before the PowerModes check. A Resume or Suspend event that
            // carries a new line status therefore consumes the change without applying settings,
            // and a following StatusChange with the same status is ignored.
            _powerLineStatus = pwstatus;

            // Only StatusChange leads to device writes; other power modes just update the cache
            // above.
            if (powerStatus == PowerModes.StatusChange)
            {
                // Devices are handled independently. A failure at any step is logged and the loop
                // continues with the next device.
                foreach (Device device in Devices)
                {
                    if (_featureManager.HasFeature(device, new Guid("95B9B10E-3D4C-4295-BF14-AFE3F8440A80")))    // check if device could use SFPower feature
                    {
                        // Any status other than Offline, including Unknown, is mapped to ONLINE
                        // below.
                        SystemFeaturesLib.Common.PowerStatusEnum powerStatusVal = SystemFeaturesLib.Common.PowerStatusEnum.INVALID;

                        if (pwstatus == PowerLineStatus.Offline)
                        {
                            powerStatusVal = SystemFeaturesLib.Common.PowerStatusEnum.OFFLINE;
                        }
                        else
                        {
                            // pwstatus == PowerLineStatus.Online
                            powerStatusVal = SystemFeaturesLib.Common.PowerStatusEnum.ONLINE;
                            // The adapter power level is queried before the resolver is told about
                            // the change, and before m_isLowWattage is read in the plugged-in
                            // performance branch.
                            if (_adapterPowerFeature != null)
                            {
                                _adapterPowerFeature.GetAdapterPowerLevel(device.Handle);
                            }
                            else
                            {
                                _logger.Error("_adapterPowerFeature is null");
                            }
                        }

                        if (powerStatusVal != SystemFeaturesLib.Common.PowerStatusEnum.INVALID)
                        {
                            // The resolver must accept the new status before anything is written
                            // to the device; if it fails, lighting and performance for this device
                            // are left untouched. The null test short-circuits, so
                            // SetPowerStatusChanged's own null log is not reached.
                            if (_sfPowerResolver == null || !SetPowerStatusChanged(powerStatusVal))
                            {
                                _logger.Error("PowerStatusUpdateEvent: Failed to set Power Status mode to device resolver.");
                            }
                            else
                            {
                                // Stored lighting is reapplied first on every accepted status
                                // change, using DeviceSetExt rather than the Set used by
                                // SetLowBatteryActive.
                                if (_systemLightingFeature != null)
                                {
                                    SystemLighting item = new SystemLighting()
                                    {
                                        Device = device
                                    };

                                    // Get loads the stored lighting into item through the ref
                                    // parameter; nothing is written when the load fails.
                                    if (_systemLightingFeature.Get(ref item))
                                    {
                                        if (!_systemLightingFeature.DeviceSetExt(item))
                                        {
                                            _logger.Error("PowerStatusUpdateEvent: Failed to set system lighting to device.");
                                        }
                                    }
                                    else
                                    {
                                        _logger.Error("PowerStatusUpdateEvent: Failed to get system lighting from data.");
                                    }
                                }
                                else
                                {
                                    _logger.Error("_systemLightingFeature is null.");
                                }

                                // Chooses one of two performance models. PowerPerformanceMode
                                // keeps separate plugged-in and on-battery settings and is used
                                // only when the device supports it and SetPowerPerformance was
                                // assigned. Otherwise the single PerformanceMode is used if
                                // supported, and devices with neither capability get no
                                // performance write.
                                if (_featureManager.HasFeature(device, Contract.System.PerformanceModeLib.PowerPerformanceMode._id) && _powerPerformanceModeFeature != null)
                                {
                                    PowerPerformanceMode item = new Contract.System.PerformanceModeLib.PowerPerformanceMode()
                                    {
                                        Device = device
                                    };
                                    // A failed load means no mode is applied and no adapter event
                                    // is sent for this device.
                                    if (!_powerPerformanceModeFeature.Get(ref item))
                                    {
                                        _logger.Error("PowerStatusUpdateEvent: Failed to get performance from data.");
                                    }
                                    else if (powerStatusVal == SystemFeaturesLib.Common.PowerStatusEnum.ONLINE)
                                    {
                                        // With a low-wattage adapter the stored plugged-in mode is
                                        // overridden. Balanced is written using the stored
                                        // plugged-in Balanced settings, so a stored Custom mode,
                                        // for example, ends up as Balanced with no wattage
                                        // restore.
                                        if (_adapterPowerFeature != null && _adapterPowerFeature.m_isLowWattage == 1)
                                        {
                                            //Needs to update BALANCED mode when the low wattage adapter is plugged in
                                            PerformanceMode balItem = new PerformanceMode()
                                            {
                                                Device = device,
                                                Mode = PerformanceModeType.Balanced
                                            };
                                            // Unlike the on-battery path, which sets Auto to 1,
                                            // this takes the stored Balanced settings from the
                                            // plugged-in configuration.
                                            balItem.BalancedSetting = item.PluggedInPerformanceMode.BalancedSetting;
                                            if (!_performanceModeFeature.DeviceSetExt(balItem))
                                            {
                                                _logger.Error("PowerStatusUpdateEvent: Failed to set performance bal auto to device when _isLowWattageAdapter connected.");
                                            }
                                        }
                                        else
                                        {
                                            // On a normal adapter the stored plugged-in mode is
                                            // applied as saved. Only a Custom mode on a
                                            // wattage-capable device also restores wattage, and
                                            // that happens after the mode write.
                                            if (!_performanceModeFeature.DeviceSetExt(item.PluggedInPerformanceMode))
                                            {
                                                _logger.Error("PowerStatusUpdateEvent: Failed to set performance mode to device.");
                                            }
                                            if (item.PluggedInPerformanceMode.Mode == PerformanceModeType.Custom && _featureManager.HasFeature(device, Contract.System.WattageLib.Wattage._id))
                                            {
                                                Wattage wattage = new Wattage()
                                                {
                                                    Device = device
                                                };
                                                // A missing wattage feature and a failed load share
                                                // one log message.
                                                if (_wattageFeature == null || !_wattageFeature.Get(ref wattage))
                                                {
                                                    _logger.Error("Failed to set active wattage.");
                                                }
                                                else
                                                {
                                                    if (!_wattageFeature.DeviceSetMw(wattage))
                                                    {
                                                        _logger.Error("Failed to set active wattage.");
                                                    }
                                                }
                                            }
                                        }

                                        // Sent after the performance writes on both the
                                        // low-wattage and the normal plugged-in paths.
                                        _adapterPowerFeature?.SendAdapterPowerLevelEvent(device.Handle);
                                    }
                                    else
                                    {
                                        // On battery, the stored on-battery mode only picks
                                        // between two outcomes. LowPower yields LowPower and
                                        // anything else, Custom included, yields Balanced. Both
                                        // are written as fresh objects with Auto set to 1, not the
                                        // stored settings.
                                        if (item.OnBatteryPerformanceMode.Mode == PerformanceModeType.LowPower)
                                        {
                                            PerformanceMode lpsItem = new PerformanceMode()
                                            {
                                                Device = device,
                                                Mode = PerformanceModeType.LowPower
                                            };
                                            // Only the UltrabookSetting Auto field is set on top
                                            // of the defaults of a new PerformanceMode.
                                            lpsItem.UltrabookSetting.Auto = 1;
                                            if (!_performanceModeFeature.DeviceSetExt(lpsItem))
                                            {
                                                _logger.Error("PowerStatusUpdateEvent: Failed to set performance low power mode auto to device.");
                                            }
                                        }
                                        else
                                        {
                                            PerformanceMode balItem = new PerformanceMode()
                                            {
                                                Device = device,
                                                Mode = PerformanceModeType.Balanced
                                            };
                                            balItem.BalancedSetting.Auto = 1;
                                            if (!_performanceModeFeature.DeviceSetExt(balItem))
                                            {
                                                _logger.Error("PowerStatusUpdateEvent: Failed to set performance bal auto to device.");
                                            }
                                        }
                                        // Sent after the on-battery mode write, whether or not
                                        // that write succeeded.
                                        _adapterPowerFeature?.SendOnBatteryEvent(device.Handle);
                                    }
                                }
                                else if (_featureManager.HasFeature(device, PerformanceMode._id))
                                {
                                    // Fallback model: one stored mode with no plugged-in and
                                    // on-battery split, loaded fresh for each device.
                                    PerformanceMode item = new PerformanceMode()
                                    {
                                        Device = device
                                    };

                                    if (!_performanceModeFeature.Get(ref item))
                                    {
                                        _logger.Error("PowerStatusUpdateEvent: Failed to get performance from data.");
                                    }
                                    else if (powerStatusVal == SystemFeaturesLib.Common.PowerStatusEnum.ONLINE)
                                    {
                                        // Plugged in, the stored mode is reapplied as saved;
                                        // wattage is restored only for Custom, and only after the
                                        // mode write.
                                        if (!_performanceModeFeature.DeviceSetExt(item))
                                        {
                                            _logger.Error("PowerStatusUpdateEvent: Failed to set performance mode to device.");
                                        }
                                        if (item.Mode == PerformanceModeType.Custom && _featureManager.HasFeature(device, Wattage._id))
                                        {
                                            // Both the wattage feature and the device capability
                                            // must be present; otherwise Custom is applied without
                                            // restoring wattage.
                                            if (_wattageFeature != null && _featureManager.HasFeature(device, Wattage._id))
                                            {
                                                Wattage wattageItem = new Wattage()
                                                {
                                                    Device = device
                                                };
                                                if (_wattageFeature.Get(ref wattageItem))
                                                {
                                                    if (!_wattageFeature.DeviceSetMw(wattageItem))
                                                    {
                                                        _logger.Error("PowerStatusUpdateEvent: Failed to set wattage to device.");
                                                    }
                                                }
                                                else
                                                {
                                                    _logger.Error("PowerStatusUpdateEvent: Failed to get wattage from data.");
                                                }
                                            }
                                        }
                                    }
                                    else if (item.Mode == PerformanceModeType.Custom)
                                    {
                                        // On battery with stored Custom, the mode itself is not
                                        // rewritten. Only wattage is sent, with both CPU and GPU
                                        // set to Auto, instead of loading stored wattage values.
                                        if (_featureManager.HasFeature(device, Wattage._id) && _wattageFeature != null)
                                        {
                                            Wattage wattageItem = new Wattage()
                                            {
                                                Device = device,
                                                CPUWattageMode = WattageMode.Auto,
                                                GPUWattageMode = WattageMode.Auto
                                            };
                                            if (!_wattageFeature.DeviceSetMw(wattageItem))
                                            {
                                                _logger.Error("PowerStatusUpdateEvent: Failed to set wattage to device.");
                                            }
                                        }
                                    }
                                    else if (item.Mode == PerformanceModeType.LowPower)
                                    {
                                        // On battery with stored LowPower, LowPower is written
                                        // with its UltrabookSetting Auto set to 1.
                                        PerformanceMode lpsItem = new PerformanceMode()
                                        {
                                            Device = device,
                                            Mode = PerformanceModeType.LowPower
                                        };
                                        lpsItem.UltrabookSetting.Auto = 1;
                                        if (!_performanceModeFeature.DeviceSetExt(lpsItem))
                                        {
                                            _logger.Error("PowerStatusUpdateEvent: Failed to set performance low power mode auto to device.");
                                        }
                                    }
                                    else
                                    {
                                        // Any other stored mode on battery, for example Balanced,
                                        // is written as Balanced with its BalancedSetting Auto set
                                        // to 1.
                                        PerformanceMode balItem = new PerformanceMode()
                                        {
                                            Device = device,
                                            Mode = PerformanceModeType.Balanced
                                        };
                                        balItem.BalancedSetting.Auto = 1;
                                        if (!_performanceModeFeature.DeviceSetExt(balItem))
                                        {
                                            _logger.Error("PowerStatusUpdateEvent: Failed to set performance bal auto to device.");
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            _logger.Error("PowerStatusUpdateEvent: Power Status is Invalid.");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Updates the power status
        /// </summary>
        /// <param name="powerStatus"> Power mode change reported by the system</param>
        /// <param name="Devices"> Devices to update</param>
        public void UpdatePowerStatusLynette(PowerModes powerStatus, IEnumerable<Device> Devices)
        {
            // Same guard, deduplication, PowerModes filter, lighting step and adapter query as
            // UpdatePowerStatus. The power-performance branch differs: plugged-in mode is applied
            // as stored with no low-wattage override and no wattage restore, no on-battery event
            // is sent, and devices without the power-performance capability get no performance
            // write at all.
            if (_performanceModeFeature == null)
            {
                _logger.Error("_performanceModeFeature is null");
                return;
            }

            // Compared against the same cache as UpdatePowerStatus, so an event consumed by one of
            // the two methods is ignored by the other.
            PowerLineStatus pwstatus = SystemInformation.PowerStatus.PowerLineStatus;
            if (_powerLineStatus == pwstatus)
            {
                _logger.Error("PowerStatusUpdateEvent: Ignore power event");
                _powerLineStatus = pwstatus;
                return;
            }
            _powerLineStatus = pwstatus;

            if (powerStatus == PowerModes.StatusChange)
            {
                foreach (Device device in Devices)
                {
                    if (_featureManager.HasFeature(device, new Guid("95B9B10E-3D4C-4295-BF14-AFE3F8440A80")))    // check if device could use SFPower feature
                    {
                        SystemFeaturesLib.Common.PowerStatusEnum powerStatusVal = SystemFeaturesLib.Common.PowerStatusEnum.INVALID;

                        if (pwstatus == PowerLineStatus.Offline)
                        {
                            powerStatusVal = SystemFeaturesLib.Common.PowerStatusEnum.OFFLINE;
                        }
                        else
                        {
                            // pwstatus == PowerLineStatus.Online
                            powerStatusVal = SystemFeaturesLib.Common.PowerStatusEnum.ONLINE;
                            if (_adapterPowerFeature != null)
                            {
                                _adapterPowerFeature.GetAdapterPowerLevel(device.Handle);
                            }
                            else
                            {
                                _logger.Error("_adapterPowerFeature is null");
                            }
                        }

                        if (powerStatusVal != SystemFeaturesLib.Common.PowerStatusEnum.INVALID)
                        {
                            if (_sfPowerResolver == null || !SetPowerStatusChanged(powerStatusVal))
                            {
                                _logger.Error("PowerStatusUpdateEvent: Failed to set Power Status mode to device resolver.");
                            }
                            else
                            {
                                if (_systemLightingFeature != null)
                                {
                                    SystemLighting item = new SystemLighting()
                                    {
                                        Device = device
                                    };

                                    if (_systemLightingFeature.Get(ref item))
                                    {
                                        if (!_systemLightingFeature.DeviceSetExt(item))
                                        {
                                            _logger.Error("PowerStatusUpdateEvent: Failed to set system lighting to device.");
                                        }
                                    }
                                    else
                                    {
                                        _logger.Error("PowerStatusUpdateEvent: Failed to get system lighting from data.");
                                    }
                                }
                                else
                                {
                                    _logger.Error("_systemLightingFeature is null.");
                                }

                                // There is no PerformanceMode fallback in this variant. A null
                                // _powerPerformanceModeFeature or a missing capability means
                                // lighting is the only setting reapplied.
                                if (_featureManager.HasFeature(device, Contract.System.PerformanceModeLib.PowerPerformanceMode._id) && _powerPerformanceModeFeature != null)
                                {
                                    PowerPerformanceMode item = new Contract.System.PerformanceModeLib.PowerPerformanceMode()
                                    {
                                        Device = device
                                    };
                                    if (!_powerPerformanceModeFeature.Get(ref item))
                                    {
                                        _logger.Error("PowerStatusUpdateEvent: Failed to get performance from data.");
                                    }
                                    else if (powerStatusVal == SystemFeaturesLib.Common.PowerStatusEnum.ONLINE)
                                    {
                                        // The plugged-in mode is written as stored even when
                                        // m_isLowWattage is 1, and Custom mode gets no wattage
                                        // restore here.
                                        if (!_performanceModeFeature.DeviceSetExt(item.PluggedInPerformanceMode))
                                        {
                                            _logger.Error("PowerStatusUpdateEvent: Failed to set performance mode to device.");
                                        }
                                        _adapterPowerFeature?.SendAdapterPowerLevelEvent(device.Handle);
                                    }
                                    else
                                    {
                                        // Battery handling matches UpdatePowerStatus: LowPower
                                        // stays LowPower, and every other stored mode becomes
                                        // Balanced, both with Auto set to 1.
                                        if (item.OnBatteryPerformanceMode.Mode == PerformanceModeType.LowPower)
                                        {
                                            PerformanceMode lpsItem = new PerformanceMode()
                                            {
                                                Device = device,
                                                Mode = PerformanceModeType.LowPower
                                            };
                                            lpsItem.UltrabookSetting.Auto = 1;
                                            if (!_performanceModeFeature.DeviceSetExt(lpsItem))
                                            {
                                                _logger.Error("PowerStatusUpdateEvent: Failed to set performance low power mode auto to device.");
                                            }
                                        }
                                        else
                                        {
                                            PerformanceMode balItem = new PerformanceMode()
                                            {
                                                Device = device,
                                                Mode = PerformanceModeType.Balanced
                                            };
                                            balItem.BalancedSetting.Auto = 1;
                                            if (!_performanceModeFeature.DeviceSetExt(balItem))
                                            {
                                                _logger.Error("PowerStatusUpdateEvent: Failed to set performance bal auto to device.");
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            _logger.Error("PowerStatusUpdateEvent: Power Status is Invalid.");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Updates the power status for FW
        /// </summary>        
        public void UpdatePowerStatusFromFW(IEnumerable<Device> Devices, PowerLineStatus pwstatus)
        {
            // Takes the line status from the caller instead of reading it from SystemInformation.
            // It applies it without the deduplication or PowerModes checks, so every call writes
            // to all capable devices. The adapter power level is not queried here, so the
            // low-wattage test uses whatever m_isLowWattage already holds.
            if (_performanceModeFeature == null)
            {
                _logger.Error("_performanceModeFeature is null");
                return;
            }

            // Recorded in the shared cache, so a later system event reporting the same status is
            // dropped by the event-driven methods.
            _powerLineStatus = pwstatus;

            foreach (Device device in Devices)
            {
                if (_featureManager.HasFeature(device, new Guid("95B9B10E-3D4C-4295-BF14-AFE3F8440A80")))    // check if device could use SFPower feature
                {
                    SystemFeaturesLib.Common.PowerStatusEnum powerStatusVal = SystemFeaturesLib.Common.PowerStatusEnum.INVALID;

                    // A caller-supplied Unknown is treated as ONLINE, the same as in the
                    // event-driven variants.
                    if (pwstatus == PowerLineStatus.Offline)
                    {
                        powerStatusVal = SystemFeaturesLib.Common.PowerStatusEnum.OFFLINE;
                    }
                    else
                    {
                        // pwstatus == PowerLineStatus.Online
                        powerStatusVal = SystemFeaturesLib.Common.PowerStatusEnum.ONLINE;
                    }

                    if (powerStatusVal != SystemFeaturesLib.Common.PowerStatusEnum.INVALID)
                    {
                        if (_sfPowerResolver == null || !SetPowerStatusChanged(powerStatusVal))
                        {
                            _logger.Error("PowerStatusUpdateEvent: Failed to set Power Status mode to device resolver.");
                        }
                        else
                        {
                            if (_systemLightingFeature != null)
                            {
                                SystemLighting item = new SystemLighting()
                                {
                                    Device = device
                                };

                                if (_systemLightingFeature.Get(ref item))
                                {
                                    if (!_systemLightingFeature.DeviceSetExt(item))
                                    {
                                        _logger.Error("PowerStatusUpdateEvent: Failed to set system lighting to device.");
                                    }
                                }
                                else
                                {
                                    _logger.Error("PowerStatusUpdateEvent: Failed to get system lighting from data.");
                                }
                            }
                            else
                            {
                                _logger.Error("_systemLightingFeature is null.");
                            }

                            if (_featureManager.HasFeature(device, Contract.System.PerformanceModeLib.PowerPerformanceMode._id) && _powerPerformanceModeFeature != null)
                            {
                                PowerPerformanceMode item = new Contract.System.PerformanceModeLib.PowerPerformanceMode()
                                {
                                    Device = device
                                };
                                if (!_powerPerformanceModeFeature.Get(ref item))
                                {
                                    _logger.Error("PowerStatusUpdateEvent: Failed to get performance from data.");
                                }
                                else if (powerStatusVal == SystemFeaturesLib.Common.PowerStatusEnum.ONLINE)
                                {
                                    // Same low-wattage override as UpdatePowerStatus; Balanced is
                                    // written using the stored plugged-in Balanced settings.
                                    if (_adapterPowerFeature != null && _adapterPowerFeature.m_isLowWattage == 1)
                                    {
                                        //Needs to update BALANCED mode when the low wattage adapter is plugged in
                                        PerformanceMode balItem = new PerformanceMode()
                                        {
                                            Device = device,
                                            Mode = PerformanceModeType.Balanced
                                        };
                                        balItem.BalancedSetting = item.PluggedInPerformanceMode.BalancedSetting;
                                        if (!_performanceModeFeature.DeviceSetExt(balItem))
                                        {
                                            _logger.Error("PowerStatusUpdateEvent: Failed to set performance bal auto to device when _isLowWattageAdapter connected.");
                                        }
                                    }
                                    else
                                    {
                                        if (!_performanceModeFeature.DeviceSetExt(item.PluggedInPerformanceMode))
                                        {
                                            _logger.Error("PowerStatusUpdateEvent: Failed to set performance mode to device.");
                                        }
                                        if (item.PluggedInPerformanceMode.Mode == PerformanceModeType.Custom && _featureManager.HasFeature(device, Contract.System.WattageLib.Wattage._id))
                                        {
                                            Wattage wattage = new Wattage()
                                            {
                                                Device = device
                                            };
                                            if (_wattageFeature == null || !_wattageFeature.Get(ref wattage))
                                            {
                                                _logger.Error("Failed to set active wattage.");
                                            }
                                            else
                                            {
                                                if (!_wattageFeature.DeviceSetMw(wattage))
                                                {
                                                    _logger.Error("Failed to set active wattage.");
                                                }
                                            }
                                        }
                                    }

                                    // Sent after the plugged-in performance writes, on both the
                                    // low-wattage and normal adapter paths.
                                    _adapterPowerFeature?.SendAdapterPowerLevelEvent(device.Handle);
                                }
                                else
                                {
                                    if (item.OnBatteryPerformanceMode.Mode == PerformanceModeType.LowPower)
                                    {
                                        PerformanceMode lpsItem = new PerformanceMode()
                                        {
                                            Device = device,
                                            Mode = PerformanceModeType.LowPower
                                        };
                                        lpsItem.UltrabookSetting.Auto = 1;
                                        if (!_performanceModeFeature.DeviceSetExt(lpsItem))
                                        {
                                            _logger.Error("PowerStatusUpdateEvent: Failed to set performance low power mode auto to device.");
                                        }
                                    }
                                    else
                                    {
                                        PerformanceMode balItem = new PerformanceMode()
                                        {
                                            Device = device,
                                            Mode = PerformanceModeType.Balanced
                                        };
                                        balItem.BalancedSetting.Auto = 1;
                                        if (!_performanceModeFeature.DeviceSetExt(balItem))
                                        {
                                            _logger.Error("PowerStatusUpdateEvent: Failed to set performance bal auto to device.");
                                        }
                                    }
                                    _adapterPowerFeature?.SendOnBatteryEvent(device.Handle);
                                }
                            }
                            else if (_featureManager.HasFeature(device, PerformanceMode._id))
                            {
                                PerformanceMode item = new PerformanceMode()
                                {
                                    Device = device
                                };

                                // From here on the fallback PerformanceMode handling is identical
                                // to UpdatePowerStatus.
                                if (!_performanceModeFeature.Get(ref item))
                                {
                                    _logger.Error("PowerStatusUpdateEvent: Failed to get performance from data.");
                                }
                                else if (powerStatusVal == SystemFeaturesLib.Common.PowerStatusEnum.ONLINE)
                                {
                                    if (!_performanceModeFeature.DeviceSetExt(item))
                                    {
                                        _logger.Error("PowerStatusUpdateEvent: Failed to set performance mode to device.");
                                    }
                                    if (item.Mode == PerformanceModeType.Custom && _featureManager.HasFeature(device, Wattage._id))
                                    {
                                        if (_wattageFeature != null && _featureManager.HasFeature(device, Wattage._id))
                                        {
                                            Wattage wattageItem = new Wattage()
                                            {
                                                Device = device
                                            };
                                            if (_wattageFeature.Get(ref wattageItem))
                                            {
                                                if (!_wattageFeature.DeviceSetMw(wattageItem))
                                                {
                                                    _logger.Error("PowerStatusUpdateEvent: Failed to set wattage to device.");
                                                }
                                            }
                                            else
                                            {
                                                _logger.Error("PowerStatusUpdateEvent: Failed to get wattage from data.");
                                            }
                                        }
                                    }
                                }
                                else if (item.Mode == PerformanceModeType.Custom)
                                {
                                    // Custom on battery again leaves the mode in place and sends
                                    // only CPU and GPU wattage in Auto mode.
                                    if (_featureManager.HasFeature(device, Wattage._id) && _wattageFeature != null)
                                    {
                                        Wattage wattageItem = new Wattage()
                                        {
                                            Device = device,
                                            CPUWattageMode = WattageMode.Auto,
                                            GPUWattageMode = WattageMode.Auto
                                        };
                                        if (!_wattageFeature.DeviceSetMw(wattageItem))
                                        {
                                            _logger.Error("PowerStatusUpdateEvent: Failed to set wattage to device.");
                                        }
                                    }
                                }
                                else if (item.Mode == PerformanceModeType.LowPower)
                                {
                                    PerformanceMode lpsItem = new PerformanceMode()
                                    {
                                        Device = device,
                                        Mode = PerformanceModeType.LowPower
                                    };
                                    lpsItem.UltrabookSetting.Auto = 1;
                                    if (!_performanceModeFeature.DeviceSetExt(lpsItem))
                                    {
                                        _logger.Error("PowerStatusUpdateEvent: Failed to set performance low power mode auto to device.");
                                    }
                                }
                                else
                                {
                                    PerformanceMode balItem = new PerformanceMode()
                                    {
                                        Device = device,
                                        Mode = PerformanceModeType.Balanced
                                    };
                                    balItem.BalancedSetting.Auto = 1;
                                    if (!_performanceModeFeature.DeviceSetExt(balItem))
                                    {
                                        _logger.Error("PowerStatusUpdateEvent: Failed to set performance bal auto to device.");
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        _logger.Error("PowerStatusUpdateEvent: Power Status is Invalid.");
                    }
                }
            }
        }

        /// <summary>
        /// Updates the battery percentage
        /// </summary>
        /// <param name="percentage"> Current level of the battery</param>
        public void UpdateBatteryPercentage(uint percentage, IEnumerable<Device> Devices)
        {
            // The same percentage is sent to the resolver once for each capable device, since the
            // resolver call sits inside the device loop.
            foreach (Device device in Devices)
            {
                if (_featureManager.HasFeature(device, new Guid("95B9B10E-3D4C-4295-BF14-AFE3F8440A80")))    // check of device could use SFPower feature
                {
                    // A resolver failure skips lighting for that device but not for later ones,
                    // which retry the resolver call.
                    if (_sfPowerResolver == null || !SetBatteryPercentageValue(percentage))
                    {
                        _logger.Error("BatteryPercentageUpdateEvent: Failed to set Battery Percentage to device resolver.");
                    }
                    else
                    {
                        // Both features are needed, because the lighting write depends on the
                        // low-battery state computed from the LED power settings.
                        if (_systemLightingFeature != null && _systemLedPowerSettingsFeature != null)
                        {
                            SystemLighting item = new SystemLighting()
                            {
                                Device = device
                            };

                            SystemLedPowerSettings itemBatt = new SystemLedPowerSettings()
                            {
                                Device = device
                            };

                            // Both loads must succeed. The lighting object is loaded before
                            // SetLowBatteryActive runs, so a refresh that SetLowBatteryActive
                            // performs at the threshold does not change what DeviceSetExt writes
                            // below.
                            if (_systemLightingFeature.Get(ref item) && _systemLedPowerSettingsFeature.Get(ref itemBatt))
                            {
                                // Hands the freshly loaded thresholds to the lighting feature
                                // before the low-battery state is recomputed.
                                _systemLightingFeature.SetSystemLedPowerSettings(itemBatt);
                                // The boolean result is ignored here; the effect is the updated
                                // _isLowBatteryActive flag and, at an exact threshold crossing, an
                                // extra lighting Set.
                                SetLowBatteryActive(device, itemBatt);
                                // While idle or with the display off, no lighting is written for
                                // this device; later devices are still handled. The low-battery
                                // flag above has already been updated by then.
                                if (_isIdleState || _displayStatus == Common.Host.DisplayStatus.DISPLAY_OFF)
                                {
                                    continue;
                                }
                                // A write failure is logged and the loop continues with the next
                                // device.
                                if (!_systemLightingFeature.DeviceSetExt(item))
                                {
                                    _logger.Error("BatteryPercentageUpdateEvent: Failed to set system lighting to device.");
                                }
                            }
                            else
                            {
                                // The message names only lighting, but a failed LED power settings
                                // load also lands here.
                                _logger.Error("BatteryPercentageUpdateEvent: Failed to get system lighting from data.");
                            }
                        }
                        else
                        {
                            _logger.Error("_systemLightingFeature or _systemLedPowerSettingsFeature is null");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Checks the battery level against the current activation method, to determine if low battery is active
        /// </summary>
        public bool BatteryLevelFeatureStatus(IEnumerable<Device> Devices)
        {
            // Reports low-battery state from the first capable device whose LED power settings
            // load. Later devices are never checked, and with none the result is false and
            // _isLowBatteryActive is untouched.
            if (_systemLedPowerSettingsFeature != null)
            {
                bool isEnabled = false;
                foreach (Device device in Devices)
                {
                    if (_featureManager.HasFeature(device, new Guid("95B9B10E-3D4C-4295-BF14-AFE3F8440A80")))    // check if device could use SFPower feature
                    {
                        SystemLedPowerSettings item = new SystemLedPowerSettings()
                        {
                            Device = device
                        };

                        if (_systemLedPowerSettingsFeature.Get(ref item))
                        {
                            // Besides returning the state, this updates _isLowBatteryActive and
                            // may refresh lighting when the percentage sits exactly on the
                            // threshold.
                            isEnabled = SetLowBatteryActive(device, item);
                            break;
                        }
                    }
                }
                // An empty device list, or one with no capable device, returns false.
                return isEnabled;
            }
            _logger.Error("_systemLedPowerSettingsFeature is null");
            return false;
        }

        /// <summary>
        /// Set the SFPowerResolver's power status to SDK
        /// </summary>
        /// <param name="powerStatus">Status of power plugged in</param>
        public bool SetPowerStatusChanged(SystemFeaturesLib.Common.PowerStatusEnum powerStatus)
        {
            // Converts both a missing resolver and a rejected status into false, each with its own
            // log message, which the power-update loops treat as a reason to skip the device.
            if (_sfPowerResolver != null)
            {
                if (!_sfPowerResolver.SetPowerStatusChanged(powerStatus))
                {
                    _logger.Error("Failed to set power status to _sfPowerResolver");
                    return false;
                }
                return true;
            }
            _logger.Error("_sfPowerResolver is null");
            return false;
        }

        /// <summary>
        /// Set the SFPowerResolver's battery percentage to SDK
        /// </summary>
        /// <param name="percentage">Percentage</param>
        public bool SetBatteryPercentageValue(uint percentage)
        {
            // Same contract as SetPowerStatusChanged. A false result makes UpdateBatteryPercentage
            // skip lighting for the current device.
            if (_sfPowerResolver != null)
            {
                if (!_sfPowerResolver.SetBatteryPercentageValue(percentage))
                {
                    _logger.Error("Failed to set battery percentage to _sfPowerResolver");
                    return false;
                }
                return true;
            }
            _logger.Error("_sfPowerResolver is null");
            return false;
        }
    }
}
