/*
 * Reads firmware fan-speed ranges for five performance modes and reports whether firmware has
 * forced the fan into automatic control. It uses a resolver picked by product id together with the
 * _rzCtlMW connection set up by the base class. GetManualFanSpeedRange fills _perfModeCache once.
 * While it does so, it saves the current fan-mode parameter before the range queries and writes it
 * back afterwards. Init and Deinit pass the device on to the base wrapper's setup and teardown.
 */
using System.Collections.Generic;
using System.Linq;
using Contract.Common;
using SystemFeaturesLib.Callback;
using SystemFeaturesLib.Common;
using Common.Internal;
using Contract.System.PerformanceModeLib;

namespace Configurator.Features
{
    public class SFPerformanceFeature : MwWrapperCommon
    {
        private readonly ISFPerformanceResolver _sfPerformanceResolver;
        private readonly PerformanceModeFeature _performanceModeFeature;

        /// <summary>
        /// Null until the first call that passes the null checks; after that it is never refreshed,
        /// even when a different device is passed in.
        /// </summary>
        private PerformanceMode _perfModeCache;

        public SFPerformanceFeature(IDeviceInstance device, ITextLogger logger, IEnumerable<ISFPerformanceResolver> sfPerformanceResolvers, PerformanceModeFeature performanceModeFeature)
            : base(logger)
        {
            // A resolver whose Id matches the device's Product_ID wins, then one with Id 0. If
            // neither exists the field stays null, and both query methods log and return false.
            var selectedResolver = sfPerformanceResolvers.FirstOrDefault(resolver => resolver.Id == device.Product_ID);
            if (selectedResolver == null)
            {
                selectedResolver = sfPerformanceResolvers.FirstOrDefault(resolver => resolver.Id == 0);
            }
            _sfPerformanceResolver = selectedResolver;
            _performanceModeFeature = performanceModeFeature;
        }

        public bool GetManualFanSpeedRange(Device device)
        {
            if (_sfPerformanceResolver == null)
            {
                _logger.Error("_performanceModeResolver is null.");
                return false;
            }

            if (_performanceModeFeature == null)
            {
                _logger.Error("_performanceModeFeature is null.");
                return false;
            }

            // Only the first call does any querying; later calls skip straight to returning true.
            if (_perfModeCache == null)
            {
                // The current fan mode is captured before the range queries so it can be written
                // back once they finish. The auto parameter is tried first and the manual one only
                // if that read fails.
                bool deviceIsAuto = false;
                bool deviceIsManual = false;
                object modeParamsAuto = new RzCtlMW.mcMode();
                object modeParamsManual = new RzCtlMW.mcManualFanMode();
                if (_rzCtlMW != null)
                {
                    if (_rzCtlMW.GetParamValue("DeviceConfig_FanMode", ref modeParamsAuto))
                    {
                        _logger.Info(string.Format("Current is auto mode - {0}", ((RzCtlMW.mcMode) modeParamsAuto).mode));
                        deviceIsAuto = true;
                    }
                    else if (_rzCtlMW.GetParamValue("DeviceConfig_ManualFanMode", ref modeParamsManual))
                    {
                        _logger.Info(string.Format("Current is manual mode - {0} - {1}" ,
                           ((RzCtlMW.mcManualFanMode)modeParamsManual).fanMode, ((RzCtlMW.mcManualFanMode)modeParamsManual).fanSpeed));
                        deviceIsManual = true;
                    }
                }

                // The same three variables are reused for every mode. A failed query leaves that
                // mode's fields at their initial values, and the next query overwrites the
                // variables.
                var defaultGet = 0;
                var maxGet = 0;
                var minGet = 0;
                _perfModeCache = new PerformanceMode
                {
                    Device = device
                };

                // Mode is set before each query so the resolver answers for that mode. When the
                // sequence ends, the cache's Mode is left at Custom.
                _perfModeCache.Mode = PerformanceModeType.Balanced;
                if (_sfPerformanceResolver.GetManualFanSpeedRange(_perfModeCache.Device, _perfModeCache, ref defaultGet, ref maxGet, ref minGet))
                {
                    // The int values are cast to uint without range checks; in an unchecked
                    // context a returned -1 becomes 4294967295.
                    _perfModeCache.BalancedSetting.FanMax = (uint)maxGet;
                    _perfModeCache.BalancedSetting.FanMin = (uint)minGet;
                    _perfModeCache.BalancedSetting.FanRPMDefault = (uint)defaultGet;
                }
                else
                {
                    _logger.Error(string.Format("Unable to GetManualFanSpeedRange for {0}", _perfModeCache.Mode));
                }
                _perfModeCache.Mode = PerformanceModeType.Ultrabook;
                if (_sfPerformanceResolver.GetManualFanSpeedRange(_perfModeCache.Device, _perfModeCache, ref defaultGet, ref maxGet, ref minGet))
                {
                    _perfModeCache.UltrabookSetting.FanMax = (uint)maxGet;
                    _perfModeCache.UltrabookSetting.FanMin = (uint)minGet;
                    _perfModeCache.UltrabookSetting.FanRPMDefault = (uint)defaultGet;
                }
                else
                {
                    _logger.Error(string.Format("Unable to GetManualFanSpeedRange for {0}", _perfModeCache.Mode));
                }
                _perfModeCache.Mode = PerformanceModeType.Gaming;
                if (_sfPerformanceResolver.GetManualFanSpeedRange(_perfModeCache.Device, _perfModeCache, ref defaultGet, ref maxGet, ref minGet))
                {
                    _perfModeCache.GamingSetting.FanMax = (uint)maxGet;
                    _perfModeCache.GamingSetting.FanMin = (uint)minGet;
                    _perfModeCache.GamingSetting.FanRPMDefault = (uint)defaultGet;
                }
                else
                {
                    _logger.Error(string.Format("Unable to GetManualFanSpeedRange for {0}", _perfModeCache.Mode));
                }
                _perfModeCache.Mode = PerformanceModeType.Productivity;
                if (_sfPerformanceResolver.GetManualFanSpeedRange(_perfModeCache.Device, _perfModeCache, ref defaultGet, ref maxGet, ref minGet))
                {
                    _perfModeCache.ProductivitySetting.FanMax = (uint)maxGet;
                    _perfModeCache.ProductivitySetting.FanMin = (uint)minGet;
                    _perfModeCache.ProductivitySetting.FanRPMDefault = (uint)defaultGet;
                }
                else
                {
                    _logger.Error(string.Format("Unable to GetManualFanSpeedRange for {0}", _perfModeCache.Mode));
                }

                _perfModeCache.Mode = PerformanceModeType.Custom;
                if (_sfPerformanceResolver.GetManualFanSpeedRange(_perfModeCache.Device, _perfModeCache, ref defaultGet, ref maxGet, ref minGet))
                {
                    _perfModeCache.CustomSetting.FanMax = (uint)maxGet;
                    _perfModeCache.CustomSetting.FanMin = (uint)minGet;
                    _perfModeCache.CustomSetting.FanRPMDefault = (uint)defaultGet;
                }
                else
                {
                    _logger.Error(string.Format("Unable to GetManualFanSpeedRange for {0}", _perfModeCache.Mode));
                }
                // Writes back whichever fan mode was read at the start; if neither read succeeded,
                // or _rzCtlMW was null, nothing is written back.
                if (deviceIsAuto)
                {
                    if (!_rzCtlMW.SetParamValue("DeviceConfig_FanMode", ref modeParamsAuto))
                    {
                        _logger.Error(string.Format("Failed to set using eParam_DeviceConfig_FanMode: {0}",
                            ((RzCtlMW.mcMode)modeParamsAuto).mode));
                    }
                }
                else if (deviceIsManual)
                {
                    if (!_rzCtlMW.SetParamValue("DeviceConfig_ManualFanMode", ref modeParamsManual))
                    {
                        _logger.Error(string.Format("Failed to set using eParam_DeviceConfig_ManualFanMode: {0} - {1}",
                            ((RzCtlMW.mcManualFanMode)modeParamsManual).fanMode, ((RzCtlMW.mcManualFanMode)modeParamsManual).fanSpeed));
                    }
                }
            }


            // True even when some or all mode queries failed; false only when the resolver or the
            // performance feature is missing.
            return true;
        }

