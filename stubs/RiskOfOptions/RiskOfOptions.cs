// Stand-in for the optional Risk of Options mod: the plug-in the chainloader lists, the settings
// manager that keeps the description, icon and options it is given, the option and config types
// ROR-O builds by reflection, and the open panel that SettingsProfiles refreshes.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using UnityEngine;

namespace RiskOfOptions
{
    [BepInPlugin("com.rune580.riskofoptions", "RiskOfOptions", "1.0.0")]
    public partial class RiskOfOptionsPlugin : BaseUnityPlugin { }

    /// <summary>
    /// Keeps what it is given, in memory, as the menu would show it.
    /// </summary>
    public static partial class ModSettingsManager
    {
        public static readonly List<BaseOption> Options = new List<BaseOption>();
        public static string Description { get; private set; }
        public static Sprite Icon { get; private set; }

        public static void AddOption(BaseOption option) => Options.Add(option);
        public static void SetModDescription(string description) => Description = description;
        public static void SetModIcon(Sprite iconSprite) => Icon = iconSprite;
    }
}

namespace RiskOfOptions.OptionConfigs
{
    public partial class BaseOptionConfig
    {
        public delegate bool IsDisabledDelegate();

        public string name;
        public string description;
        public string category;
        public IsDisabledDelegate checkIfDisabled;
    }

    public partial class ChoiceConfig : BaseOptionConfig { }
    public partial class CheckBoxConfig : BaseOptionConfig { }

    public partial class IntSliderConfig : BaseOptionConfig
    {
        public int min, max;
    }

    public partial class StepSliderConfig : BaseOptionConfig
    {
        public float min, max, increment;
        public string formatString;
    }
}

namespace RiskOfOptions.Options
{
    /// <summary>
    /// An option keeps its entry and its config; Config is null when it was built from the entry
    /// alone.
    /// </summary>
    public abstract partial class BaseOption
    {
        protected BaseOption(ConfigEntryBase entry, BaseOptionConfig config) { Entry = entry; Config = config; }
        public ConfigEntryBase Entry { get; }
        public BaseOptionConfig Config { get; }
    }

    public partial class ChoiceOption : BaseOption
    {
        public ChoiceOption(ConfigEntryBase configEntry, ChoiceConfig config) : base(configEntry, config) { }
    }

    public partial class CheckBoxOption : BaseOption
    {
        public CheckBoxOption(ConfigEntry<bool> configEntry) : base(configEntry, null) { }
        public CheckBoxOption(ConfigEntry<bool> configEntry, CheckBoxConfig config) : base(configEntry, config) { }
    }

    public partial class IntSliderOption : BaseOption
    {
        public IntSliderOption(ConfigEntry<int> configEntry, IntSliderConfig config) : base(configEntry, config) { }
    }

    public partial class StepSliderOption : BaseOption
    {
        public StepSliderOption(ConfigEntry<float> configEntry, StepSliderConfig config) : base(configEntry, config) { }
    }
}

namespace RiskOfOptions.Components.Options
{
    /// <summary>
    /// An open panel of the menu: it shows the value it last read from its entry until
    /// UpdateControls reads it again.
    /// </summary>
    public partial class ModSetting : MonoBehaviour
    {
        public ConfigEntryBase entry;
        public object shownValue;

        public void UpdateControls() => shownValue = entry?.BoxedValue;
    }
}
