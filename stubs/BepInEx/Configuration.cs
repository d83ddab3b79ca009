// Stand-in for the BepInEx mod loader: the config file, its entries and keyboard shortcuts.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string _path;
        // Values the file held when it was read, by "section\nkey".
        private readonly Dictionary<string, string> _fileValues = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq > 0) _fileValues[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        // The file's value for the key, else the default; the file is then written back.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (_fileValues.TryGetValue(section + "\n" + key, out var text)) entry.SetFromText(text);
            _entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Only bound entries are written, each under a single "# " description line. BepInEx keeps
        /// file values that no entry has bound, but here they are lost on the first save.
        /// </summary>
        internal void Save()
        {
            var sb = new StringBuilder();
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                sb.Append('[').Append(group.Key).AppendLine("]").AppendLine();
                foreach (var e in group)
                {
                    sb.AppendLine("# " + e.Description);
                    sb.AppendLine(e.Key + " = " + e.ValueText);
                    sb.AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, sb.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section;
        internal string Key;
        internal string Description;

        internal abstract string ValueText { get; }

        internal abstract void SetFromText(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
        {
            _file = file;
            Section = section;
            Key = key;
            Description = description;
            _value = defaultValue;
        }

        // Setting the value saves the file.
        public T Value
        {
            get { return _value; }
            set
            {
                _value = value;
                _file.Save();
            }
        }

        internal override string ValueText
        {
            get
            {
                object v = _value;
                switch (v)
                {
                    case bool b: return b ? "true" : "false";
                    case float f: return f.ToString(CultureInfo.InvariantCulture);
                    default: return v?.ToString() ?? "";
                }
            }
        }

        // A value that does not parse leaves the default.
        internal override void SetFromText(string text)
        {
            // Only string, bool, float and KeyboardShortcut are read here; any other type keeps
            // its default. BepInEx's converters also read types such as int and enums.
            object parsed = null;
            if (typeof(T) == typeof(string)) parsed = text;
            else if (typeof(T) == typeof(bool) && bool.TryParse(text, out var b)) parsed = b;
            else if (typeof(T) == typeof(float)
                     && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var f)) parsed = f;
            else if (typeof(T) == typeof(KeyboardShortcut) && KeyboardShortcut.TryParse(text, out var k)) parsed = k;
            if (parsed != null) _value = (T)parsed;
        }
    }

    public struct KeyboardShortcut
    {
        private static readonly KeyCode[] ModifierKeys =
        {
            KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftAlt, KeyCode.RightAlt
        };

        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = modifiers ?? new KeyCode[0];
        }

        public KeyCode MainKey { get; }

        private KeyCode[] Modifiers => _modifiers ?? new KeyCode[0];

        // True in the frame the main key goes down while each listed modifier is held and no
        // other Ctrl/Shift/Alt key is.
        public bool IsDown()
        {
            if (MainKey == KeyCode.None || !Input.GetKeyDown(MainKey)) return false;
            var mods = Modifiers;
            return mods.All(Input.GetKey) && ModifierKeys.All(k => mods.Contains(k) || !Input.GetKey(k));
        }

        // As in the file: "F1 + LeftControl".
        public override string ToString()
        {
            return string.Join(" + ", new[] { MainKey }.Concat(Modifiers));
        }

        internal static bool TryParse(string text, out KeyboardShortcut shortcut)
        {
            shortcut = default;
            var keys = new List<KeyCode>();
            foreach (var part in text.Split('+'))
            {
                if (!Enum.TryParse(part.Trim(), out KeyCode key)) return false;
                keys.Add(key);
            }
            shortcut = new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
            return true;
        }
    }
}
