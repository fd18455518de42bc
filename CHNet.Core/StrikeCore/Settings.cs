using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Text;

namespace StrikeCore
{
    /// <summary>Marks a static, parameterless method that registers settings; Settings.InitSettings runs it.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class SettingsInitAttribute : Attribute
    {
    }

    /// <summary>Marks a method that must be kept even though nothing calls it directly.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class PreserveAttribute : Attribute
    {
    }

    /// <summary>Identifies one section of one config file. Get it from Settings.RegisterSection.</summary>
    public sealed class SectionKey(string configName, string sectionName)
    {
        public string ConfigName { get; } = configName;

        public string SectionName { get; } = sectionName;
    }

    /// <summary>A number kept within [min, max]. Built with a null section it is a local value in no file.</summary>
    public class NumericGameSetting<T> where T : struct, INumber<T>
    {
        private T currentValue;

        protected NumericGameSetting(SectionKey section, string key, T defaultValue, T min, T max, T step)
        {
            Min = min;
            Max = max;
            currentValue = T.Clamp(defaultValue, min, max);
            Settings.Register(section, key, ReadText, WriteText);
        }

        public T CurrentValue { get => currentValue; set => currentValue = T.Clamp(value, Min, Max); }

        protected T Min { get; }
        protected T Max { get; }

        /// <summary>Takes the value from ini text; text that does not parse is ignored.</summary>
        private protected virtual void ReadText(string text)
        {
            if (T.TryParse(text, CultureInfo.InvariantCulture, out T value))
            {
                CurrentValue = value;
            }
        }

        private protected virtual string WriteText() => currentValue.ToString(null, CultureInfo.InvariantCulture);
    }

    public class IntGameSetting : NumericGameSetting<int>
    {
        public IntGameSetting(SectionKey section, string key, int defaultValue, int min, int max, int step)
            : base(section, key, defaultValue, min, max, step)
        {
        }

        public static explicit operator int(IntGameSetting setting) => setting.CurrentValue;
    }

    /// <summary>An int setting, or a bool setting stored as 0/1 and written as false/true.</summary>
    public class GameSetting : IntGameSetting
    {
        private readonly bool isBool;

        public GameSetting(SectionKey section, string key, bool defaultValue)
            : base(section, key, defaultValue ? 1 : 0, 0, 1, 1)
        {
            isBool = true;
        }

        public GameSetting(SectionKey section, string key, int defaultValue, int min, int max, int step)
            : base(section, key, defaultValue, min, max, step)
        {
        }

        /// <summary>True when the value is not 0; a null setting counts as false.</summary>
        public static implicit operator bool(GameSetting setting) => setting is not null && setting.CurrentValue != 0;

        private protected override void ReadText(string text)
        {
            if (!isBool || text == "1" || text == "0")
            {
                base.ReadText(text);
            }
            else if (bool.TryParse(text, out bool flag))
            {
                CurrentValue = flag ? 1 : 0;
            }
        }

        private protected override string WriteText() =>
            isBool ? (CurrentValue != 0 ? "true" : "false") : base.WriteText();
    }

    /// <summary>A text setting. Built with a null section it is a local value in no file.</summary>
    public class StringGameSetting
    {
        private string currentValue;

        public StringGameSetting(SectionKey section, string key, string defaultValue)
        {
            CurrentValue = defaultValue;
            Settings.Register(section, key, text => CurrentValue = text, () => CurrentValue);
        }

        public string CurrentValue { get => currentValue; set => currentValue = value ?? string.Empty; }
    }

    /// <summary>Each config name maps to one ini file of sections of settings. Set up by one thread at startup.</summary>
    public static class Settings
    {
        private sealed record Entry(SectionKey Section, string Key, Action<string> Read, Func<string> Write);

        private static readonly Dictionary<string, string> files = new(StringComparer.OrdinalIgnoreCase);
        private static readonly List<SectionKey> sections = new();
        private static readonly List<Entry> entries = new();

        /// <summary>Ties a config name to a file beside the program and returns the file's full path.</summary>
        public static string RegisterConfigFileName(string configName, string fileName)
        {
            string path = Path.Combine(AppContext.BaseDirectory, fileName);
            files[configName] = path;
            return path;
        }

