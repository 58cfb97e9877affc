/*
 * Drives the host from a script. Main builds one Host, reads input lines, skips blank lines and
 * lines starting with #, echoes each remaining line and hands it to Run; any exception's message
 * is printed and reading carries on. Run dispatches on the first word, connecting first with
 * default values if no device is connected yet. Feature actions go through the configurator as
 * ConfiguratorCommand objects. The call and lib commands find methods by reflection on the feature
 * implementation or on a Library object. The remaining commands raise host events or set firmware
 * and power values. Invoke and Argument fill a method's parameters, host-supplied ones first and
 * the rest from a JSON array, trying overloads in turn.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Common.Configurator;
using Common.DeviceDetection;
using Common.GameManager;
using Common.Host;
using Common.Internal;
using Common.IxtelinCentral.Accounts;
using Common.MappingsLib;
using Configurator.Charlotte7;
using Contract.Central;
using Contract.Common;
using Contract.DefaultMappingsLib;
using Contract.MappingStateLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RzCtlMW;
using SystemFeaturesLib.Callback;
using SystemFeaturesLib.Common;

namespace Example
{
    /// <summary>
    /// Reads commands, one a line, from the file named on the command line (standard input
    /// without one), runs each as the host would, and prints what came back. README.md lists the
    /// commands.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Used only for method arguments. A JSON property with no matching member throws a
        /// JsonSerializationException, which Invoke counts as the overload not fitting, and it
        /// moves on. Feature records read by Item use default settings, which ignore unknown
        /// properties.
        /// </summary>
        private static readonly JsonSerializer _strict = JsonSerializer.Create(new JsonSerializerSettings { MissingMemberHandling = MissingMemberHandling.Error });
        private static Host _host;
        /// <summary>
        /// Built lazily by Lib and set back to null by Connect, so it always belongs to the device
        /// connected last.
        /// </summary>
        private static Library _library;

        public static int Main(string[] args)
        {
            // With a file argument the script is read from that file; otherwise commands come from
            // standard input, typed or piped.
            var input = args.Length > 0 ? File.OpenText(args[0]) : Console.In;
            _host = new Host();
            // Set after the host is built. Each string the device wrapper hands to Trace is
            // printed with a [DEVICE] prefix, interleaved with the command output.
            RzCtl_ManagedWrapper.Trace = written => Console.WriteLine("[DEVICE] " + written);
            Console.WriteLine($"Charlotte7 configurator loaded: {_host.Configurator.Features.Count} features");
            string line;
            // Stops at end of input. The exit code is 0 even when commands failed.
            while ((line = input.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                Console.WriteLine("> " + line);
                try
                {
                    Run(line);
                }
                catch (Exception e)
                {
                    // Methods called through reflection wrap what they throw in
                    // TargetInvocationException, so the inner exception's message is printed
                    // instead. Only one such layer is unwrapped.
                    Console.WriteLine("error: " + (e is TargetInvocationException ? e.InnerException : e).Message);
                }
            }
            return 0;
        }

        private static void Run(string line)
        {
            // The line is split twice. "Set LedBrightness {...}" gives parts[0] "Set", rest
            // "LedBrightness {...}", word[0] "LedBrightness" and json "{...}". "battery 40" gives
            // rest "40", word[0] "40" and json null.
            var parts = line.Split(new[] { ' ' }, 2);
            var rest = parts.Length > 1 ? parts[1].Trim() : "";
            var word = rest.Split(new[] { ' ' }, 2);
            var json = word.Length > 1 ? word[1].Trim() : null;
            CommandAction action;
            // connect is handled before the automatic connection below so that its own values are
            // used.
            if (parts[0] == "connect")
            {
                Connect(rest.Length > 0 ? JObject.Parse(rest) : new JObject());
                return;
            }
            // Every other command needs a device, so the first one connects with handle 1, an
            // empty SKU and edition 0.
            if (_host.Device == null)
            {
                Connect(new JObject());
            }
            // Enum.TryParse is case-sensitive here and also accepts a plain number, so a first
            // word such as 1 is taken as an action too.
            if (Enum.TryParse(parts[0], out action))
            {
                Feature(action, word[0], json);
            }
            else if (parts[0] == "call")
            {
                // Without a JSON array, only host-supplied arguments can fill the method's
                // parameters.
                Call(word[0], json == null ? new JArray() : JArray.Parse(json));
            }
            else if (parts[0] == "lib")
            {
                Lib(word[0], json == null ? new JArray() : JArray.Parse(json));
            }
            else if (parts[0] == "event")
            {
                Event(word[0], json == null ? new JObject() : JObject.Parse(json));
            }
            else if (parts[0] == "device")
            {
                // ParamType gives null for a name it does not know. Otherwise the JSON value is
                // converted to the type it returns.
                var type = RzCtl_ManagedWrapper.ParamType(word[0]);
                if (type == null || json == null)
                {
                    throw new ArgumentException($"unknown device parameter {word[0]}, or no value");
                }
                var device = _host.Device;
                // The ids are narrowed to ushort and the handle to ulong for the wrapper. A false
                // result is reported as the device not being connected.
                var ok = RzCtl_ManagedWrapper.FirmwareSet((ushort)device.Vendor_ID, (ushort)device.Product_ID, (ulong)device.Handle, word[0], JToken.Parse(json).ToObject(type));
                Console.WriteLine(ok ? "ok" : "failed: the device is not connected");
            }
            else if (parts[0] == "power")
            {
                // rest must be a PowerLineStatus name such as Online or Offline; anything else
                // makes Enum.Parse throw, and Main prints the error.
                SystemInformation.PowerStatus.PowerLineStatus = (PowerLineStatus)Enum.Parse(typeof(PowerLineStatus), rest);
                Console.WriteLine("ok: the OS reports " + SystemInformation.PowerStatus.PowerLineStatus);
            }
            else if (parts[0] == "battery")
            {
                // uint.Parse throws on text, a negative number or a value beyond uint's range. The
                // resolver is the same singleton found in the ISFPowerResolver collection.
                _host.Get<SFPowerResolver>().OsCharge = uint.Parse(rest);
                Console.WriteLine("ok: the OS reports " + rest + "%");
            }
            else if (parts[0] == "seed" && word[0] == "DefaultMappings")
            {
                // Only DefaultMappings can be seeded. The record is written straight into its
                // stored-settings resolver without the configurator; any other seed name falls
                // through to unknown command.
                var item = Item<DefaultMappings>(json);
                Console.WriteLine(_host.Get<DataFeatureResolver<DefaultMappings>>().Set(item) ? "ok" : "failed");
            }
            else
            {
                throw new ArgumentException("unknown command " + parts[0]);
            }
        }

        private static void Connect(JObject values)
        {
            // A second connect is refused only while the configurator still lists a device, so it
            // is allowed again after a DeviceRemoved event.
            if (_host.Device != null && _host.Configurator.Devices.Any())
            {
                throw new InvalidOperationException("a device is connected already");
            }
            // Missing keys, and keys set to JSON null, fall back to handle 1, an empty SKU and
            // edition 0.
            var device = _host.Connect((long?)values["Handle"] ?? 1, (string)values["SKU_ID"] ?? "", (uint?)values["Edition_ID"] ?? 0);
            // Drops the Library so the next lib command builds one for the new device.
            _library = null;
            Console.WriteLine("connected " + device);
        }

        private static T Item<T>(string json) where T : IFeature
        {
            // A null json gives an empty object, so every field keeps its default. A Device given
            // in the JSON is kept; otherwise the connected device is filled in.
            var item = JsonConvert.DeserializeObject<T>(json ?? "{}");
            item.Device = item.Device ?? _host.Device;
            return item;
        }

        private static void Feature(CommandAction action, string name, string json)
        {
            // Looks the feature type up by its simple name among the types in IFeature's assembly
            // that implement IFeature; the first match wins.
            var type = typeof(IFeature).Assembly.GetTypes().FirstOrDefault(t => t.Name == name && typeof(IFeature).IsAssignableFrom(t));
            if (type == null)
            {
                throw new ArgumentException("unknown feature " + name);
            }
            // Send is generic, so it is closed over the found type and invoked by reflection. Its
            // exceptions arrive wrapped in TargetInvocationException, which Main unwraps.
            typeof(Program).GetMethod(nameof(Send), BindingFlags.NonPublic | BindingFlags.Static).MakeGenericMethod(type).Invoke(null, new object[] { action, json });
        }

        private static void Send<T>(CommandAction action, string json) where T : IFeature
        {
            var request = json == null ? new JObject() : JObject.Parse(json);
            // Index is removed from the request before deserializing, so it is not read into the
            // feature record. Without it, the command uses index 0.
            var index = (int?)request["Index"] ?? 0;
            request.Remove("Index");
            var item = Item<T>(request.ToString());
            // Mapping states bypass the configurator. Only Set is passed on, through the feature
            // implementation cast to IMappingsResolver; any other action prints failed without
            // calling anything.
            if (item is MappingState)
            {
                // The host's mappings service sets the mapping state through IMappingsResolver.
                var ok = action == CommandAction.Set && ((IMappingsResolver)_host.Impl).Set(item as MappingState);
                Console.WriteLine(ok ? "ok" : "failed");
                return;
            }
            var command = new ConfiguratorCommand<T>(action, item, index);
            var done = _host.Send(command);
            // The command's Error is appended whenever it set one, whether or not DoCommand
            // succeeded.
            Console.WriteLine((done ? "ok" : "failed") + (command.Error != null ? ": " + command.Error : ""));
            // Count prints the number the command produced. Every other action prints the
            // command's item as it stands after the command.
            Console.WriteLine(action == CommandAction.Count ? "count " + command.Count : MemoryStore.Describe(command.Item));
        }

        /// <summary>One of the system-feature calls; the device argument is the connected device.</summary>
        private static void Call(string name, JArray args)
        {
            // Only interfaces whose names start with ISF are searched. Take(1) keeps the first
            // method of that name, so an overload found later is never tried.
            var methods = typeof(Charlotte7FeatureImpl).GetInterfaces().Where(i => i.Name.StartsWith("ISF"))
                .SelectMany(i => i.GetMethods()).Where(m => m.Name == name).Take(1);
            Invoke(_host.Impl, name, methods, args);
        }

        /// <summary>
        /// A public method of the shared feature library, on the class joined for the connected
        /// device: Class.Method, or Class.Method&lt;Type&gt; for a generic one. The class is named by
        /// its type or by the Library property that holds it.
        /// </summary>
        private static void Lib(string name, JArray args)
        {
            // Splits at the first dot only: "Wattage.Init" gives Wattage and Init. A name without
            // a dot is reported as an unknown class even when the class exists.
            var names = name.Split(new[] { '.' }, 2);
            var property = typeof(Library).GetProperties().FirstOrDefault(p => p.Name == names[0] || p.PropertyType.Name == names[0]);
            if (property == null || names.Length < 2)
            {
                throw new ArgumentException("unknown class " + names[0]);
            }
            // "Name<Type>" splits into Name, Type and an empty last part. The type argument is
            // looked up only in the device wrapper's assembly.
            var method = names[1].Split('<', '>');
            // If no type of that name exists there, generic stays null and the search below
            // quietly takes the non-generic methods of that name instead.
            var generic = method.Length > 1 ? typeof(RzCtl_ManagedWrapper).Assembly.GetTypes().FirstOrDefault(t => t.Name == method[1]) : null;
            // Every overload with the name goes to Invoke, which tries them in the order
            // reflection returns them.
            var methods = property.PropertyType.GetMethods().Where(m => m.Name == method[0] && m.IsGenericMethodDefinition == (generic != null))
                .Select(m => generic != null ? m.MakeGenericMethod(generic) : m);
            // Built on the first lib command after each connect, so the Init calls in Library's
            // constructor run once per connected device.
            _library = _library ?? new Library(_host, _host.Device);
            Invoke(property.GetValue(_library), name, methods, args);
        }

        /// <summary>
        /// Calls the first of the methods whose parameters the arguments fill, and prints the return
        /// value and each ref argument after the call.
        /// </summary>
        private static void Invoke(object target, string name, IEnumerable<MethodInfo> methods, JArray args)
        {
            // The first overload's failure is kept, so when none fits, the error describes the
            // first candidate.
            Exception unfilled = null;
            foreach (var method in methods)
            {
                object[] values;
                try
                {
                    // One enumerator is shared by all parameters. JSON values are therefore
                    // consumed in parameter order, and host-supplied parameters take none.
                    var given = args.Children().GetEnumerator();
                    values = method.GetParameters().Select(p => Argument(method, p, given)).ToArray();
                    // Values left over after the last parameter mean this overload does not fit
                    // either.
                    if (given.MoveNext())
                    {
                        throw new ArgumentException("too many arguments for " + name);
                    }
                }
                catch (Exception e) when (e is ArgumentException || e is JsonException)
                {
                    // Only argument and JSON errors lead to trying the next overload; any other
                    // exception ends the command.
                    unfilled = unfilled ?? e;
                    continue;
                }
                // An exception from the called method is not caught here; it reaches Main wrapped
                // in TargetInvocationException.
                var result = method.Invoke(target, values);
                Console.WriteLine(method.ReturnType == typeof(void) ? "done" : "returned " + JsonConvert.SerializeObject(result));
                // Invoke writes ref and out results back into values, so these entries show what
                // the method handed back through them.
                foreach (var parameter in method.GetParameters().Where(p => p.ParameterType.IsByRef))
                {
                    Console.WriteLine(parameter.Name + " = " + MemoryStore.Describe(values[parameter.Position]));
                }
                return;
            }
            // With no candidate at all, the method is reported unknown; otherwise the first
            // captured error is thrown.
            throw unfilled ?? new ArgumentException("unknown method " + name);
        }

        /// <summary>
        /// What the host hands in: the connected device or devices, the active profile, its
        /// callbacks, a callback that prints what it receives; else the next JSON value. A feature
        /// record that names no device is the connected device's.
        /// </summary>
        private static object Argument(MethodInfo method, ParameterInfo parameter, IEnumerator<JToken> given)
        {
            // A ref parameter is matched by its element type, so a ref Device or ref Profile is
            // also supplied by the host.
            var type = parameter.ParameterType.IsByRef ? parameter.ParameterType.GetElementType() : parameter.ParameterType;
            if (type == typeof(Device))
            {
                return _host.Device;
            }
            if (type == typeof(IEnumerable<Device>))
            {
                // ToList takes a copy at the time of the call, not a live view.
                return _host.Configurator.Devices.ToList();
            }
            if (type == typeof(ISFFanForcedAutoCallback))
            {
                return _host.Get<HostCallbacks>();
            }
            if (type == typeof(Profile))
            {
                // The active profile is fetched through the feature implementation; if that Get
                // fails, the argument is null.
                var profile = new Profile { Device = _host.Device };
                return _host.Impl.Get(ref profile) ? profile : null;
            }
            if (type == typeof(Action<byte, string>))
            {
                // The closure captures the method, so each printed callback line names the method
                // it was handed to.
                return (Action<byte, string>)((code, data) => Console.WriteLine($"{method.Name} callback <- {code}: {data}"));
            }
            if (!given.MoveNext())
            {
                throw new ArgumentException("missing argument " + parameter.Name);
            }
            // Converted with _strict, so unknown JSON members make this overload fail rather than
            // being ignored.
            var value = given.Current.ToObject(type, _strict);
            var feature = value as IFeature;
            if (feature != null && feature.Device == null)
            {
                feature.Device = _host.Device;
            }
            return value;
        }

        private static void Event(string name, JObject args)
        {
            var callbacks = _host.Get<HostCallbacks>();
            var power = _host.Get<SFPowerEvents>();
            var device = _host.Device;
            switch (name)
            {
                // Running defaults to true when a game starts and to false when it stops.
                case "GameStarted": _host.Get<GameManager>().Raise(true, (bool?)args["Running"] ?? true); break;
                case "GameStopped": _host.Get<GameManager>().Raise(false, (bool?)args["Running"] ?? false); break;
                // Percentage, Status, Delta, CurrentWattage, Reason and Code have no default.
                // Leaving one out makes its conversion throw, and Main prints the error.
                case "BatteryPercentage": power.RaiseBatteryPercentage((uint)args["Percentage"]); break;
                case "BatteryLevelFeatureStatus": Console.WriteLine("returned " + power.RaiseBatteryLevelFeatureStatus()); break;
                case "IdleState": Console.WriteLine("returned " + power.RaiseIdleState((bool?)args["Idle"] ?? true)); break;
                case "DisplayState": power.RaiseDisplayState(args["Status"].ToObject<DisplayStatus>()); break;
                case "DisplayChanged": callbacks.RaiseDisplayChanged((uint?)args["Setting"] ?? 0, (uint?)args["Width"] ?? 0, (uint?)args["Height"] ?? 0); break;
                // Handle defaults to the connected device's handle.
                case "BrightnessKey": callbacks.RaiseBrightnessChange((long?)args["Handle"] ?? device.Handle, (int)args["Delta"]); break;
                // IsLowPower defaults to 0, and RecommendedWattage to CurrentWattage.
                case "AdapterPower": AdapterPower(device, (int?)args["IsLowPower"] ?? 0, (uint)args["CurrentWattage"], (uint?)args["RecommendedWattage"] ?? (uint)args["CurrentWattage"]); break;
                case "FanForcedAuto": callbacks.RaiseFanForcedAutoChanged(device, (bool?)args["Forced"] ?? true); break;
                // A missing UserName logs in as "user".
                case "Login": _host.Get<Accounts>().LogIn((string)args["UserName"] ?? "user"); break;
                case "UserSettingsLoaded": _host.Get<Accounts>().LoadUserSettings(args["Reason"].ToObject<UserSettingsChangedEnum>()); break;
                // Handle defaults to 0 here, not to the device's handle as in BrightnessKey.
                case "MappingsUpdated": _host.Get<MappingsChecker>().RaiseMappingsUpdated((long?)args["Handle"] ?? 0); break;
                case "DeviceNotify": _host.Get<GenericDeviceResolver>().Notify(device, (byte)args["Code"], (string)args["Data"]); break;
                case "DeviceRemoved": Console.WriteLine(_host.Get<HostDeviceDetection>().Remove(device) ? "removed " + device : "no such device"); break;
                default: throw new ArgumentException("unknown event " + name);
            }
        }

        /// <summary>The firmware's adapter report: the device's adapter level, then the event.</summary>
        private static void AdapterPower(Device device, int isLowPower, uint current, uint recommended)
        {
            // The adapter level is written to the device before the event is raised, so a read of
            // DeviceConfig_AdapterLevel during the event already gives these values.
            var level = new mcAdapterLevel { isLowPower = isLowPower, currentWattage = current, recommendedWattage = recommended };
            RzCtl_ManagedWrapper.FirmwareSet((ushort)device.Vendor_ID, (ushort)device.Product_ID, (ulong)device.Handle, "DeviceConfig_AdapterLevel", level);
            _host.Get<HostCallbacks>().RaiseAdapterPowerChanged(device, isLowPower, current, recommended);
        }
    }
}
