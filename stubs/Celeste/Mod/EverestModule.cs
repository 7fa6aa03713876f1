// Stand-in for the loader's module base class (Everest's EverestModule) and its settings plumbing:
// settings and per-slot save data as YAML files in the save folder, and the options rows built from
// the settings class by reflection. Written from what the mod calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using FMOD.Studio;
using Microsoft.Xna.Framework.Input;
using Monocle;
using YamlDotNet.Serialization;

namespace Celeste.Mod
{
    public class EverestModuleSettings
    {
    }

    public class EverestModuleSaveData
    {
        [YamlIgnore]
        public int Index { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class SettingRangeAttribute : Attribute
    {
        public int Min;
        public int Max;

        /// <summary>
        /// This stub's attribute takes only a minimum and a maximum. Everest's
        /// SettingRangeAttribute also takes an optional flag for large ranges, so a settings
        /// property that passes that third argument will not compile against this stub.
        /// </summary>
        public SettingRangeAttribute(int min, int max)
        {
            Min = min;
            Max = max;
        }
    }

    // The key (and pad button) a ButtonBinding setting starts with, and gets back on reset.
    [AttributeUsage(AttributeTargets.Property)]
    public class DefaultButtonBindingAttribute : Attribute
    {
        public Buttons Button;
        public Keys Key;

        public DefaultButtonBindingAttribute(Buttons button, Keys key)
        {
            Button = button;
            Key = key;
        }
    }

    // A control setting: the keys and pad buttons of one virtual button the game reads every frame.
    public class ButtonBinding
    {
        public List<Buttons> Buttons { get; set; } = new List<Buttons>();
        public List<Keys> Keys { get; set; } = new List<Keys>();

        [YamlIgnore]
        public VirtualButton Button { get; private set; }

        [YamlIgnore]
        public Binding Binding
        {
            get => Button.Binding;
            set => Button.Binding = value;
        }

        public ButtonBinding()
        {
            Button = new VirtualButton(new Binding(), 0, 0.08f, 0.4f);
        }

        public ButtonBinding(Buttons buttons, params Keys[] keys) : this()
        {
            Buttons.Add(buttons);
            Keys.AddRange(keys);
            Apply();
        }

        // Puts the listed keys and buttons into the virtual button.
        public void Apply()
        {
            Binding.Keyboard = Keys.ToList();
            Binding.Controller = Buttons.ToList();
        }

        [YamlIgnore]
        public bool Check => Button.Check;
        [YamlIgnore]
        public bool Pressed => Button.Pressed;
        [YamlIgnore]
        public bool Released => Button.Released;

        public void ConsumePress() => Button.ConsumePress();

        public void ConsumeBuffer() => Button.ConsumeBuffer();
    }

    public abstract class EverestModule
    {
        public EverestModuleMetadata Metadata { get; set; }
        public virtual Type SettingsType => null;
        public virtual Type SaveDataType => null;
        public EverestModuleSettings _Settings { get; set; }
        public EverestModuleSaveData _SaveData { get; set; }

        private static readonly ISerializer writer = new SerializerBuilder().Build();
        private static readonly IDeserializer reader = new DeserializerBuilder().IgnoreUnmatchedProperties().Build();

        public abstract void Load();

        public abstract void Unload();

        public virtual void Initialize()
        {
        }

        public virtual void LoadContent(bool firstLoad)
        {
        }

        private string SettingsFile => Path.Combine(UserIO.SavePath, $"modsettings-{Metadata.Name}.celeste");

        private string SaveDataFile(int index) => Path.Combine(UserIO.SavePath, $"{index}-modsave-{Metadata.Name}.celeste");

        public virtual void LoadSettings()
        {
            if (SettingsType == null)
                return;
            _Settings = (EverestModuleSettings)Activator.CreateInstance(SettingsType);
            if (File.Exists(SettingsFile))
            {
                try
                {
                    _Settings = (EverestModuleSettings)reader.Deserialize(File.ReadAllText(SettingsFile), SettingsType) ?? _Settings;
                }
                catch (Exception exception)
                {
                    Logger.Warn("EverestModule", $"Failed to load the settings of {Metadata.Name}: {exception.Message}");
                }
            }
            ApplyBindings(_Settings);
        }

        public virtual void SaveSettings()
        {
            if (_Settings == null)
                return;
            Directory.CreateDirectory(UserIO.SavePath);
            File.WriteAllText(SettingsFile, writer.Serialize(_Settings));
        }

        public virtual byte[] ReadSaveData(int index)
        {
            string file = SaveDataFile(index);
            return File.Exists(file) ? File.ReadAllBytes(file) : null;
        }

        public virtual void WriteSaveData(int index, byte[] data)
        {
            Directory.CreateDirectory(UserIO.SavePath);
            File.WriteAllBytes(SaveDataFile(index), data);
        }

        public virtual void DeserializeSaveData(int index, byte[] data)
        {
            if (SaveDataType == null)
                return;
            _SaveData = data == null
                ? (EverestModuleSaveData)Activator.CreateInstance(SaveDataType)
                : (EverestModuleSaveData)reader.Deserialize(System.Text.Encoding.UTF8.GetString(data), SaveDataType)
                  ?? (EverestModuleSaveData)Activator.CreateInstance(SaveDataType);
            _SaveData.Index = index;
        }

        public virtual byte[] SerializeSaveData(int index) =>
            _SaveData == null ? Array.Empty<byte>() : System.Text.Encoding.UTF8.GetBytes(writer.Serialize(_SaveData));

        // Every ButtonBinding of a settings object, nested settings included, gets its defaults when it
        // has no key, and its keys put into its virtual button.
        internal static void ApplyBindings(object settings)
        {
            foreach (PropertyInfo property in settings.GetType().GetProperties())
            {
                if (property.GetIndexParameters().Length > 0 || !property.CanRead)
                    continue;
                if (property.PropertyType == typeof(ButtonBinding))
                {
                    ButtonBinding binding = (ButtonBinding)property.GetValue(settings);
                    if (binding == null && property.CanWrite)
                        property.SetValue(settings, binding = new ButtonBinding());
                    if (binding == null)
                        continue;
                    if (binding.Keys.Count == 0 && binding.Buttons.Count == 0)
                        ResetBinding(property, binding);
                    binding.Apply();
                }
                else if (typeof(EverestModuleSettings).IsAssignableFrom(property.PropertyType) || IsNestedSettings(property.PropertyType))
                {
                    object nested = property.GetValue(settings);
                    if (nested != null)
                        ApplyBindings(nested);
                }
            }
        }

        internal static bool IsNestedSettings(Type type) =>
            type.IsClass && type != typeof(string) && type.GetCustomAttribute<SettingSubMenuAttribute>() != null;

        internal static void ResetBinding(PropertyInfo property, ButtonBinding binding)
        {
            DefaultButtonBindingAttribute defaults = property.GetCustomAttribute<DefaultButtonBindingAttribute>();
            binding.Keys.Clear();
            binding.Buttons.Clear();
            if (defaults != null)
            {
                if (defaults.Key != Keys.None)
                    binding.Keys.Add(defaults.Key);
                if (defaults.Button != 0)
                    binding.Buttons.Add(defaults.Button);
            }
            binding.Apply();
        }

        // The options rows of the settings class: see ModMenu.
        public virtual void CreateModMenuSection(TextMenu menu, bool inGame, EventInstance snapshot) =>
            ModMenu.Build(this, menu, inGame);

        public virtual ModuleSettingsKeyboardConfigUI CreateKeyboardConfigUI(TextMenu menu) => new ModuleSettingsKeyboardConfigUI(this);

        public virtual ModuleSettingsButtonConfigUI CreateButtonConfigUI(TextMenu menu) => new ModuleSettingsButtonConfigUI(this);
    }

    // A nested settings class shown as its own rows under a header.
    [AttributeUsage(AttributeTargets.Class)]
    public class SettingSubMenuAttribute : Attribute
    {
    }
}