        /// <summary>
        /// Reads the current mode from the device, because the fan control type is requested for
        /// that record's Device. The result is GetFanControlType's return value, or false when a
        /// dependency is missing or the device read fails.
        /// </summary>
        public bool DoCheckSystemFanControl(ISFFanForcedAutoCallback sfFanForcedAutoCallback)
        {
            var result = false;

            if (_sfPerformanceResolver != null)
            {
                if (_performanceModeFeature != null)
                {
                    // In order to get fan control type need the current performance mode
                    // get current performance mode from device
                    var performanceModeItem = new PerformanceMode();
                    if (_performanceModeFeature.DeviceGetExt(ref performanceModeItem))
                    {
                        // This means fan is in auto mode forced by firmware
                        // because of some thermal issue.
                        var fanIsAutoForcedByFirmware = false;
                        byte fanControlType = 0;
                        // Get fan control type, whether fan control is chip control or OS control
                        result = _sfPerformanceResolver.GetFanControlType(performanceModeItem.Device, ref fanControlType);
                        // Is "eFanControlAutoForce"
                        if (fanControlType == 2)
                        {
                            fanIsAutoForcedByFirmware = true;
                            _logger.Debug("Fan control type is set to: Auto Force.");
                        }
                        else
                        {
                            _logger.Debug("Fan control type is set to: NOT Auto Force.");
                        }

                        // Dispatch event from configurator to sysfeature plugin
                        if (sfFanForcedAutoCallback != null)
                        {
                            sfFanForcedAutoCallback.FanForcedAutoChangedSR(performanceModeItem.Device.Handle, fanIsAutoForcedByFirmware);
                        }
                        else
                        {
                            _logger.Error("_sfFanForcedAutoCallback is null");
                        }
                    }
                }
                else
                {
                    _logger.Error("_performanceModeFeature is null.");
                }
            }
            else
            {
                _logger.Error("_sfPerformanceResolver is null.");
            }

            return result;
        }

        /// <summary>
        /// Init and Deinit only pass the device on to the base wrapper's setup and teardown.
        /// </summary>
        public bool Init(Device device)
        {
            return InitMwWrapper(device);
        }

        public void Deinit(Device device)
        {
            DeinitMwWrapper(device);
        }

    }
}
