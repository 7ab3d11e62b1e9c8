// Plain stand-in for Everest, the game's mod loader: it loads a mod folder, serves its files,
// logs to the console, binds the settings' buttons and reads Dialog/English.txt.
using System.Reflection;
using System.Text;
using Celeste.Mod;
using Microsoft.Xna.Framework.Input;
using Monocle;

namespace Celeste.Mod
{
    public abstract class EverestModule
    {
        public virtual Type SettingsType => null;
        public virtual Type SessionType => null;
        public virtual Type SaveDataType => null;

        public EverestModuleSettings _Settings { get; set; }
        public EverestModuleSession _Session { get; set; }
        public EverestModuleSaveData _SaveData { get; set; }

        public abstract void Load();

        public abstract void Unload();

        public virtual void OnInputInitialize()
        {
            foreach (var property in SettingsType.GetProperties())
            {
                if (property.GetValue(_Settings) is ButtonBinding binding &&
                    property.GetCustomAttribute<DefaultButtonBindingAttribute>() is { } defaults)
                {
                    binding.Keys = [defaults.Key];
                    binding.Buttons = [defaults.Button];
                }
            }
        }
    }

    public class EverestModuleSettings;

    public class EverestModuleSession;

    public class EverestModuleSaveData;

    public static class Everest
    {
        public static readonly List<EverestModule> Modules = [];

        public static class Loader
        {
            /// <summary>
            /// everest.yaml, the DLL it names, then each module: settings, session, save data, Load, OnInputInitialize.
            /// </summary>
            public static void LoadDir(string dir)
            {
                Content.Root = dir;
                // Only the first line that starts with DLL:, once spaces and dashes are trimmed,
                // is read, whereas Everest parses everest.yaml as YAML.
                var dll = File.ReadLines(Path.Combine(dir, "everest.yaml"))
                    .Select(line => line.Trim(' ', '-'))
                    .First(line => line.StartsWith("DLL:"))[4..].Trim();
                var assembly = Assembly.LoadFrom(Path.Combine(dir, dll));
                foreach (var type in assembly.GetTypes().Where(type => type.IsSubclassOf(typeof(EverestModule)) && !type.IsAbstract))
                {
                    var module = (EverestModule)Activator.CreateInstance(type);
                    module._Settings = (EverestModuleSettings)Activator.CreateInstance(module.SettingsType);
                    module._Session = (EverestModuleSession)Activator.CreateInstance(module.SessionType);
                    module._SaveData = (EverestModuleSaveData)Activator.CreateInstance(module.SaveDataType);
                    Modules.Add(module);
                    module.Load();
                    module.OnInputInitialize();
                }
            }
        }

        public static class Content
        {
            internal static string Root;

            /// <summary>
            /// includeDirs is ignored and a folder never matches, whereas Everest can hand back a
            /// directory asset when it is true.
            /// </summary>
            public static bool TryGet(string path, out ModAsset asset, bool includeDirs = false)
            {
                var file = Path.Combine(Root, path);
                asset = File.Exists(file) ? new ModAsset(File.ReadAllBytes(file)) : null;
                return asset is not null;
            }
        }
    }

    public class ModAsset(byte[] data)
    {
        public byte[] Data { get; } = data;
    }

    public enum LogLevel { Verbose, Debug, Info, Warn, Error }

    public static class Logger
    {
        private static readonly Dictionary<string, LogLevel> Levels = [];

        public static void SetLogLevel(string tag, LogLevel level) => Levels[tag] = level;

        public static void Log(LogLevel level, string tag, string message)
        {
            if (level >= Levels.GetValueOrDefault(tag, LogLevel.Verbose))
            {
                Console.WriteLine($"[{level}] [{tag}] {message}");
            }
        }
    }

    /// <summary>
    /// Pressed in the frame its key or button is, until the press is consumed.
    /// </summary>
    public class ButtonBinding
    {
        public List<Keys> Keys { get; set; } = [];
        public List<Buttons> Buttons { get; set; } = [];
        public float BufferTime { get; set; }

        /// <summary>
        /// BufferTime is ignored, so a press counts only in the frame it arrives, whereas Celeste's
        /// ButtonBinding, backed by a Monocle VirtualButton, stays pressed for its buffer time
        /// until consumed.
        /// </summary>
        public bool Pressed => Bound.Any(MInput.Current.Contains);

        public void ConsumePress() => MInput.Current.ExceptWith(Bound);

        private IEnumerable<Enum> Bound => Keys.Cast<Enum>().Concat(Buttons.Cast<Enum>());
    }

    public class SettingNameAttribute(string name) : Attribute
    {
        public string Name { get; } = name;
    }

    public class SettingRangeAttribute(int min, int max) : Attribute
    {
        public int Min { get; } = min;
        public int Max { get; } = max;
    }

    public class DefaultButtonBindingAttribute(Buttons button, Keys key) : Attribute
    {
        public Buttons Button { get; } = button;
        public Keys Key { get; } = key;
    }
}

namespace Celeste
{
    public static class Dialog
    {
        public static string Clean(string name)
        {
            if (Everest.Content.TryGet("Dialog/English.txt", out var asset))
            {
                foreach (var line in Encoding.UTF8.GetString(asset.Data).Split('\n'))
                {
                    var parts = line.Split('=', 2);
                    if (parts.Length == 2 && parts[0].Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
                    {
                        return parts[1].Trim();
                    }
                }
            }

            return name;
        }
    }
}
