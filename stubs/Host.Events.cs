// Stand-ins for the host's game manager, its accounts service (a sign-in stand-in: a user
// "logs in" by name, nothing is checked), its mappings checker and its mapping callback
// manager.
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Internal;
using Common.MappingsValidatorLib;
using Contract.Central;
using Contract.Common;
using Contract.MappingsLib;

namespace Common.GameManager
{
    public class GameManager : IGameManager
    {
        private bool _running;

        public event Action GameStartedEvent;
        public event Action GameStoppedEvent;

        public bool IsGameRunning()
        {
            return _running;
        }

        /// <summary>Raises the start or stop event with the given running state.</summary>
        public void Raise(bool started, bool running)
        {
            _running = running;
            (started ? GameStartedEvent : GameStoppedEvent)?.Invoke();
        }
    }
}

namespace Common.IxtelinCentral.Accounts
{
    public class Accounts : IAccounts
    {
        public string UserName { get; private set; }

        public event Action<LoginAccountsEventArgs> LoginComplete;
        public event Action<UserSettingsChangedEnum> OnPostLoadUserSettings;

        public bool IsLoggedInUser(bool refresh)
        {
            return UserName != null;
        }

        public void LogIn(string userName)
        {
            UserName = userName;
            LoginComplete?.Invoke(new LoginAccountsEventArgs { UserName = userName });
        }

        public void LoadUserSettings(UserSettingsChangedEnum reason)
        {
            OnPostLoadUserSettings?.Invoke(reason);
        }
    }
}

namespace Common.MappingsLib
{
    /// <summary>
    /// Keeps the mappings the host's validator accepts and drops the ones it rejects; mappings it
    /// says to ignore stay as they are. False means the list was changed.
    /// </summary>
    public class MappingsChecker : IMappingsChecker
    {
        private readonly IMappingsValidator _validator;

        public MappingsChecker(IMappingsValidator validator)
        {
            _validator = validator;
        }

        public event Action<long> MappingsUpdatedEvent;

        public bool ValidateMappings(Device device, ref List<Mapping> mappings, List<Mapping> defaultMappings)
        {
            if (mappings == null)
            {
                return true;
            }
            var kept = mappings.Where(m => _validator.ToIgnore(m) || _validator.IsValid(m)).ToList();
            var unchanged = kept.Count == mappings.Count;
            mappings = kept;
            return unchanged;
        }

        public void RaiseMappingsUpdated(long handle)
        {
            MappingsUpdatedEvent?.Invoke(handle);
        }
    }
}

namespace Common.DeviceCallbacks
{
    /// <summary>Registers the key callbacks that the device's mappings need; keeps the last set.</summary>
    public class MappingCallbackManager : IMappingCallbackManager
    {
        private readonly ITextLogger _logger;

        public MappingCallbackManager(ITextLogger logger)
        {
            _logger = logger;
        }

        public List<Mapping> Registered { get; private set; } = new List<Mapping>();

        public void Register(List<Mapping> mappings)
        {
            Registered = MemoryStore.Copy(mappings) ?? new List<Mapping>();
            _logger.Info("Mapping callbacks registered: {0}", Registered.Count);
        }
    }
}
