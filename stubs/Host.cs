// Stand-in for the game's host part: loading a mod from its folder and assembly, running the startup class
// constructors, mod settings saved through Scribe_Values to XML in a config folder, and the window stack
// with the mod settings window.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using UnityEngine;

namespace Verse
{
    public class ModContentPack
    {
        public string RootDir, PackageId;
        public Assembly Assembly;
    }

    public abstract class Mod
    {
        private ModSettings modSettings;
        public ModContentPack Content { get; }

        protected Mod(ModContentPack content) { Content = content; }

        public T GetSettings<T>() where T : ModSettings, new()
        {
            if (modSettings == null)
            {
                modSettings = LoadedModManager.ReadModSettings<T>(Content.PackageId, GetType().Name);
                modSettings.Mod = this;
            }
            return (T)modSettings;
        }

        public virtual void WriteSettings() => modSettings?.Write();
        public virtual void DoSettingsWindowContents(Rect inRect) { }
        public virtual string SettingsCategory() => "";
    }

    public abstract class ModSettings
    {
        public Mod Mod;
        public virtual void ExposeData() { }
        public void Write() => LoadedModManager.WriteModSettings(Mod.Content.PackageId, Mod.GetType().Name, this);
    }

    public static class LoadedModManager
    {
        /// <summary>Where mod settings are saved; the host names it.</summary>
        public static string ConfigFolder = Path.Combine(Path.GetTempPath(), "ModConfig");
        public static readonly List<ModContentPack> RunningMods = new List<ModContentPack>();
        private static readonly List<Mod> mods = new List<Mod>();

        public static T GetMod<T>() where T : Mod => mods.OfType<T>().FirstOrDefault();

