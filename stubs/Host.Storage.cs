// Stand-in for the host's storage (the data resolvers): one in-memory store of profiles and
// feature records, keyed by device and profile. A record is kept as JSON, so a caller gets a
// copy, never the stored object.
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Internal;
using Common.MappingsLib;
using Common.ProfileLib;
using Contract.Common;
using Contract.MappingsLib;
using Newtonsoft.Json;

namespace Common.Internal
{
    public class MemoryStore
    {
        private static readonly JsonSerializerSettings _settings = new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace };
        private readonly Dictionary<string, List<Profile>> _profiles = new Dictionary<string, List<Profile>>();
        private readonly Dictionary<string, Guid> _active = new Dictionary<string, Guid>();
        private readonly Dictionary<string, string> _records = new Dictionary<string, string>();
        private readonly Dictionary<string, Device> _lastDevice = new Dictionary<string, Device>();

        public object Lock { get; } = new object();

        public static string DeviceKey(Device device)
        {
            return $"{device.Vendor_ID:X4}:{device.Product_ID:X4}";
        }

        public static T Copy<T>(T item)
        {
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(item), _settings);
        }

        /// <summary>Copies source's values into target; target keeps its own Device when it has one.</summary>
        public static void CopyInto<T>(T source, T target) where T : IFeature
        {
            var device = target.Device;
            JsonConvert.PopulateObject(JsonConvert.SerializeObject(source), target, _settings);
            target.Device = device ?? target.Device;
        }

        /// <summary>A record as JSON for a log line: its own values, its profile by name, no device.</summary>
        public static string Describe(object item)
        {
            var json = Newtonsoft.Json.Linq.JToken.FromObject(item, JsonSerializer.Create(new JsonSerializerSettings { Converters = { new Newtonsoft.Json.Converters.StringEnumConverter() } }));
            foreach (var record in ((json as Newtonsoft.Json.Linq.JContainer)?.DescendantsAndSelf() ?? Enumerable.Empty<Newtonsoft.Json.Linq.JToken>()).OfType<Newtonsoft.Json.Linq.JObject>().ToList())
            {
                record.Remove("Device");
                if (record["Profile"] is Newtonsoft.Json.Linq.JObject)
                {
                    record["Profile"] = record["Profile"]["Name"];
                }
            }
            return json.ToString(Formatting.None);
        }

        public List<Profile> Profiles(Device device)
        {
            List<Profile> list;
            if (device == null)
            {
                return new List<Profile>();
            }
            if (!_profiles.TryGetValue(DeviceKey(device), out list))
            {
                list = _profiles[DeviceKey(device)] = new List<Profile>();
            }
            return list;
        }

        public Profile ActiveProfile(Device device)
        {
            Guid id;
            return device != null && _active.TryGetValue(DeviceKey(device), out id) ? Profiles(device).FirstOrDefault(p => p.Id == id) : null;
        }

        public void SetActive(Profile profile)
        {
            _active[DeviceKey(profile.Device)] = profile.Id;
        }

        public void ClearActive(Device device)
        {
            _active.Remove(DeviceKey(device));
        }

        /// <summary>
        /// The key of a feature record: its type, its device (or its profile's) and, for a feature
        /// kept per profile, its profile, the device's active one when it names none. A resolver
        /// serves one product, so a record that names no device is the one of the device last
        /// served. Null when there is no device or no such profile.
        /// </summary>
        public string RecordKey<T>(T item, out Profile profile) where T : IFeature
        {
            var property = typeof(T).GetProperty("Profile");
            profile = property == null ? null : (Profile)property.GetValue(item);
            Device device = item.Device ?? profile?.Device;
            if (device == null && !_lastDevice.TryGetValue(typeof(T).Name, out device))
            {
                return null;
            }
            _lastDevice[typeof(T).Name] = device;
            if (property != null)
            {
                var id = profile != null && profile.Id != Guid.Empty ? profile.Id : Guid.Empty;
                profile = id == Guid.Empty ? ActiveProfile(device) : Profiles(device).FirstOrDefault(p => p.Id == id);
                if (profile == null)
                {
                    return null;
                }
            }
            return $"{typeof(T).Name}|{DeviceKey(device)}|{profile?.Id}";
        }

        public bool Write<T>(T item, bool mustBeNew) where T : IFeature
        {
            lock (Lock)
            {
                Profile profile;
                var key = RecordKey(item, out profile);
                if (key == null || (mustBeNew && _records.ContainsKey(key)))
                {
                    return false;
                }
                var copy = Copy(item);
                copy.Device = copy.Device ?? profile?.Device;
                var property = typeof(T).GetProperty("Profile");
                if (property != null && ((Profile)property.GetValue(copy))?.Id != profile.Id)
                {
                    property.SetValue(copy, profile);
                }
                _records[key] = JsonConvert.SerializeObject(copy);
                return true;
            }
        }

        public bool Read<T>(T item) where T : IFeature
        {
            lock (Lock)
            {
                Profile profile;
                string json;
                var key = RecordKey(item, out profile);
                if (key == null || !_records.TryGetValue(key, out json))
                {
                    return false;
                }
                CopyInto(JsonConvert.DeserializeObject<T>(json), item);
                return true;
            }
        }

        public bool Remove<T>(T item) where T : IFeature
        {
            lock (Lock)
            {
                Profile profile;
                var key = RecordKey(item, out profile);
                return key != null && _records.Remove(key);
            }
        }

        /// <summary>Every stored record of type T of the device, in all its profiles.</summary>
        public List<T> ReadAll<T>(Device device)
        {
            lock (Lock)
            {
                var prefix = $"{typeof(T).Name}|{DeviceKey(device)}|";
                return _records.Where(r => r.Key.StartsWith(prefix)).Select(r => JsonConvert.DeserializeObject<T>(r.Value)).ToList();
            }
        }
    }

    /// <summary>
    /// Stored feature records. Add stores a new record, Set stores or replaces it, Get copies it
    /// into the caller's item, Delete removes it.
    /// </summary>
    public class DataFeatureResolver<T> : IDataFeatureResolver<T> where T : IFeature
    {
        protected readonly MemoryStore _store;

        public DataFeatureResolver(MemoryStore store)
        {
            _store = store;
        }

        public uint Id { get { return 0; } }

        public bool Add(ref T item) { return item != null && _store.Write(item, true); }
        public bool Set(T item) { return item != null && _store.Write(item, false); }
        public bool Get(ref T item) { return item != null && _store.Read(item); }
        public bool Delete(T item) { return item != null && _store.Remove(item); }
    }

    public class DataMappingsResolver : DataFeatureResolver<Mappings>, IDataMappingsResolver
    {
        public DataMappingsResolver(MemoryStore store) : base(store)
        {
        }

        /// <summary>Puts the mapping on its key in every stored profile of the device.</summary>
        public bool SetSyncActuationPoints(Mapping mapping, Device device)
        {
            lock (_store.Lock)
            {
                var all = _store.ReadAll<Mappings>(device);
                foreach (var mappings in all)
                {
                    mappings.MappingList.RemoveAll(m => m.Key == mapping.Key);
                    mappings.MappingList.Add(MemoryStore.Copy(mapping));
                    _store.Write(mappings, false);
                }
                return all.Count > 0;
            }
        }
    }

    /// <summary>
    /// Stored profiles per device. Add gives a new id and the first profile becomes active; Set
    /// makes a profile active; Duplicate stores a copy under a new id.
    /// </summary>
    public class DataProfileResolver : IDataProfileResolver
    {
        private readonly MemoryStore _store;

        public DataProfileResolver(MemoryStore store)
        {
            _store = store;
        }

        public uint Id { get { return 0; } }

        public bool Count(Device device, ref int count)
        {
            lock (_store.Lock)
            {
                if (device == null)
                {
                    return false;
                }
                count = _store.Profiles(device).Count;
                return true;
            }
        }

        public bool GetAt(int index, ref Profile item)
        {
            lock (_store.Lock)
            {
                var list = _store.Profiles(item?.Device);
                if (index < 0 || index >= list.Count)
                {
                    return false;
                }
                item = MemoryStore.Copy(list[index]);
                return true;
            }
        }

        public bool Add(ref Profile item)
        {
            return Store(ref item, Guid.NewGuid());
        }

        /// <summary>Stores an imported profile, keeping its id unless the device already has it.</summary>
        public bool Import(ref Profile item)
        {
            return Store(ref item, item == null || item.Id == Guid.Empty || Find(item) != null ? Guid.NewGuid() : item.Id);
        }

        public bool Get(ref Profile item)
        {
            lock (_store.Lock)
            {
                var active = _store.ActiveProfile(item?.Device);
                if (active == null)
                {
                    return false;
                }
                item = MemoryStore.Copy(active);
                return true;
            }
        }

        public bool Set(Profile item)
        {
            lock (_store.Lock)
            {
                var found = Find(item);
                if (found == null)
                {
                    return false;
                }
                _store.SetActive(found);
                return true;
            }
        }

        public bool Rename(Profile item)
        {
            lock (_store.Lock)
            {
                var found = Find(item);
                if (found == null || string.IsNullOrEmpty(item.Name))
                {
                    return false;
                }
                found.Name = item.Name;
                return true;
            }
        }

        public bool Duplicate(ref Profile item)
        {
            lock (_store.Lock)
            {
                var found = Find(item);
                if (found == null)
                {
                    return false;
                }
                var copy = MemoryStore.Copy(found);
                copy.Id = Guid.NewGuid();
                _store.Profiles(copy.Device).Add(copy);
                item = MemoryStore.Copy(copy);
                return true;
            }
        }

        /// <summary>Removes the profile; when it was the active one, the device has none active.</summary>
        public bool Delete(Profile item)
        {
            lock (_store.Lock)
            {
                var found = Find(item);
                if (found == null)
                {
                    return false;
                }
                if (_store.ActiveProfile(found.Device) == found)
                {
                    _store.ClearActive(found.Device);
                }
                return _store.Profiles(found.Device).Remove(found);
            }
        }

        private Profile Find(Profile item)
        {
            return item == null ? null : _store.Profiles(item.Device).FirstOrDefault(p => p.Id == item.Id);
        }

        private bool Store(ref Profile item, Guid id)
        {
            lock (_store.Lock)
            {
                if (item?.Device == null)
                {
                    return false;
                }
                var copy = MemoryStore.Copy(item);
                copy.Id = id;
                copy.Name = string.IsNullOrEmpty(copy.Name) ? $"Profile {_store.Profiles(copy.Device).Count + 1}" : copy.Name;
                _store.Profiles(copy.Device).Add(copy);
                if (_store.ActiveProfile(copy.Device) == null)
                {
                    _store.SetActive(copy);
                }
                item = MemoryStore.Copy(copy);
                return true;
            }
        }
    }
}
