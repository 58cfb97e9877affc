/*
 * Exposes adapter power as a read-only Charger feature. Get copies the values cached by an
 * AdapterPowerFeature that is supplied through the SetAdapterPowerFeature setter; Add, Delete and
 * Set throw NotSupportedException. DeviceGet can read the managed wrapper directly, but the public
 * Get does not call it.
 */
using System;
using Contract.System.ChargerLib;
using Common.Internal;
using Contract.Common;
using Contract.System.PerformanceModeLib;
using Common.Extensions;
using RzCtlMW;

namespace Configurator.Features
{
    public class ChargerFeature : ConfiguratorFeature<Charger, IDeviceFeatureResolver<Charger>, IDataFeatureResolver<Charger>>
    {
        #region Variable
        /// <summary>
        /// Stays null until SetAdapterPowerFeature is assigned; Get returns false until then.
        /// </summary>
        private AdapterPowerFeature _adapterPowerFeature = null;
        #endregion Variable


        /// <summary>
        /// Uses the resolver-less base constructor, so both resolvers are null and the base
        /// resolver paths would fail.
        /// </summary>
        public ChargerFeature(IDeviceInstance device, ITextLogger logger) : base(Charger._id, Charger._name, device, logger)
        {
            
        }

        public AdapterPowerFeature SetAdapterPowerFeature
        {
            set { _adapterPowerFeature = value; }
        }
        
        public override bool Add(ref Charger item)
        {
            throw new NotSupportedException();
        }

        public override bool Delete(Charger item)
        {
            throw new NotSupportedException();
        }

        public override bool Get(ref Charger item)
        {
            return DataGet(ref item);
        }

        /// <summary>
        /// Overrides the base so that no data resolver is used. Nothing is read from hardware here,
        /// so values are as current as the AdapterPowerFeature's last read. Example: a cached flag
        /// of 1 gives isLowWattage true, and 0 gives false.
        /// </summary>
        protected override bool DataGet(ref Charger item)
        {
            if (_adapterPowerFeature == null)
            {
                _logger.Error("data _gamingModeResolver is null");
                return false;
            }
            item.CurrentWattage = _adapterPowerFeature.m_currentWattage;
            item.RecommendedWattage = _adapterPowerFeature.m_recommendedWattage;
            item.isLowWattage = _adapterPowerFeature.m_isLowWattage != 0;
            return true;
        }

        public override bool Set(Charger item)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// On a failed read the item is left unchanged and false is returned. The wrapper is null
        /// until Init succeeds.
        /// </summary>
        protected override bool DeviceGet(ref Charger item)
        {
            // Managed Wrapper
            if (_rzCtlMW == null)
            {
                _logger.Error($"Device Managed wrapper is null.");
                return false;
            }

            // Managed Wrapper
            object buflevel = new mcAdapterLevel();
            bool res = _rzCtlMW.GetParamValue("DeviceConfig_AdapterLevel", ref buflevel);
            if (res == false)
            {
                _logger.Error("Error in GetFromMWWrapper for device: {0}", item.Device);
            }
            else
            {
                item.isLowWattage = ((mcAdapterLevel)buflevel).isLowPower != 0;
                item.CurrentWattage = ((mcAdapterLevel)buflevel).currentWattage;
                item.RecommendedWattage = ((mcAdapterLevel)buflevel).recommendedWattage;
            }
            return res;
        }
        #region MW
        /// <summary>
        /// The base creates the wrapper only when none exists, so repeated calls reuse it.
        /// </summary>
        public bool Init(Device device)
        {
             return InitMwWrapper(device);
        }

        public void Deinit(Device device)
        {
            DeinitMwWrapper(device);
        }
        #endregion MW
    }
}
