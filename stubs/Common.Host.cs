// Stand-in for the host's service contracts (Common.Configurator, Common.ProfileLib,
// Common.DeviceDetection, Common.GameManager, Common.Host, Common.DeviceCallbacks,
// Common.IxtelinCentral.Accounts, Contract.Central). Written from how src/ calls them.
using System;
using System.Collections.Generic;
using Common.Internal;
using Contract.Common;
using Contract.MappingsLib;

namespace Common.Configurator
{
    public interface IConfiguratorCommand<TFeature, TResult>
    {
        string Error { get; }
        bool CanExecute(BaseConfigurator configurator);
        void Execute(IFeatureResolver<TFeature> resolver);
    }

    public interface IConfiguratorFeatures
    {
        IDeviceInstance DeviceInstance { get; }
        IEnumerable<Guid> Features { get; }
    }

    public interface IConfiguratorImpl
    {
    }

    public interface IFeatureManager
    {
        bool HasFeature(Device device, Guid featureId);
    }
}

namespace Common.ProfileLib
{
    public interface IProfileResolver
    {
        bool Count(Device device, ref int count);
        bool GetAt(int index, ref Profile item);
        bool Rename(Profile item);
        bool Duplicate(ref Profile item);
        bool Import(ref Profile item);
    }

    public interface IDataProfileResolver : IProfileResolver, IFeatureResolver<Profile>
    {
        uint Id { get; }
    }
}

namespace Common.DeviceDetection
{
    public class ConnectedDevice
    {
        public Device Device { get; set; }
    }

    public class DeviceDetection_EventArgs : EventArgs
    {
        public Device Device { get; set; }
    }

    public interface IDeviceDetection
    {
        event Action<DeviceDetection_EventArgs> DeviceRemoved;
    }
}

namespace Common.GameManager
{
    public interface IGameManager
    {
        event Action GameStartedEvent;
        event Action GameStoppedEvent;
        bool IsGameRunning();
    }
}

namespace Common.Host
{
    public enum DisplayStatus
    {
        DISPLAY_UNKNOWN,
        DISPLAY_OFF,
        DISPLAY_ON
    }
}

namespace Common.DeviceCallbacks
{
    /// <summary>The brightness keys' event, and the call back to the UI with the new value.</summary>
    public interface IBrightnessCallback
    {
        event Action<long, int> BrightnessChangeEvent;
        void BrightnessChangeSR(long handle, uint brightness);
    }

    public interface IMappingCallbackManager
    {
        void Register(List<Mapping> mappings);
    }
}

namespace Contract.Central
{
    public class LoginAccountsEventArgs : EventArgs
    {
        public string UserName { get; set; }
    }

    public enum UserSettingsChangedEnum
    {
        Login,
        CloudReload,
        External,
        User
    }
}

namespace Common.IxtelinCentral.Accounts
{
    using Contract.Central;

    public interface IAccounts
    {
        event Action<LoginAccountsEventArgs> LoginComplete;
        event Action<UserSettingsChangedEnum> OnPostLoadUserSettings;
        bool IsLoggedInUser(bool refresh);
    }
}
