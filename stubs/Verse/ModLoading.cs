/*
 * Plain stand-in for the game's mod loading, written from the mod's callers: it reads a mod folder
 * as the game does (About/About.xml, the DLLs in Assemblies/, every XML file under Defs/, Languages/English/Keyed),
 * constructs each Mod subclass with its ModContentPack, keeps each FloatMenuOptionProvider, binds
 * the [DefOf] classes and serves Translate(). The stand-in's own core defs load first from Core/.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using RimWorld;
using UnityEngine;

namespace Verse
{
    public class ModContentPack
    {
        public string RootDir;
        public string Name;
        public string PackageId;
        public List<Assembly> assemblies = new List<Assembly>();

        public string FolderName => Path.GetFileName(Path.GetFullPath(RootDir).TrimEnd('/', '\\'));
    }

    public abstract class Mod
    {
        private ModSettings modSettings;

        public Mod(ModContentPack content)
        {
            Content = content;
        }

        public ModContentPack Content { get; }

        public virtual string SettingsCategory() => "";

        public virtual void DoSettingsWindowContents(Rect inRect)
        {
        }

        /// <summary>Makes T once, loading it from the mod's settings file when that file exists.</summary>
        public T GetSettings<T>() where T : ModSettings, new()
        {
            if (modSettings == null)
            {
                modSettings = new T { Mod = this };
                string path = SettingsFilePath;
                if (File.Exists(path))
                {
                    Scribe.LoadFrom(path, modSettings.ExposeData);
                }
            }
            return (T)modSettings;
        }

        public virtual void WriteSettings()
        {
            if (modSettings != null)
            {
                Directory.CreateDirectory(GenFilePaths.ConfigFolderPath);
                Scribe.SaveTo(SettingsFilePath, "SettingsBlock", modSettings.ExposeData);
            }
        }

        public string SettingsFilePath => Path.Combine(GenFilePaths.ConfigFolderPath, $"Mod_{Content.FolderName}_{GetType().Name}.xml");
    }

    public abstract class ModSettings : IExposable
    {
        public Mod Mod;

        public virtual void ExposeData()
        {
        }
    }

    public static class GenFilePaths
    {
        /// <summary>Settable, so a run can keep its settings in a folder of its own.</summary>
        public static string ConfigFolderPath = Path.Combine(Path.GetTempPath(), "GameStandIn", "Config");
    }

    public static class LoadedModManager
    {
        public static readonly List<ModContentPack> RunningMods = new List<ModContentPack>();
        public static readonly List<Mod> ModHandles = new List<Mod>();
        private static readonly List<Assembly> typeSources = new List<Assembly> { typeof(Def).Assembly };
        private static readonly List<Action> crossRefs = new List<Action>();
        private static string currentFile;

        static LoadedModManager()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (_, args) =>
                typeSources.FirstOrDefault(a => a.GetName().Name == new AssemblyName(args.Name).Name);
            foreach (string name in typeof(Def).Assembly.GetManifestResourceNames().Where(n => n.StartsWith("Core.")).OrderBy(n => n))
            {
                var doc = new XmlDocument();
                doc.Load(typeof(Def).Assembly.GetManifestResourceStream(name));
                LoadDefs(doc, name);
            }
            ResolveCrossRefs();
        }

        /// <summary>Loads the mod folder at root: assemblies, Mod subclasses, defs, DefOfs, keyed texts.</summary>
        public static ModContentPack LoadMod(string root)
        {
            var about = new XmlDocument();
            about.Load(Path.Combine(root, "About", "About.xml"));
            var pack = new ModContentPack
            {
                RootDir = root,
                Name = about.DocumentElement["name"]?.InnerText,
                PackageId = about.DocumentElement["packageId"]?.InnerText,
            };
            RunningMods.Add(pack);

            string assemblies = Path.Combine(root, "Assemblies");
            foreach (string dll in Directory.Exists(assemblies) ? Directory.GetFiles(assemblies, "*.dll").OrderBy(f => f) : Enumerable.Empty<string>())
            {
                string name = AssemblyName.GetAssemblyName(dll).Name;
                Assembly asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.LoadFrom(dll);
                pack.assemblies.Add(asm);
                typeSources.Add(asm);
            }

            foreach (Type type in pack.assemblies.SelectMany(a => a.GetTypes()).Where(t => !t.IsAbstract))
            {
                if (typeof(Mod).IsAssignableFrom(type))
                {
                    ModHandles.Add((Mod)Activator.CreateInstance(type, pack));
                }
                else if (typeof(FloatMenuOptionProvider).IsAssignableFrom(type))
                {
                    FloatMenuMakerMap.providers.Add((FloatMenuOptionProvider)Activator.CreateInstance(type));
                }
            }

            string defs = Path.Combine(root, "Defs");
            foreach (string file in Directory.Exists(defs) ? Directory.GetFiles(defs, "*.xml", SearchOption.AllDirectories).OrderBy(f => f) : Enumerable.Empty<string>())
            {
                var doc = new XmlDocument();
                doc.Load(file);
                LoadDefs(doc, file);
            }
            ResolveCrossRefs();
            BindDefOfs();

            // Only English keyed texts are read here; the game reads the active language's folder
            // and falls back to English for keys it lacks.
            string keyed = Path.Combine(root, "Languages", "English", "Keyed");
            foreach (string file in Directory.Exists(keyed) ? Directory.GetFiles(keyed, "*.xml").OrderBy(f => f) : Enumerable.Empty<string>())
            {
                var doc = new XmlDocument();
                doc.Load(file);
                foreach (XmlElement entry in doc.DocumentElement.ChildNodes.OfType<XmlElement>())
                {
                    Translator.keyed[entry.Name] = entry.InnerText;
                }
            }
            return pack;
        }

        private static void LoadDefs(XmlDocument doc, string file)
        {
            currentFile = file;
            foreach (XmlElement element in doc.DocumentElement.ChildNodes.OfType<XmlElement>())
            {
                Type defType = ResolveType(element.Name);
                if (defType == null || !typeof(Def).IsAssignableFrom(defType))
                {
                    Log.Error($"{file}: <{element.Name}> is no def type");
                    continue;
                }
                object def = ReadObject(element, defType);
                typeof(DefDatabase<>).MakeGenericType(defType).GetMethod("Add").Invoke(null, new[] { def });
            }
        }

        private static object ReadObject(XmlElement element, Type type)
        {
            string className = element.GetAttribute("Class");
            if (className.Length > 0)
            {
                type = ResolveType(className) ?? type;
            }
            object obj = Activator.CreateInstance(type);
            foreach (XmlElement child in element.ChildNodes.OfType<XmlElement>())
            {
                FieldInfo field = type.GetField(child.Name, BindingFlags.Public | BindingFlags.Instance);
                if (field == null)
                {
                    Log.Error($"{currentFile}: <{child.Name}> names no field of {type.Name}");
                    continue;
                }
                if (typeof(Def).IsAssignableFrom(field.FieldType))
                {
                    string name = child.InnerText.Trim();
                    crossRefs.Add(() => field.SetValue(obj, FindDef(field.FieldType, name)));
                }
                else
                {
                    field.SetValue(obj, ReadValue(child, field.FieldType));
                }
            }
            return obj;
        }

        private static object ReadValue(XmlElement element, Type type)
        {
            string text = element.InnerText.Trim();
            if (type == typeof(string))
            {
                return element.InnerText;
            }
            if (type == typeof(Type))
            {
                Type resolved = ResolveType(text);
                if (resolved == null)
                {
                    Log.Error($"{currentFile}: no type named {text}");
                }
                return resolved;
            }
            if (type.IsEnum)
            {
                return Enum.Parse(type, text);
            }
            if (type.IsPrimitive)
            {
                return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type itemType = type.GetGenericArguments()[0];
                var list = (System.Collections.IList)Activator.CreateInstance(type);
                foreach (XmlElement li in element.ChildNodes.OfType<XmlElement>())
                {
                    if (typeof(Def).IsAssignableFrom(itemType))
                    {
                        string name = li.InnerText.Trim();
                        crossRefs.Add(() => list.Add(FindDef(itemType, name)));
                    }
                    else
                    {
                        list.Add(ReadValue(li, itemType));
                    }
                }
                return list;
            }
            return ReadObject(element, type);
        }

        private static void ResolveCrossRefs()
        {
            foreach (Action resolve in crossRefs)
            {
                resolve();
            }
            crossRefs.Clear();
        }

        private static object FindDef(Type defType, string name)
        {
            object def = typeof(DefDatabase<>).MakeGenericType(defType).GetMethod("GetNamedSilentFail").Invoke(null, new object[] { name });
            if (def == null)
            {
                Log.Error($"No {defType.Name} named {name} for a reference");
            }
            return def;
        }

        private static Type ResolveType(string name)
        {
            return typeSources.SelectMany(a => a.GetTypes()).FirstOrDefault(t => t.FullName == name)
                ?? typeSources.SelectMany(a => a.GetTypes()).FirstOrDefault(t => t.Name == name);
        }

        private static void BindDefOfs()
        {
            DefOfHelper.bound = true;
            foreach (Type defOf in typeSources.SelectMany(a => a.GetTypes()).Where(t => t.IsDefined(typeof(DefOfAttribute), false)))
            {
                foreach (FieldInfo field in defOf.GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => typeof(Def).IsAssignableFrom(f.FieldType)))
                {
                    object def = typeof(DefDatabase<>).MakeGenericType(field.FieldType).GetMethod("GetNamedSilentFail").Invoke(null, new object[] { field.Name });
                    if (def == null)
                    {
                        Log.Error($"DefOf field {defOf.Name}.{field.Name}: no {field.FieldType.Name} of that name was loaded");
                    }
                    field.SetValue(null, def);
                }
            }
        }
    }

    public static class Translator
    {
        internal static readonly Dictionary<string, string> keyed = new Dictionary<string, string>();

        public static bool CanTranslate(this string key) => keyed.ContainsKey(key);

        /// <summary>Fills {0}, {1}, ... with the arguments; a missing key shows as missing.</summary>
        public static string Translate(this string key, params object[] args)
        {
            if (!keyed.TryGetValue(key, out string text))
            {
                return "MISSING: " + key;
            }
            return args.Length == 0 ? text : string.Format(CultureInfo.InvariantCulture, text, args);
        }
    }
}