        /// <summary>Reads the mod's About/About.xml and constructs every Mod subclass of its assembly.</summary>
        public static ModContentPack LoadMod(string folder, Assembly assembly)
        {
            var about = XDocument.Load(Path.Combine(folder, "About", "About.xml")).Root;
            var pack = new ModContentPack { RootDir = folder, PackageId = about.Element("packageId")?.Value, Assembly = assembly };
            RunningMods.Add(pack);
            foreach (var type in assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(Mod)) && !t.IsAbstract))
                mods.Add((Mod)Activator.CreateInstance(type, pack));
            return pack;
        }

        private static string SettingsPath(string packageId, string modClass) => Path.Combine(ConfigFolder, $"Mod_{packageId}_{modClass}.xml");

        public static T ReadModSettings<T>(string packageId, string modClass) where T : ModSettings, new()
        {
            var settings = new T();
            var path = SettingsPath(packageId, modClass);
            if (File.Exists(path))
            {
                Scribe.mode = LoadSaveMode.LoadingVars;
                Scribe.node = XDocument.Load(path).Root;
                settings.ExposeData();
                Scribe.mode = LoadSaveMode.Inactive;
            }
            return settings;
        }

        public static void WriteModSettings(string packageId, string modClass, ModSettings settings)
        {
            Directory.CreateDirectory(ConfigFolder);
            Scribe.mode = LoadSaveMode.Saving;
            Scribe.node = new XElement("SettingsBlock");
            settings.ExposeData();
            Scribe.mode = LoadSaveMode.Inactive;
            Scribe.node.Save(SettingsPath(packageId, modClass));
        }
    }

    public static class GameHost
    {
        /// <summary>
        /// Starts the game's side for one mod: settings in configFolder, the mod folder of that name found beside
        /// the program or above it, its assembly loaded and its Mod subclasses constructed, then its startup run.
        /// </summary>
        public static ModContentPack Start(string modFolderName, string assemblyName, string configFolder)
        {
            LoadedModManager.ConfigFolder = configFolder;
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, modFolderName, "About", "About.xml")))
                dir = dir.Parent ?? throw new DirectoryNotFoundException(modFolderName);
            var pack = LoadedModManager.LoadMod(Path.Combine(dir.FullName, modFolderName), Assembly.Load(assemblyName));
            StaticConstructorOnStartupUtility.CallAll();
            return pack;
        }
    }

    public static class StaticConstructorOnStartupUtility
    {
        /// <summary>Runs the class constructor of each [StaticConstructorOnStartup] type of the loaded mods.</summary>
        public static void CallAll()
        {
            foreach (var type in LoadedModManager.RunningMods.SelectMany(m => m.Assembly.GetTypes()))
                if (type.IsDefined(typeof(StaticConstructorOnStartupAttribute)))
                    RuntimeHelpers.RunClassConstructor(type.TypeHandle);
        }
    }

    public enum LoadSaveMode { Inactive, Saving, LoadingVars }

    public static class Scribe
    {
        public static LoadSaveMode mode;
        internal static XElement node;
    }

    public static class Scribe_Values
    {
        public static void Look<T>(ref T value, string label, T defaultValue = default, bool forceSave = false)
        {
            // Writes every value here, ignoring defaultValue and forceSave. The game skips a value
            // equal to its default unless forceSave is set, so default settings leave no element
            // in its file.
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                var text = value is Color c ? string.Join(" ", new[] { c.r, c.g, c.b, c.a }.Select(f => f.ToString(CultureInfo.InvariantCulture)))
                    : Convert.ToString(value, CultureInfo.InvariantCulture);
                Scribe.node.Add(new XElement(label, text));
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                var text = Scribe.node.Element(label)?.Value;
                if (text == null) value = defaultValue;
                else if (typeof(T) == typeof(Color))
                {
                    var f = text.Split(' ').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                    value = (T)(object)new Color(f[0], f[1], f[2], f[3]);
                }
                else if (typeof(T).IsEnum) value = (T)Enum.Parse(typeof(T), text);
                else value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
        }
    }

    /// <summary>Finds a texture under the loaded mods' Textures/ folders; the game's own UI/ art is a named placeholder.</summary>
    public static class ContentFinder<T> where T : class
    {
        private static readonly Dictionary<string, Texture2D> loaded = new Dictionary<string, Texture2D>();

        public static T Get(string itemPath, bool reportFailure = true)
        {
            if (!loaded.TryGetValue(itemPath, out var tex) &&
                (itemPath.StartsWith("UI/") || LoadedModManager.RunningMods.Any(m => File.Exists(Path.Combine(m.RootDir, "Textures", itemPath + ".png")))))
                loaded[itemPath] = tex = new Texture2D(itemPath);
            if (tex == null && reportFailure) Log.Error("Could not load " + typeof(T).Name + " at " + itemPath);
            return tex as T;
        }
    }

    public abstract class Window
    {
        public abstract void DoWindowContents(Rect inRect);
        public virtual void PreClose() { }

        /// <summary>Draws one frame, with a mouse click at that position if one is given, and returns what was drawn.</summary>
        public List<Drawn> DrawFrame(Vector2? click = null)
        {
            Event.current = new Event { type = click.HasValue ? EventType.MouseDown : EventType.Repaint, mousePosition = click ?? default };
            DrawLog.Entries.Clear();
            DoWindowContents(new Rect(0f, 0f, 860f, 700f));
            return DrawLog.Entries.ToList();
        }

        public void Close()
        {
            PreClose();
            Find.WindowStack.Windows.Remove(this);
        }
    }

    public class WindowStack
    {
        public readonly List<Window> Windows = new List<Window>();
        public void Add(Window window) => Windows.Add(window);
    }

    /// <summary>A mod's settings window: its title row, then the mod's contents; closing it writes the settings.</summary>
    public class Dialog_ModSettings : Window
    {
        private readonly Mod mod;

        public Dialog_ModSettings(Mod mod) { this.mod = mod; }

        public override void DoWindowContents(Rect inRect)
        {
            GUI.Label(new Rect(inRect.x, inRect.y, inRect.width, 35f), mod.SettingsCategory(), Text.CurFontStyle);
            mod.DoSettingsWindowContents(new Rect(inRect.x, inRect.y + 40f, inRect.width, inRect.height - 40f));
        }

        public override void PreClose() => mod.WriteSettings();
    }
}
