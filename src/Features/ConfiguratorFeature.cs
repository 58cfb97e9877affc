/*
 * Generic base for a configurable feature of type TFeature, backed by up to two resolvers: one for
 * the device and one for stored data. Constructors pick each resolver from injected collections by
 * the device's product id, fall back to a resolver with Id 0, and for the device resolver may fall
 * back to Base_Product_ID. Protected Data* and Device* helpers wrap resolver calls with null
 * checks and logging and return false on failure; subclasses map the public Add, Delete, Get and
 * Set onto them. Profile operations build instances through overridable factory hooks and use the
 * data resolver. The managed wrapper is created by InitMwWrapper and released by DeinitMwWrapper.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Contract.Common;
using RzCtlMW;
using Common.Internal;

namespace Configurator.Features
{
    public abstract class ConfiguratorFeature<TFeature, TDeviceResolverType, TDataResolverType>
        where TFeature : IFeature, new()
        where TDeviceResolverType : class, IFeatureResolver<TFeature>
        where TDataResolverType : class, IFeatureResolver<TFeature>
    {
        protected readonly string _name;
        protected readonly Guid _featid;
        protected TDeviceResolverType _deviceResolver;
        protected TDataResolverType _dataResolver;
        protected readonly IDeviceInstance _device;
        protected readonly ITextLogger _logger;
        /// <summary>
        /// Null after every constructor; only InitMwWrapper assigns a live wrapper.
        /// </summary>
        protected RzCtl_ManagedWrapper _rzCtlMW { get; set; }
        public abstract bool Add(ref TFeature item);
        public abstract bool Delete(TFeature item);
        public abstract bool Get(ref TFeature item);
        public abstract bool Set(TFeature item);

        /// <summary>
        /// The 'as' cast yields null when the matched resolver does not implement the resolver type
        /// parameter. Only the device resolver gets the Base_Product_ID fallback; the data resolver
        /// does not.
        /// </summary>
        public ConfiguratorFeature(Guid id, string name, IDeviceInstance device, ITextLogger logger, IEnumerable<IDeviceFeatureResolver<TFeature>> deviceResolvers, IEnumerable<IDataFeatureResolver<TFeature>> dataResolvers)
        {
            _featid = id;
            _name = name;
            _device = device;
            _logger = logger;
            //try to resolve by product id first, then default resolver next
            _deviceResolver = (deviceResolvers.FirstOrDefault(resolver => resolver.Id == device.Product_ID) ?? deviceResolvers.FirstOrDefault(resolver => resolver.Id == 0)) as TDeviceResolverType;
            _dataResolver = (dataResolvers.FirstOrDefault(resolver => resolver.Id == device.Product_ID) ?? dataResolvers.FirstOrDefault(resolver => resolver.Id == 0)) as TDataResolverType;
            _rzCtlMW = null;

            //failback to base product id resolver, from here down 
            //should only be a new sku (unknown product id) for existing hw
            if (_deviceResolver == null && device.Base_Product_ID > 0)
            {
                //try to resolve by product id first, then default resolver next
                _deviceResolver = (deviceResolvers.FirstOrDefault(resolver => resolver.Id == device.Base_Product_ID) ?? deviceResolvers.FirstOrDefault(resolver => resolver.Id == 0)) as TDeviceResolverType;
            }
        }
        
        /// <summary>
        /// Data-only variant: the device resolver stays null, so the base Device* helpers return
        /// false unless overridden.
        /// </summary>
        public ConfiguratorFeature(Guid id, string name, IDeviceInstance device, ITextLogger logger, IEnumerable<IDataFeatureResolver<TFeature>> dataResolvers)
        {
            _featid = id;
            _name = name;
            _device = device;
            _logger = logger;
            _deviceResolver = default(TDeviceResolverType);
            //try to resolve by product id first, then default resolver next
            _dataResolver = (dataResolvers.FirstOrDefault(resolver => resolver.Id == device.Product_ID) ?? dataResolvers.FirstOrDefault(resolver => resolver.Id == 0)) as TDataResolverType;
            _rzCtlMW = null;
        }
        /// <summary>
        /// Device-only variant: the data resolver stays null, so the base Data* helpers and the
        /// profile operations return false.
        /// </summary>
        public ConfiguratorFeature(Guid id, string name, IDeviceInstance device, ITextLogger logger, IEnumerable<IDeviceFeatureResolver<TFeature>> deviceResolvers)
        {
            _featid = id;
            _name = name;
            _device = device;
            _logger = logger;
            //try to resolve by product id first, then default resolver next
            _deviceResolver = (deviceResolvers.FirstOrDefault(resolver => resolver.Id == device.Product_ID) ?? deviceResolvers.FirstOrDefault(resolver => resolver.Id == 0)) as TDeviceResolverType;
            _dataResolver = default(TDataResolverType);
            _rzCtlMW = null;

            //failback to base product id resolver, from here down 
            //should only be a new sku (unknown product id) for existing hw
            if (_deviceResolver == null && device.Base_Product_ID > 0)
            {
                //try to resolve by product id first, then default resolver next
                _deviceResolver = (deviceResolvers.FirstOrDefault(resolver => resolver.Id == device.Base_Product_ID) ?? deviceResolvers.FirstOrDefault(resolver => resolver.Id == 0)) as TDeviceResolverType;
            }
        }
        /// <summary>
        /// With no resolvers, every base resolver helper returns false; subclasses override the
        /// ones they use.
        /// </summary>
        public ConfiguratorFeature(Guid id, string name, IDeviceInstance device, ITextLogger logger)
        {
            _featid = id;
            _name = name;
            _device = device;
            _logger = logger;
            _deviceResolver = default(TDeviceResolverType);
            _dataResolver = default(TDataResolverType);
            _rzCtlMW = null;
        }

        protected virtual bool DataAdd(ref TFeature item)
        {
            if (_dataResolver == null)
            {
                _logger.Error("data _dataResolver is null");
                return false;
            }
                    
            if (!_dataResolver.Add(ref item))
            {
                _logger.Error("Failed to add using data _dataResolver");
                return false;
            }          
            return true;
        }

        /// <summary>
        /// The resolver null check comes first, so a null resolver returns false. A null item with
        /// a resolver present returns true without calling Delete.
        /// </summary>
        protected virtual bool DataDelete(TFeature item)
        {
            if (_dataResolver == null)
            {
                _logger.Error("data _dataResolver is null");
                return false;
            }
            if (item != null && !_dataResolver.Delete(item))
            {
                _logger.Error("Failed to delete using data _dataRateResolver");
                return false;
            }
            return true;
        }

        protected virtual bool DataGet(ref TFeature item)
        {
            if (_dataResolver == null)
            {
                _logger.Error("data _dataResolver is null");
                return false;
            }
                    
            if (!_dataResolver.Get(ref item))
            {
                _logger.Error("Failed to get using data _dataResolver");
                return false;
            }       
            return true;
        }

        /// <summary>
        /// As with DataDelete, a null item is treated as success once a resolver exists.
        /// </summary>
        protected virtual bool DataSet(TFeature item)
        {
            if (_dataResolver == null)
            {
                _logger.Error("data _dataResolver is null");
                return false;
            }
            if (item != null && !_dataResolver.Set(item))
            {
                _logger.Error(string.Format("Failed to set using data _dataResolver: {0}", item));
                return false;
            }
            return true;
        }

        /// <summary>
        /// DeviceAdd and DeviceDelete throw unless a subclass overrides them.
        /// </summary>
        protected virtual bool DeviceAdd(ref TFeature item)
        {
            throw new NotSupportedException();
        }

        protected virtual bool DeviceDelete(TFeature item)
        {
            throw new NotSupportedException();
        }

        protected virtual bool DeviceGet(ref TFeature item)
        {
            if (_deviceResolver == null)
            {
                _logger.Error("device _deviceResolver is null");
                return false;
            }
                    
            if (!_deviceResolver.Get(ref item))
            {
                _logger.Error("Failed to get device _deviceResolver");
                return false;
            }
                  
            return true;
        }

        protected virtual bool DeviceSet(TFeature item)
        {
            if (_deviceResolver == null)
            {
                _logger.Error("device _deviceResolver is null");
                return false;
            }
            if (item != null && !_deviceResolver.Set(item))
            {
                _logger.Error(string.Format("Failed to set using device _deviceResolver: {0}", item));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Loads the stored feature for the profile, renames the Profile object that the feature
        /// carries, then saves it. Returns false when the factory hook or GetProfile returns null,
        /// and both do so unless overridden.
        /// </summary>
        public bool ProfileRename(Contract.Common.Profile item)
        {
            var feature = GetNewInstanceWithProfile(item);
            if(feature == null)
            {
                _logger.Error("Feature inst is null");
                return false;
            }
            if(DataGet(ref feature))
            {
                var profile = GetProfile(feature);
                if (profile != null)
                {
                    profile.Name = item.Name;                    
                    return DataSet(feature);
                }
                _logger.Error("Profile is null");
            }
            return false;
        }

        /// <summary>
        /// ProfileAdd and ProfileImport do the same work: build an instance for the profile and add
        /// it through the data resolver. The ref item is not reassigned.
        /// </summary>
        public bool ProfileAdd(ref Contract.Common.Profile item)
        {
            var feature = GetNewInstanceWithProfile(item);
            if (feature == null)
            {
                _logger.Error("Feature inst is null");
                return false;
            }
            
            return DataAdd(ref feature);
        }

        /// <summary>
        /// Copies the stored feature into the target profile and saves it. Returns the save's
        /// result, or false when the stored feature cannot be read.
        /// </summary>
        public bool ProfileDuplicate(Contract.Common.Profile source, ref Contract.Common.Profile item)
        {
            var feature = GetNewInstanceWithProfile(source);
            if (feature == null)
            {
                _logger.Error("Feature inst is null");
                return false;
            }

            if(DataGet(ref feature))
            {
                // The base SetProfile only logs, so without an override the feature still carries
                // the source profile when DataSet writes it.
                SetProfile(ref feature, item);
                return DataSet(feature);
            }
            return false;
        }

        protected virtual void SetProfile(ref TFeature feature, Contract.Common.Profile profile)
        {
            _logger.Info("SetProfile unsupported for feature: {0}", _name);
        }

        public bool ProfileImport(ref Contract.Common.Profile item)
        {
            var feature = GetNewInstanceWithProfile(item);
            if (feature == null)
            {
                _logger.Error("Feature inst is null");
                return false;
            }
            
            return DataAdd(ref feature);
        }

        /// <summary>
        /// Reads the stored values, then pushes them to the device. Short-circuiting means
        /// DeviceSet is skipped when DataGet fails.
        /// </summary>
        public virtual bool ProfileToDevice(Contract.Common.Device device, Contract.Common.Profile profile)
        {
            var feature = GetNewInstanceWithDeviceAndProfile(device, profile);
            if (feature == null)
            {
                _logger.Error("{0} Instance is null", _name);
                return false;
            }
                    
            if(!DataGet(ref feature) || !DeviceSet(feature))
            {
                _logger.Error("Failed to set {0}", _name);
                return false;
            }
            return true;
        }

        protected virtual Contract.Common.Profile GetProfile(TFeature feature)
        {
            _logger.Info("GetProfile unsupported for feature: {0}", _name);
            return null;
        }

        /// <summary>
        /// For a class TFeature the default is null, which makes every profile operation log and
        /// return false until this is overridden.
        /// </summary>
        protected virtual TFeature GetNewInstanceWithProfile(Contract.Common.Profile profile)
        {
            _logger.Info("GetNewInstanceWithProfile unsupported for feature: {0}", _name);
            return default(TFeature);
        }

        protected virtual TFeature GetNewInstanceWithDeviceAndProfile(Contract.Common.Device device, Contract.Common.Profile profile)
        {
            _logger.Info("GetNewInstanceWithDeviceAndProfile unsupported for feature: {0}", _name);
            return default(TFeature);
        }

        #region MW
        /// <summary>
        /// Creates the wrapper only if none exists. Vendor and product ids are cast to ushort and
        /// the handle to ulong, and the binaries path has "Devices\Mw\" appended. On failure the
        /// wrapper is disposed and reset to null, so a later call tries again.
        /// </summary>
        protected bool InitMwWrapper(Contract.Common.Device device)
        {
            if (_rzCtlMW == null)
            {
                _rzCtlMW = new RzCtl_ManagedWrapper((ushort)device.Vendor_ID, (ushort)device.Product_ID, (ulong)device.Handle, Constants.RAZER_BIN + "\\" + "Devices\\Mw\\");
                if (!_rzCtlMW.Initialise())
                {
                    _logger.Error($"Initialise failed for managed wrapper: {device}");
                    _rzCtlMW.Dispose();
                    _rzCtlMW = null;
                    return false;
                }
                else
                    _logger.Info($"Initialise success for managed wrapper: {device}");
            }

            return true;
        }

        /// <summary>
        /// Disposes the wrapper only when the device's product id and handle match the wrapper's;
        /// for any other device this does nothing.
        /// </summary>
        protected void DeinitMwWrapper(Contract.Common.Device device)
        {
            if (_rzCtlMW == null)
            {
                return;
            }
            else if (device.Product_ID == _rzCtlMW.PID && device.Handle == (long)_rzCtlMW.Handle)
            {
                _logger.Info($"Disposing of the MW Wrapper instance for: {device}");
                _rzCtlMW.Dispose();
                _rzCtlMW = null;
            }
        }
        #endregion MW
    }
}
