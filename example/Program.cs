using System;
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
        private static Host _host;

        public static int Main(string[] args)
        {
            var input = args.Length > 0 ? File.OpenText(args[0]) : Console.In;
            _host = new Host();
            RzCtl_ManagedWrapper.Trace = written => Console.WriteLine("[DEVICE] " + written);
            Console.WriteLine($"Charlotte7 configurator loaded: {_host.Configurator.Features.Count} features");
            string line;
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
                    Console.WriteLine("error: " + (e is TargetInvocationException ? e.InnerException : e).Message);
                }
            }
            return 0;
        }

        private static void Run(string line)
        {
            var parts = line.Split(new[] { ' ' }, 2);
            var rest = parts.Length > 1 ? parts[1].Trim() : "";
            var word = rest.Split(new[] { ' ' }, 2);
            var json = word.Length > 1 ? word[1].Trim() : null;
            CommandAction action;
            if (parts[0] == "connect")
            {
                Connect(rest.Length > 0 ? JObject.Parse(rest) : new JObject());
                return;
            }
            if (_host.Device == null)
            {
                Connect(new JObject());
            }
            if (Enum.TryParse(parts[0], out action))
            {
                Feature(action, word[0], json);
            }
            else if (parts[0] == "call")
            {
                Call(word[0], json == null ? new JArray() : JArray.Parse(json));
            }
            else if (parts[0] == "event")
            {
                Event(word[0], json == null ? new JObject() : JObject.Parse(json));
            }
            else if (parts[0] == "device")
            {
                var type = RzCtl_ManagedWrapper.ParamType(word[0]);
                if (type == null || json == null)
                {
                    throw new ArgumentException($"unknown device parameter {word[0]}, or no value");
                }
                var device = _host.Device;
                var ok = RzCtl_ManagedWrapper.FirmwareSet((ushort)device.Vendor_ID, (ushort)device.Product_ID, (ulong)device.Handle, word[0], JToken.Parse(json).ToObject(type));
                Console.WriteLine(ok ? "ok" : "failed: the device is not connected");
            }
            else if (parts[0] == "power")
            {
                SystemInformation.PowerStatus.PowerLineStatus = (PowerLineStatus)Enum.Parse(typeof(PowerLineStatus), rest);
                Console.WriteLine("ok: the OS reports " + SystemInformation.PowerStatus.PowerLineStatus);
            }
            else if (parts[0] == "battery")
            {
                _host.Get<SFPowerResolver>().OsCharge = uint.Parse(rest);
                Console.WriteLine("ok: the OS reports " + rest + "%");
            }
            else if (parts[0] == "seed" && word[0] == "DefaultMappings")
            {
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
            if (_host.Device != null && _host.Configurator.Devices.Any())
            {
                throw new InvalidOperationException("a device is connected already");
            }
            var device = _host.Connect((long?)values["Handle"] ?? 1, (string)values["SKU_ID"] ?? "", (uint?)values["Edition_ID"] ?? 0);
            Console.WriteLine("connected " + device);
        }

        private static T Item<T>(string json) where T : IFeature
        {
            var item = JsonConvert.DeserializeObject<T>(json ?? "{}");
            item.Device = item.Device ?? _host.Device;
            return item;
        }

        private static void Feature(CommandAction action, string name, string json)
        {
            var type = typeof(IFeature).Assembly.GetTypes().FirstOrDefault(t => t.Name == name && typeof(IFeature).IsAssignableFrom(t));
            if (type == null)
            {
                throw new ArgumentException("unknown feature " + name);
            }
            typeof(Program).GetMethod(nameof(Send), BindingFlags.NonPublic | BindingFlags.Static).MakeGenericMethod(type).Invoke(null, new object[] { action, json });
        }

        private static void Send<T>(CommandAction action, string json) where T : IFeature
        {
            var request = json == null ? new JObject() : JObject.Parse(json);
            var index = (int?)request["Index"] ?? 0;
            request.Remove("Index");
            var item = Item<T>(request.ToString());
            if (item is MappingState)
            {
                // The host's mappings service sets the mapping state through IMappingsResolver.
                var ok = action == CommandAction.Set && ((IMappingsResolver)_host.Impl).Set(item as MappingState);
                Console.WriteLine(ok ? "ok" : "failed");
                return;
            }
            var command = new ConfiguratorCommand<T>(action, item, index);
            var done = _host.Send(command);
            Console.WriteLine((done ? "ok" : "failed") + (command.Error != null ? ": " + command.Error : ""));
            Console.WriteLine(action == CommandAction.Count ? "count " + command.Count : MemoryStore.Describe(command.Item));
        }

        /// <summary>One of the system-feature calls; the device argument is the connected device.</summary>
        private static void Call(string name, JArray args)
        {
            var method = typeof(Charlotte7FeatureImpl).GetInterfaces().Where(i => i.Name.StartsWith("ISF"))
                .SelectMany(i => i.GetMethods()).FirstOrDefault(m => m.Name == name);
            if (method == null)
            {
                throw new ArgumentException("unknown method " + name);
            }
            var given = args.GetEnumerator();
            var values = method.GetParameters().Select(p => p.ParameterType == typeof(Device) ? _host.Device
                : given.MoveNext() ? given.Current.ToObject(p.ParameterType) : throw new ArgumentException("missing argument " + p.Name)).ToArray();
            var result = method.Invoke(_host.Impl, values);
            Console.WriteLine("returned " + JsonConvert.SerializeObject(result));
        }

        private static void Event(string name, JObject args)
        {
            var callbacks = _host.Get<HostCallbacks>();
            var power = _host.Get<SFPowerEvents>();
            var device = _host.Device;
            switch (name)
            {
                case "GameStarted": _host.Get<GameManager>().Raise(true, (bool?)args["Running"] ?? true); break;
                case "GameStopped": _host.Get<GameManager>().Raise(false, (bool?)args["Running"] ?? false); break;
                case "BatteryPercentage": power.RaiseBatteryPercentage((uint)args["Percentage"]); break;
                case "BatteryLevelFeatureStatus": Console.WriteLine("returned " + power.RaiseBatteryLevelFeatureStatus()); break;
                case "IdleState": Console.WriteLine("returned " + power.RaiseIdleState((bool?)args["Idle"] ?? true)); break;
                case "DisplayState": power.RaiseDisplayState(args["Status"].ToObject<DisplayStatus>()); break;
                case "DisplayChanged": callbacks.RaiseDisplayChanged((uint?)args["Setting"] ?? 0, (uint?)args["Width"] ?? 0, (uint?)args["Height"] ?? 0); break;
                case "BrightnessKey": callbacks.RaiseBrightnessChange((long?)args["Handle"] ?? device.Handle, (int)args["Delta"]); break;
                case "AdapterPower": callbacks.RaiseAdapterPowerChanged(device, (int?)args["IsLowPower"] ?? 0, (uint)args["CurrentWattage"], (uint?)args["RecommendedWattage"] ?? (uint)args["CurrentWattage"]); break;
                case "FanForcedAuto": callbacks.RaiseFanForcedAutoChanged(device, (bool?)args["Forced"] ?? true); break;
                case "Login": _host.Get<Accounts>().LogIn((string)args["UserName"] ?? "user"); break;
                case "UserSettingsLoaded": _host.Get<Accounts>().LoadUserSettings(args["Reason"].ToObject<UserSettingsChangedEnum>()); break;
                case "MappingsUpdated": _host.Get<MappingsChecker>().RaiseMappingsUpdated((long?)args["Handle"] ?? 0); break;
                case "DeviceRemoved": Console.WriteLine(_host.Get<HostDeviceDetection>().Remove(device) ? "removed " + device : "no such device"); break;
                default: throw new ArgumentException("unknown event " + name);
            }
        }
    }
}
