// Small working replacement of BepInEx's KeyboardShortcut, as the profiler's dump notice reads
// another plug-in's dump key: the key reads as down from the Unity stand-in's keyboard state, and
// the config file keeps it by the key's name.
using System;
using UnityEngine;

namespace BepInEx.Configuration
{
    public partial struct KeyboardShortcut
    {
        static KeyboardShortcut()
        {
            TomlTypeConverter.AddConverter(typeof(KeyboardShortcut), new TypeConverter
            {
                ConvertToString = (o, t) => ((KeyboardShortcut)o).MainKey.ToString(),
                ConvertToObject = (s, t) => new KeyboardShortcut((KeyCode)Enum.Parse(typeof(KeyCode), s, true)),
            });
        }

        public KeyboardShortcut(KeyCode mainKey) { MainKey = mainKey; }
        public KeyCode MainKey { get; }
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey);
    }
}
