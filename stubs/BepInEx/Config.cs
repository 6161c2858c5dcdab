// Small working replacement of BepInEx's configuration: ConfigFile really reads and writes its
// .cfg file ([Section], "## description" comment lines, "Key = Value"), Bind returns a saved
// value, and a changed value raises SettingChanged and is saved.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        /// <summary>
        /// Section and key are taken unchecked here. BepInEx's ConfigDefinition throws on
        /// characters the file format cannot hold, such as '=', '[', ']' or line breaks.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public override bool Equals(object obj) => obj is ConfigDefinition d && d.Section == Section && d.Key == Key;
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description) { Description = description ?? ""; }
        public string Description { get; }
    }

    public class TypeConverter
    {
        public Func<object, Type, string> ConvertToString { get; set; }
        public Func<string, Type, object> ConvertToObject { get; set; }
    }

    /// <summary>Turns setting values into their text in the file and back.</summary>
    public static class TomlTypeConverter
    {
        /// <summary>
        /// Only string, bool, int and float have converters here, with enums handled in
        /// ConvertToString and ConvertToValue. BepInEx also converts other number types such as
        /// double and long, and it escapes strings, which this stub writes raw.
        /// </summary>
        static readonly Dictionary<Type, TypeConverter> converters = new Dictionary<Type, TypeConverter>
        {
            [typeof(string)] = new TypeConverter { ConvertToString = (o, t) => (string)o, ConvertToObject = (s, t) => s },
            [typeof(bool)] = new TypeConverter { ConvertToString = (o, t) => (bool)o ? "true" : "false", ConvertToObject = (s, t) => bool.Parse(s) },
            [typeof(int)] = new TypeConverter { ConvertToString = (o, t) => ((int)o).ToString(CultureInfo.InvariantCulture), ConvertToObject = (s, t) => int.Parse(s, CultureInfo.InvariantCulture) },
            [typeof(float)] = new TypeConverter { ConvertToString = (o, t) => ((float)o).ToString(CultureInfo.InvariantCulture), ConvertToObject = (s, t) => float.Parse(s, CultureInfo.InvariantCulture) },
        };

        public static bool AddConverter(Type type, TypeConverter converter)
        {
            if (converters.ContainsKey(type)) return false;
            converters.Add(type, converter);
            return true;
        }

        public static string ConvertToString(object value, Type valueType) =>
            valueType.IsEnum ? value.ToString() : Get(valueType).ConvertToString(value, valueType);

        public static object ConvertToValue(string value, Type valueType) =>
            valueType.IsEnum ? Enum.Parse(valueType, value, true) : Get(valueType).ConvertToObject(value, valueType);

        static TypeConverter Get(Type type) =>
            converters.TryGetValue(type, out TypeConverter c) ? c : throw new InvalidOperationException("No converter for " + type);
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile; Definition = definition; SettingType = settingType; DefaultValue = defaultValue; Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception) { /* A value that cannot be read keeps the current one, as BepInEx does. */ }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            value = defaultValue;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => value;
            set
            {
                if (Equals(this.value, value)) return;
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                // Every change rewrites the whole file. BepInEx saves only while
                // ConfigFile.SaveOnConfigSet is true, a switch this stub does not have.
                ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> orphaned = new Dictionary<ConfigDefinition, string>();
        readonly BepInPlugin owner;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(ConfigDefinition definition, T defaultValue, ConfigDescription description)
        {
            // Any T is accepted here, and a type without a converter fails only when Save converts
            // its value, with an InvalidOperationException. BepInEx checks
            // TomlTypeConverter.CanConvert first and throws ArgumentException.
            lock (entries)
            {
                ConfigEntryBase existing = entries.FirstOrDefault(e => e.Definition.Equals(definition));
                if (existing != null) return (ConfigEntry<T>)existing;
                var entry = new ConfigEntry<T>(this, definition, defaultValue, description ?? new ConfigDescription(""));
                entries.Add(entry);
                if (orphaned.TryGetValue(definition, out string saved))
                {
                    entry.SetSerializedValue(saved);
                    orphaned.Remove(definition);
                }
                Save();
                return entry;
            }
        }

        public void Reload()
        {
            lock (entries)
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    var definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    string value = line.Substring(eq + 1).Trim();
                    ConfigEntryBase entry = entries.FirstOrDefault(e => e.Definition.Equals(definition));
                    if (entry != null) entry.SetSerializedValue(value);
                    else orphaned[definition] = value;
                }
            }
        }

        public void Save()
        {
            lock (entries)
            {
                var text = new StringBuilder();
                if (owner != null)
                    text.AppendLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version)
                        .AppendLine("## Plugin GUID: " + owner.GUID).AppendLine();
                var all = entries.Select(e => (e.Definition, Entry: e, Value: e.GetSerializedValue()))
                    .Concat(orphaned.Select(o => (o.Key, Entry: (ConfigEntryBase)null, Value: o.Value)));
                foreach (var section in all.GroupBy(x => x.Item1.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    text.AppendLine("[" + section.Key + "]").AppendLine();
                    foreach (var (definition, entry, value) in section)
                    {
                        if (entry != null)
                        {
                            foreach (string line in entry.Description.Description.Split('\n'))
                                text.AppendLine("## " + line.TrimEnd('\r'));
                            text.AppendLine("# Setting type: " + entry.SettingType.Name);
                            text.AppendLine("# Default value: " + TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType));
                            if (entry.SettingType.IsEnum)
                                text.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(entry.SettingType)));
                        }
                        text.AppendLine(definition.Key + " = " + value).AppendLine();
                    }
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllText(ConfigFilePath, text.ToString());
            }
        }
    }
}
