// Stand-in for the mod loader's settings (BepInEx.Configuration): a settings file of "[Section]", "## description"
// and "key = value" lines, written on Save and read back on Reload, with entries that raise SettingChanged and
// values kept within their description's acceptable values.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        // Values read from the file whose keys nothing has bound yet; they are kept in the file.
        private readonly Dictionary<(string, string), string> _unbound = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            Directory.CreateDirectory(Path.GetDirectoryName(configPath));
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // Unlike BepInEx, which rejects a setting type its converter cannot handle and a
            // section or key holding characters such as = or [, this stub takes any of them. A key
            // already bound as another type is also added a second time here rather than failing.
            if (_entries.FirstOrDefault(e => e.Definition == (section, key)) is ConfigEntry<T> bound) return bound;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(""));
            if (_unbound.TryGetValue((section, key), out string saved))
            {
                entry.SetSerializedValue(saved, raise: false);
                _unbound.Remove((section, key));
            }
            _entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        // Reads the file again; an entry whose value changed raises SettingChanged.
        public void Reload()
        {
            var read = new Dictionary<(string, string), string>();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath, Encoding.UTF8))
            {
                string line = raw.Trim();
                if (line.StartsWith("#") || line.Length == 0) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int equals = line.IndexOf('=');
                if (equals > 0) read[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
            foreach (var pair in read)
            {
                ConfigEntryBase entry = _entries.FirstOrDefault(e => e.Definition == pair.Key);
                if (entry != null) entry.SetSerializedValue(pair.Value, raise: true);
                else _unbound[pair.Key] = pair.Value;
            }
        }

        public void Save()
        {
            var text = new StringBuilder();
            var all = _entries.Select(e => (e.Definition, Text: e.Describe()))
                .Concat(_unbound.Select(u => (Definition: u.Key, Text: $"{u.Key.Item2} = {u.Value}\n")));
            foreach (var group in all.GroupBy(e => e.Definition.Item1).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var e in group) text.Append(e.Text).Append('\n');
            }
            File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
        }

        internal void Changed(ConfigEntryBase entry)
        {
            entry.RaiseChanged();
            if (SaveOnConfigSet) Save();
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = (section, key);
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public (string Section, string Key) Definition { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; }
        public abstract object DefaultValue { get; }

        public event EventHandler SettingChanged;
        internal void RaiseChanged() => SettingChanged?.Invoke(this, EventArgs.Empty);

        internal abstract void SetSerializedValue(string value, bool raise);

        internal static string Serialize(object value)
            => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        internal string Describe()
        {
            var text = new StringBuilder();
            // A description with line breaks is written as it stands. BepInEx starts each further
            // line with "## " too, so here those lines could be read back as keys.
            if (!string.IsNullOrEmpty(Description.Description)) text.Append("## ").Append(Description.Description).Append('\n');
            // The type comes from the current value, with "String" when it is null. BepInEx writes
            // the name of the declared type instead.
            text.Append("# Setting type: ").Append(BoxedValue?.GetType().Name ?? "String").Append('\n');
            text.Append("# Default value: ").Append(Serialize(DefaultValue)).Append('\n');
            if (Description.AcceptableValues != null) text.Append(Description.AcceptableValues.ToDescriptionString()).Append('\n');
            return text.Append(Definition.Key).Append(" = ").Append(Serialize(BoxedValue)).Append('\n').ToString();
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        /// <summary>
        /// BepInEx throws here when the acceptable values are for another type. In this stub the
        /// mismatch only shows up as a failed cast in Kept.
        /// </summary>
        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, description)
        {
            DefaultValue = defaultValue;
            _value = Kept(defaultValue);
        }

        public override object DefaultValue { get; }

        // A value set goes through the acceptable values; a change raises SettingChanged and, when the file saves on
        // every set, is written.
        public T Value
        {
            get => _value;
            set
            {
                value = Kept(value);
                if (Equals(_value, value)) return;
                _value = value;
                ConfigFile.Changed(this);
            }
        }

        public override object BoxedValue => Value;

        private T Kept(T value)
        {
            AcceptableValueBase acceptable = Description.AcceptableValues;
            return acceptable == null ? value : (T)acceptable.Clamp(value);
        }

        internal override void SetSerializedValue(string value, bool raise)
        {
            T read;
            try { read = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(value); }
            catch (Exception) { return; }   // a value that can't be read keeps the one in use
            if (raise) Value = read;
            else _value = Kept(read);
        }
    }

    public class ConfigDescription
    {
        /// <summary>
        /// The tags are dropped, whereas BepInEx keeps them on the description.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    // One of a list of values; anything else becomes the first.
    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        private readonly T[] _values;

        /// <summary>
        /// BepInEx throws for a null or empty list. This stub takes either, and with an empty list
        /// Clamp fails as soon as a value is not in it.
        /// </summary>
        public AcceptableValueList(params T[] acceptableValues) { _values = acceptableValues; }

        public virtual T[] AcceptableValues => _values;
        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
        public override bool IsValid(object value) => value is T v && AcceptableValues.Contains(v);
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues);
    }
}
