/*
 * Reads and writes a device's performance mode, keeping stored profile data and the device in
 * step. Writes go through DeviceSet to the device and DataSet to stored data, while Get reads
 * stored data only. The SetWith methods and ProcessPerformanceMode choose what reaches the device
 * from the power state, and on battery a non-performance mode is sent as an auto setting. Fan RPM
 * ranges for each mode are queried once and cached in _perfModeCache, and the wrapper set up by
 * Init reads and restores the fan mode around that query. SetWattageFeature must be given before
 * any path that writes wattage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Common.Configurator;
using Common.Internal;
using Contract.Common;
using Contract.System.PerformanceModeLib;
using Contract.System.WattageLib;
using SystemFeaturesLib.Common;


namespace Configurator.Features
{
    public class PerformanceModeFeature : ConfiguratorFeature<PerformanceMode, IDeviceFeatureResolver<PerformanceMode>, IDataFeatureResolver<PerformanceMode>>
    {
        /// <summary>
        /// Chosen in the constructor: the resolver whose Id matches the device's product id, else
        /// the one with Id 0. It stays null when neither exists, and then both fan range methods
        /// return false.
        /// </summary>
        private readonly ISFPerformanceResolver _sfPerformanceResolver;
        /// <summary>
        /// Ranges for all five modes, filled once by GetManualFanSpeedRange(Device) and reused by
        /// every later call whatever device is passed; nothing in this class clears it.
        /// </summary>
        private PerformanceMode _perfModeCache;        
        private readonly IFeatureManager _featureManager;
        /// <summary>
        /// Assigned only through SetWattageFeature and used without a null check wherever wattage
        /// is written, so it must be set before those paths run.
        /// </summary>
        private WattageFeature _wattageFeature;

        public PerformanceModeFeature(
            IDeviceInstance device,
            ITextLogger logger,
            IEnumerable<IDeviceFeatureResolver<PerformanceMode>> deviceResolvers,
            IEnumerable<IDataFeatureResolver<PerformanceMode>> dataResolvers,
            IEnumerable<ISFPerformanceResolver> sfPerformanceResolvers,
            IFeatureManager featureManager)
            : base(PerformanceMode._id, PerformanceMode._name, device, logger, deviceResolvers, dataResolvers)
        {
            _sfPerformanceResolver = sfPerformanceResolvers.FirstOrDefault(resolver => resolver.Id == device.Product_ID);
            if (_sfPerformanceResolver == null)
            {
                _sfPerformanceResolver = sfPerformanceResolvers.FirstOrDefault(resolver => resolver.Id == 0);
            }
            _featureManager = featureManager;            
        }

        /// <summary>
        /// Factories and accessors the base class uses to read an item's profile and create items
        /// bound to a profile or device.
        /// </summary>
        protected override Profile GetProfile(PerformanceMode performanceMode)
        {
            return performanceMode.Profile;
        }

        protected override PerformanceMode GetNewInstanceWithProfile(Profile profile)
        {
            return new PerformanceMode { Profile = profile };
        }

        protected override PerformanceMode GetNewInstanceWithDeviceAndProfile(Device device, Profile profile)
        {
            return new PerformanceMode { Device = device, Profile = profile };
        }

        /// <summary>
        /// A null item counts as success with nothing sent. A missing device resolver is logged and
        /// returns false, and a refusal from the resolver also returns false.
        /// </summary>
        protected override bool DeviceSet(PerformanceMode item)
        {
            if (_deviceResolver != null)
            {
                if (item != null)
                {
                    if (!_deviceResolver.Set(item))
                    {
                        _logger.Error(string.Format("Failed to set using device _PerformanceModeResolver: {0}", item));
                        return false;
                    }
                }
                return true;
            }

            _logger.Error("device _PerformanceModeResolver is null");
            return false;
        }

        public WattageFeature SetWattageFeature
        {
            set { _wattageFeature = value; }
        }

        /// <summary>
        /// Adding or deleting a performance mode is not supported; callers get
        /// NotSupportedException.
        /// </summary>
        public override bool Add(ref PerformanceMode item)
        {
            throw new NotSupportedException();
        }

        public override bool Delete(PerformanceMode item)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Reads stored data only; DeviceGetExt reads from the device instead.
        /// </summary>
        public override bool Get(ref PerformanceMode item)
        {
            return DataGet(ref item);
        }

        public bool DeviceGetExt(ref PerformanceMode item)
        {

            return DeviceGet(ref item);

        }

        /// <summary>
        /// Both writes are attempted even when the device write fails, so stored data still
        /// updates. The result is true only if both succeed.
        /// </summary>
        public override bool Set(PerformanceMode item)
        {
            bool success = true;

            if (!DeviceSet(item))
            {
                success = false;            
            }

            if (!DataSet(item))
            {
                success = false;
            }

            return success;
        }

        /// <summary>
        /// When the power line is not reported Offline (online or unknown), the device write runs
        /// on a separate thread that is not awaited, so the result reflects only the data write of
        /// item. When Offline, the device is written inline and the chosen mode is copied into each
        /// listed device's stored record.
        /// </summary>
        public bool SetWithDevicesBatteryStatus(PerformanceMode item, IEnumerable<Device> Devices)
        {
            // In the Offline path only a successful device write can make the result true. With no
            // device resolver, or when the device write throws, the result stays false whatever
            // the data writes do.
            bool success = false;
            if (SystemInformation.PowerStatus.PowerLineStatus != System.Windows.Forms.PowerLineStatus.Offline)
            {
                // For both device set
                if (_deviceResolver != null)
                {
                    // Exceptions are caught and logged inside the thread because nothing observes
                    // it. DataSet below may finish before the device write.
                    new Thread(() =>
                    {
                        try
                        {
                            DeviceSet(item);
                        }
                        catch (Exception e)
                        {
                            _logger.Error(e.Message);
                        }

                    }).Start();

                }
                // Data for all
                success = DataSet(item);
            }
            else
            {
                if (_deviceResolver != null)
                {
                    // For both device set
                    try
                    {
                        // On battery, Performance is kept and wattage is forced to Recommended;
                        // any other mode is sent to the device as Balanced with Auto on, and the
                        // caller's mode is what is stored.
                        if (item.Mode == PerformanceModeType.Performance)
                        {

                            success = DeviceSet(item);

                            if (_featureManager.HasFeature(item.Device, Wattage._id))
                            {                                
                                var wattageObject = new Wattage { Device = item.Device, CPUWattageMode = WattageMode.Recommended, GPUWattageMode = WattageMode.Recommended };
                                // _wattageFeature must already be set here. A failed wattage write
                                // is only logged and leaves success as the performance write set
                                // it.
                                if (!_wattageFeature.DeviceSetMw(wattageObject))
                                {
                                    _logger.Error("Failed to set wattage to device.");
                                }                                
                            }
                        }
                        else
                        {
                            var balancedPerformanceMode = new PerformanceMode { Device = item.Device, Mode = PerformanceModeType.Balanced };
                            // Only Device, Mode and Auto are set on this new object, so the device
                            // gets balanced defaults with Auto = 1 rather than the caller's
                            // settings.
                            balancedPerformanceMode.BalancedSetting.Auto = 1;
                            success = DeviceSet(balancedPerformanceMode);
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.Error(e.Message);
                    }

                }

                // For data all devices
                foreach (var device in Devices)
                {
                    // Each device's stored record is read first so that only its Mode changes. A
                    // device whose record cannot be read is skipped and does not affect success.
                    var performanceMode = new PerformanceMode { Device = device };
                    if (!DataGet(ref performanceMode))
                    {
                        _logger.Error("Set Performance mode: Failed to get performance from data.");
                        continue;
                    }

                    // Only Mode is taken from item; all other stored settings of that device stay
                    // as read.
                    performanceMode.Mode = item.Mode;
                    // A failed device write or any failed data write makes the result false.
                    success &= DataSet(performanceMode);
                    

                }
            }
            return success;
        }

        /// <summary>
        /// Splits on the power line the same way as SetWithDevicesBatteryStatus, but when Offline
        /// nothing is written to the device; only each listed device's stored Mode is updated.
        /// </summary>
        public bool SetWithDevices(PerformanceMode item, IEnumerable<Device> Devices)
        {
            bool success = false;
            if (SystemInformation.PowerStatus.PowerLineStatus != System.Windows.Forms.PowerLineStatus.Offline)
            {
                // For both device set
                if (_deviceResolver != null)
                {
                    new Thread(() =>
                    {
                        try
                        {
                            DeviceSet(item);
                        }
                        catch (Exception e)
                        {
                            _logger.Error(e.Message);
                        }

                    }).Start();

                }
                // Data for all
                success = DataSet(item);
            }
            else
            {
                // For data all devices
                foreach (var device in Devices)
                {
                    var performanceMode = new PerformanceMode { Device = device };
                    if (!DataGet(ref performanceMode))
                    {
                        _logger.Error("Set Performance mode: Failed to get performance from data.");
                        continue;
                    }

                    performanceMode.Mode = item.Mode;
                    // success is overwritten for each device, so the result is the outcome for the
                    // last device whose record was read. An empty list, or every read failing,
                    // leaves it false.
                    success = DataSet(performanceMode);

                }
            }
            return success;
        }

        /// <summary>
        /// Public pass-throughs to the protected device and data writes, bypassing the power-state
        /// handling.
        /// </summary>
        public bool DeviceSetExt(PerformanceMode item)
        {
            return DeviceSet(item);
        }

        public bool DataSetExt(PerformanceMode item)
        {
            return DataSet(item);
        }

        /// <summary>
        /// Exposes the resolvers held by the base class; the device resolver may be null, as
        /// DeviceSet checks.
        /// </summary>
        public IDataFeatureResolver<PerformanceMode> GetDataResolver()
        {
            return _dataResolver;
        }

        public IDeviceFeatureResolver<PerformanceMode> GetDeviceResolver()
        {
            return _deviceResolver;
        }

        /// <summary>
        /// Copies the cached default, min and max RPM of all five mode settings into item, building
        /// the cache first through the Device overload. That call's result is not checked. If the
        /// cache is still null, item is left unchanged and true is still returned. Only a missing
        /// resolver gives false.
        /// </summary>
        public bool GetManualFanSpeedRange(ref PerformanceMode item)
        {
            if (_sfPerformanceResolver == null)
            {
                _logger.Error("_performanceModeResolver is null.");
                return false;
            }

            if (_deviceResolver == null)
            {
                _logger.Error("_performanceModeResolver is null.");
                return false;
            }

            GetManualFanSpeedRange(item.Device);
            if (_perfModeCache != null)
            {
                item.BalancedSetting.FanRPMDefault = _perfModeCache.BalancedSetting.FanRPMDefault;
                item.BalancedSetting.FanMax = _perfModeCache.BalancedSetting.FanMax;
                item.BalancedSetting.FanMin = _perfModeCache.BalancedSetting.FanMin;
                item.UltrabookSetting.FanRPMDefault = _perfModeCache.UltrabookSetting.FanRPMDefault;
                item.UltrabookSetting.FanMax = _perfModeCache.UltrabookSetting.FanMax;
                item.UltrabookSetting.FanMin = _perfModeCache.UltrabookSetting.FanMin;
                item.GamingSetting.FanRPMDefault = _perfModeCache.GamingSetting.FanRPMDefault;
                item.GamingSetting.FanMax = _perfModeCache.GamingSetting.FanMax;
                item.GamingSetting.FanMin = _perfModeCache.GamingSetting.FanMin;
                item.ProductivitySetting.FanRPMDefault = _perfModeCache.ProductivitySetting.FanRPMDefault;
                item.ProductivitySetting.FanMax = _perfModeCache.ProductivitySetting.FanMax;
                item.ProductivitySetting.FanMin = _perfModeCache.ProductivitySetting.FanMin;
                item.CustomSetting.FanRPMDefault = _perfModeCache.CustomSetting.FanRPMDefault;
                item.CustomSetting.FanMax = _perfModeCache.CustomSetting.FanMax;
                item.CustomSetting.FanMin = _perfModeCache.CustomSetting.FanMin;

            }

            return true;
        }

        /// <summary>
        /// Builds the cache only on the first call. It reads the current fan mode through the
        /// wrapper, queries the range for each mode, then writes the earlier fan mode back. Once
        /// the cache exists, later calls return true at once. Without a wrapper the mode read is
        /// skipped and nothing is restored.
        /// </summary>
        public bool GetManualFanSpeedRange(Device device)
        {
            if (_sfPerformanceResolver == null)
            {
                _logger.Error("_sfPerformanceResolver is null.");
                return false;
            }

            if (_deviceResolver == null)
            {
                _logger.Error("_performanceModeResolver is null.");
                return false;
            }

            if (_perfModeCache == null)
            {
                bool isModeAuto = false;
                bool isModeManual = false;

                var prevFanModeValue = new RzCtlMW.mcMode();
                var prevManualFanModeValue = new RzCtlMW.mcManualFanMode();
                if (_rzCtlMW != null)
                {
                    // The automatic fan mode is read first, and the manual mode only if that read
                    // fails, so at most one of the two flags is set.
                    bool isGetSuccess = _rzCtlMW.GetParamValue(RzCtlMW.eParam.eParam_DeviceConfig_FanMode, ref prevFanModeValue);
                    if (isGetSuccess)
                    {
                        _logger.Error(string.Format("Current is auto mode - {0}", prevFanModeValue.mode));
                        isModeAuto = true;
                    }
                    else
                    {
                        isGetSuccess = _rzCtlMW.GetParamValue(RzCtlMW.eParam.eParam_DeviceConfig_ManualFanMode, ref prevManualFanModeValue);
                        _logger.Error(string.Format("Read manual fan mode - result {0}", isGetSuccess));
                        if (isGetSuccess)
                        {
                            _logger.Error(string.Format("Current is manual mode - {0} - {1}", prevManualFanModeValue.fanMode, prevManualFanModeValue.fanSpeed));
                            isModeManual = true;
                        }
                    }
                }
                // These are reused across all five queries. A failed query can leave earlier
                // values here, but values reach the cache only when the query succeeds.
                var defaultRPM = 0;
                var maxFanRPM = 0;
                var minFanRPM = 0;

                /*
                    Determine Manual Fan RPM Value and Manual Fan RPM Range
                 */
                _perfModeCache = new PerformanceMode { Device = device };

                // Mode tells the resolver which mode's range to return. It changes before each
                // query and is left as Performance.
                _perfModeCache.Mode = PerformanceModeType.Balanced;
                if (_sfPerformanceResolver.GetManualFanSpeedRange(_perfModeCache.Device, _perfModeCache, ref defaultRPM, ref maxFanRPM, ref minFanRPM))
                {
                    _perfModeCache.BalancedSetting.FanMax = (uint)maxFanRPM;
                    _perfModeCache.BalancedSetting.FanMin = (uint)minFanRPM;
                    _perfModeCache.BalancedSetting.FanRPMDefault = (uint)defaultRPM;
                }
                else
                {
                    _logger.Error(string.Format("Unable to GetManualFanSpeedRange for {0}", _perfModeCache.Mode));
                }

                _perfModeCache.Mode = PerformanceModeType.Ultrabook;
                if (_sfPerformanceResolver.GetManualFanSpeedRange(_perfModeCache.Device, _perfModeCache, ref defaultRPM, ref maxFanRPM, ref minFanRPM))
                {
                    _perfModeCache.UltrabookSetting.FanMax = (uint)maxFanRPM;
                    _perfModeCache.UltrabookSetting.FanMin = (uint)minFanRPM;
                    _perfModeCache.UltrabookSetting.FanRPMDefault = (uint)defaultRPM;
                }
                else
                {
                    _logger.Error(string.Format("Unable to GetManualFanSpeedRange for {0}", _perfModeCache.Mode));
                }

                _perfModeCache.Mode = PerformanceModeType.Gaming;
                if (_sfPerformanceResolver.GetManualFanSpeedRange(_perfModeCache.Device, _perfModeCache, ref defaultRPM, ref maxFanRPM, ref minFanRPM))
                {
                    _perfModeCache.GamingSetting.FanMax = (uint)maxFanRPM;
                    _perfModeCache.GamingSetting.FanMin = (uint)minFanRPM;
                    _perfModeCache.GamingSetting.FanRPMDefault = (uint)defaultRPM;
                }
                else
                {
                    _logger.Error(string.Format("Unable to GetManualFanSpeedRange for {0}", _perfModeCache.Mode));
                }

                _perfModeCache.Mode = PerformanceModeType.Productivity;
                if (_sfPerformanceResolver.GetManualFanSpeedRange(_perfModeCache.Device, _perfModeCache, ref defaultRPM, ref maxFanRPM, ref minFanRPM))
                {
                    _perfModeCache.ProductivitySetting.FanMax = (uint)maxFanRPM;
                    _perfModeCache.ProductivitySetting.FanMin = (uint)minFanRPM;
                    _perfModeCache.ProductivitySetting.FanRPMDefault = (uint)defaultRPM;
                }
                else
                {
                    _logger.Error(string.Format("Unable to GetManualFanSpeedRange for {0}", _perfModeCache.Mode));
                }

                // The Performance query fills CustomSetting; there is no separate performance
                // setting in the cache.
                _perfModeCache.Mode = PerformanceModeType.Performance;
                if (_sfPerformanceResolver.GetManualFanSpeedRange(_perfModeCache.Device, _perfModeCache, ref defaultRPM, ref maxFanRPM, ref minFanRPM))
                {
                    _perfModeCache.CustomSetting.FanMax = (uint)maxFanRPM;
                    _perfModeCache.CustomSetting.FanMin = (uint)minFanRPM;
                    _perfModeCache.CustomSetting.FanRPMDefault = (uint)defaultRPM;
                }
                else
                {
                    _logger.Error(string.Format("Unable to GetManualFanSpeedRange for {0}", _perfModeCache.Mode));
                }

                /*
                    If was previously in manual, revert it back to manual
                    If was previously in auto, revert it back to auto
                 */
                if (isModeAuto)
                {
                    // Writes back the auto fan mode read earlier. A failed write is logged and the
                    // method still returns true.
                    bool isSetSuccess = _rzCtlMW.SetParamValue(RzCtlMW.eParam.eParam_DeviceConfig_FanMode, ref prevFanModeValue);
                    if (!isSetSuccess)
                    {
                        _logger.Error(string.Format("Failed to set using eParam_DeviceConfig_FanMode: {0}", prevFanModeValue.mode));
                    }
                }
                else
                if (isModeManual)
                {
                    // Writes back the manual fan mode and speed read earlier.
                    bool isSetSuccess = _rzCtlMW.SetParamValue(RzCtlMW.eParam.eParam_DeviceConfig_ManualFanMode, ref prevManualFanModeValue);
                    if (!isSetSuccess)
                    {
                        _logger.Error(string.Format("Failed to set using eParam_DeviceConfig_ManualFanMode: {0} - {1}", prevManualFanModeValue.fanMode, prevManualFanModeValue.fanSpeed));
                    }
                }

            }

            return true;
        }

        /// <summary>
        /// Brings a profile's stored performance mode up to date with the device's fan ranges, then
        /// applies it. The stored record is read, and ranges are fetched when that read works.
        /// Mismatched range fields are overwritten, and RPM defaults are applied for a new profile.
        /// The record is saved if anything changed, and the device is written according to
        /// systemPowerStatus.
        /// </summary>
        public void ProcessPerformanceMode(Device device, bool isNewProfile, Profile profile, PowerStatusEnum systemPowerStatus)
        {
            var performanceModeActive = new PerformanceMode { Device = device, Profile = profile };
            var performanceModeActiveFanRange = new PerformanceMode { Device = device, Profile = profile };

            // The range object is filled only when the stored read succeeds; otherwise both
            // objects keep the values they were created with.
            if (Get(ref performanceModeActive))
            {
                GetManualFanSpeedRange(ref performanceModeActiveFanRange);
            }
            bool isSaveToData = false;
            // Any difference in the fifteen range fields (default, min and max for each of five
            // modes) replaces all fifteen with the device values. For example, a stored Gaming
            // FanMax of 4000 against a device value of 4500 rewrites every range field and marks
            // the record for saving.
            if (performanceModeActive.BalancedSetting.FanRPMDefault != performanceModeActiveFanRange.BalancedSetting.FanRPMDefault ||
                performanceModeActive.BalancedSetting.FanMin != performanceModeActiveFanRange.BalancedSetting.FanMin ||
                performanceModeActive.BalancedSetting.FanMax != performanceModeActiveFanRange.BalancedSetting.FanMax ||
                performanceModeActive.UltrabookSetting.FanRPMDefault != performanceModeActiveFanRange.UltrabookSetting.FanRPMDefault ||
                performanceModeActive.UltrabookSetting.FanMin != performanceModeActiveFanRange.UltrabookSetting.FanMin ||
                performanceModeActive.UltrabookSetting.FanMax != performanceModeActiveFanRange.UltrabookSetting.FanMax ||
                performanceModeActive.GamingSetting.FanRPMDefault != performanceModeActiveFanRange.GamingSetting.FanRPMDefault ||
                performanceModeActive.GamingSetting.FanMin != performanceModeActiveFanRange.GamingSetting.FanMin ||
                performanceModeActive.GamingSetting.FanMax != performanceModeActiveFanRange.GamingSetting.FanMax ||
                performanceModeActive.ProductivitySetting.FanRPMDefault != performanceModeActiveFanRange.ProductivitySetting.FanRPMDefault ||
                performanceModeActive.ProductivitySetting.FanMin != performanceModeActiveFanRange.ProductivitySetting.FanMin ||
                performanceModeActive.ProductivitySetting.FanMax != performanceModeActiveFanRange.ProductivitySetting.FanMax ||
                performanceModeActive.CustomSetting.FanRPMDefault != performanceModeActiveFanRange.CustomSetting.FanRPMDefault ||
                performanceModeActive.CustomSetting.FanMin != performanceModeActiveFanRange.CustomSetting.FanMin ||
                performanceModeActive.CustomSetting.FanMax != performanceModeActiveFanRange.CustomSetting.FanMax)
            {
                performanceModeActive.BalancedSetting.FanRPMDefault = performanceModeActiveFanRange.BalancedSetting.FanRPMDefault;
                performanceModeActive.BalancedSetting.FanMin = performanceModeActiveFanRange.BalancedSetting.FanMin;
                performanceModeActive.BalancedSetting.FanMax = performanceModeActiveFanRange.BalancedSetting.FanMax;
                performanceModeActive.UltrabookSetting.FanRPMDefault = performanceModeActiveFanRange.UltrabookSetting.FanRPMDefault;
                performanceModeActive.UltrabookSetting.FanMin = performanceModeActiveFanRange.UltrabookSetting.FanMin;
                performanceModeActive.UltrabookSetting.FanMax = performanceModeActiveFanRange.UltrabookSetting.FanMax;
                performanceModeActive.GamingSetting.FanRPMDefault = performanceModeActiveFanRange.GamingSetting.FanRPMDefault;
                performanceModeActive.GamingSetting.FanMin = performanceModeActiveFanRange.GamingSetting.FanMin;
                performanceModeActive.GamingSetting.FanMax = performanceModeActiveFanRange.GamingSetting.FanMax;
                performanceModeActive.ProductivitySetting.FanRPMDefault = performanceModeActiveFanRange.ProductivitySetting.FanRPMDefault;
                performanceModeActive.ProductivitySetting.FanMin = performanceModeActiveFanRange.ProductivitySetting.FanMin;
                performanceModeActive.ProductivitySetting.FanMax = performanceModeActiveFanRange.ProductivitySetting.FanMax;
                performanceModeActive.CustomSetting.FanRPMDefault = performanceModeActiveFanRange.CustomSetting.FanRPMDefault;
                performanceModeActive.CustomSetting.FanMin = performanceModeActiveFanRange.CustomSetting.FanMin;
                performanceModeActive.CustomSetting.FanMax = performanceModeActiveFanRange.CustomSetting.FanMax;
                isSaveToData = true;
                _logger.Info(string.Format("SetActiveProfileToDevice: Overwrite PerformanceMode defaults [Balanced - {0}] [Ultrabook - {1}] [Gaming - {2}] [Productivity - {3}] [Custom - {4}]",
                                                                            performanceModeActiveFanRange.BalancedSetting.FanRPMDefault,
                                                                            performanceModeActiveFanRange.UltrabookSetting.FanRPMDefault,
                                                                            performanceModeActiveFanRange.GamingSetting.FanRPMDefault,
                                                                            performanceModeActiveFanRange.ProductivitySetting.FanRPMDefault,
                                                                            performanceModeActiveFanRange.CustomSetting.FanRPMDefault));
                _logger.Info(string.Format("SetActiveProfileToDevice: Overwrite PerformanceMode min [Balanced - {0}] [Ultrabook - {1}] [Gaming - {2}] [Productivity - {3}] [Custom - {4}]",
                                                                           performanceModeActiveFanRange.BalancedSetting.FanMin,
                                                                           performanceModeActiveFanRange.UltrabookSetting.FanMin,
                                                                           performanceModeActiveFanRange.GamingSetting.FanMin,
                                                                           performanceModeActiveFanRange.ProductivitySetting.FanMin,
                                                                           performanceModeActiveFanRange.CustomSetting.FanMin));
                _logger.Info(string.Format("SetActiveProfileToDevice: Overwrite PerformanceMode max [Balanced - {0}] [Ultrabook - {1}] [Gaming - {2}] [Productivity - {3}] [Custom - {4}]",
                                                                            performanceModeActiveFanRange.BalancedSetting.FanMax,
                                                                            performanceModeActiveFanRange.UltrabookSetting.FanMax,
                                                                            performanceModeActiveFanRange.GamingSetting.FanMax,
                                                                            performanceModeActiveFanRange.ProductivitySetting.FanMax,
                                                                            performanceModeActiveFanRange.CustomSetting.FanMax));
            }

            // A new profile starts each mode's current FanRPM at the device default, so it is
            // saved even when the ranges already matched.
            if (isNewProfile)            
            {
                performanceModeActive.BalancedSetting.FanRPM = performanceModeActiveFanRange.BalancedSetting.FanRPMDefault;    
                performanceModeActive.UltrabookSetting.FanRPM = performanceModeActiveFanRange.UltrabookSetting.FanRPMDefault;
                performanceModeActive.GamingSetting.FanRPM = performanceModeActiveFanRange.GamingSetting.FanRPMDefault;
                performanceModeActive.ProductivitySetting.FanRPM = performanceModeActiveFanRange.ProductivitySetting.FanRPMDefault;
                performanceModeActive.CustomSetting.FanRPM = performanceModeActiveFanRange.CustomSetting.FanRPMDefault;

                isSaveToData = true;
            }

            if (isSaveToData)
            {
                // Data is saved before any device write, so the stored record updates even if the
                // device write below fails.
                if (!DataSet(performanceModeActive))
                {
                    _logger.Error("Failed to save active performance mode.");
                }
            }



            // Online, the stored mode goes to the device as it is. For Performance mode, the
            // profile's stored wattage is read and sent too. Every other power status takes the
            // else branch.
            if (systemPowerStatus == PowerStatusEnum.Online)
            {

                // Set to devices or data based on system state for performance mode
                if (!DeviceSet(performanceModeActive))
                {
                    _logger.Error("Failed to set active performance mode.");
                }

                if (performanceModeActive.Mode == PerformanceModeType.Performance)
                {
                    if (_featureManager.HasFeature(device, Wattage._id))
                    {
                        var wattage = new Wattage { Device = device, Profile = profile };
                        // Set to device
                        if (!_wattageFeature.Get(ref wattage) || !_wattageFeature.DeviceSetMw(wattage))
                        {
                            _logger.Error("Failed to set active wattage.");
                            return;
                        }
                    }
                }

            }
            else
            {
                // Setting the device using mw as is, restore will set to the profile settings.
                if (performanceModeActive.Mode == PerformanceModeType.Performance)
                {
                    if (!DeviceSet(performanceModeActive))
                    {
                        _logger.Error("Failed to set active performance mode.");
                    }
                    if (_featureManager.HasFeature(device, Wattage._id))
                    {
                        // CPU and GPU wattage are forced to Recommended instead of the profile's
                        // stored values.
                        var wattageObject = new Wattage { Device = device, CPUWattageMode = WattageMode.Recommended, GPUWattageMode = WattageMode.Recommended };
                        // Set to device
                        if (!_wattageFeature.DeviceSetMw(wattageObject))
                        {
                            _logger.Error("Failed to set wattage to device.");
                            return;
                        }
                    }
                }
                else
                {
                    // Ultrabook is sent as a new Ultrabook object with Auto = 1, and every other
                    // mode as Balanced with Auto = 1. Only Device, Mode and Auto are set, so the
                    // stored profile's values are not sent.
                    if (performanceModeActive.Mode == PerformanceModeType.Ultrabook)
                    {
                        var ultrabookMode = new PerformanceMode { Device = device, Mode = PerformanceModeType.Ultrabook };
                        ultrabookMode.UltrabookSetting.Auto = 1;
                        if (!DeviceSet(ultrabookMode))
                        {
                            _logger.Error("Profile to device: Failed to set performance low power mode auto to device.");
                            return;
                        }
                    }
                    else
                    {
                        var balancedPerformanceMode = new PerformanceMode { Device = device, Mode = PerformanceModeType.Balanced };
                        balancedPerformanceMode.BalancedSetting.Auto = 1;
                        if (!DeviceSet(balancedPerformanceMode))
                        {
                            _logger.Error("Failed to set performance bal auto to device.");
                        }
                    }

                }
            }
        }

        protected override void SetProfile(ref PerformanceMode item, Profile profile)
        {
            item.Profile = profile;
        }

        /// <summary>
        /// Sets up the wrapper that the fan range query uses to read and restore the fan mode;
        /// without it, that step is skipped.
        /// </summary>
        public bool Init(Device device)
        {
            return InitMwWrapper(device);
        }

        /// <summary>
        /// Disposes the wrapper only if it belongs to this device.
        /// </summary>
        public void Deinit(Device device)
        {
            DeinitMwWrapper(device);
        }
    }
}