        public static SectionKey RegisterSection(string configName, string section)
        {
            SectionKey key = sections.Find(s => Same(s.ConfigName, configName) && Same(s.SectionName, section));
            if (key == null)
            {
                key = new SectionKey(configName, section);
                sections.Add(key);
            }

            return key;
        }

        /// <summary>Runs every static method marked [SettingsInit] in the loaded assemblies.</summary>
        public static void InitSettings()
        {
            Assembly own = typeof(Settings).Assembly;
            const BindingFlags flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

            // Only this assembly and the ones referencing it can use the attribute.
            List<MethodInfo> methods = (
                from assembly in AppDomain.CurrentDomain.GetAssemblies()
                where assembly == own || assembly.GetReferencedAssemblies().Any(n => n.Name == own.GetName().Name)
                from type in assembly.GetTypes()
                from method in type.GetMethods(flags)
                where method.IsDefined(typeof(SettingsInitAttribute), false) && method.GetParameters().Length == 0
                select method).ToList();

            foreach (MethodInfo method in methods)
            {
                method.Invoke(null, BindingFlags.DoNotWrapExceptions, null, null, null);
            }
        }

        /// <summary>Reads the ini file into its config's settings. Anything missing or unparsable keeps its value.</summary>
        public static void Load(string path)
        {
            string fullPath = Path.GetFullPath(path);
            string configName = files.FirstOrDefault(f => f.Value == fullPath).Key;
            Dictionary<string, string> ini = ReadIni(fullPath);
            foreach (Entry entry in EntriesOf(configName))
            {
                if (ini.TryGetValue(IniKey(entry), out string text))
                {
                    entry.Read(text);
                }
            }
        }

        /// <summary>Writes each config file when forced, missing or lacking a registered key; failures are ignored.</summary>
        public static void Commit(bool force)
        {
            foreach (KeyValuePair<string, string> file in files)
            {
                try
                {
                    Dictionary<string, string> ini = ReadIni(file.Value);
                    if (force || !File.Exists(file.Value) || EntriesOf(file.Key).Exists(e => !ini.ContainsKey(IniKey(e))))
                    {
                        File.WriteAllText(file.Value, Format(file.Key));
                    }
                }
                catch (Exception)
                {
                    // A settings file that cannot be read or written must not stop the program.
                }
            }
        }

        /// <summary>Adds a setting to its section, replacing one with the same key. A null section is ignored.</summary>
        internal static void Register(SectionKey section, string key, Action<string> read, Func<string> write)
        {
            if (section == null)
            {
                return;
            }

            var entry = new Entry(RegisterSection(section.ConfigName, section.SectionName), key, read, write);
            int index = entries.FindIndex(e => e.Section == entry.Section && Same(e.Key, key));
            if (index >= 0)
            {
                entries[index] = entry;
            }
            else
            {
                entries.Add(entry);
            }
        }

        private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        private static List<Entry> EntriesOf(string configName) => entries.FindAll(e => Same(e.Section.ConfigName, configName));

        /// <summary>Lines never hold a line break, so it safely joins section and key into one lookup key.</summary>
        private static string IniKey(string section, string key) => section + "\n" + key;

        private static string IniKey(Entry entry) => IniKey(entry.Section.SectionName, entry.Key);

        /// <summary>Returns "section\nkey" to value (case-insensitive); empty when the file is missing.</summary>
        private static Dictionary<string, string> ReadIni(string path)
        {
            var ini = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string section = null;
            foreach (string line in File.Exists(path) ? File.ReadAllLines(path).Select(l => l.Trim()) : [])
            {
                int equals = line.IndexOf('=');
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    section = line[1..^1].Trim();
                }
                else if (section != null && equals > 0 && !line.StartsWith(';') && !line.StartsWith('#'))
                {
                    ini[IniKey(section, line[..equals].Trim())] = line[(equals + 1)..].Trim();
                }
            }

            return ini;
        }

        private static string Format(string configName)
        {
            var text = new StringBuilder();
            foreach (SectionKey section in sections.Where(s => Same(s.ConfigName, configName)))
            {
                if (text.Length > 0)
                {
                    text.AppendLine();
                }

                text.AppendLine($"[{section.SectionName}]");
                foreach (Entry entry in entries.Where(e => e.Section == section))
                {
                    text.AppendLine($"{entry.Key} = {entry.Write()}".TrimEnd());
                }
            }

            return text.ToString();
        }
    }
}
