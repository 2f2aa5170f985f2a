// Stand-in for MelonLoader, the game's mod loader, and BoneLib, the mod library with its level hooks and
// BoneMenu. Only the members that MapMemory and the other stand-ins call are here; Host loads the
// melons and runs their frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader.Utils;
using UnityEngine;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        /// <summary>
        /// The version argument is dropped in this stub, unlike MelonLoader, which keeps it on the
        /// attribute.
        /// </summary>
        public MelonInfoAttribute(Type type, string name, string version) => (SystemType, Name) = (type, name);
        public Type SystemType { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        /// <summary>
        /// Both arguments are ignored in this stub, unlike MelonLoader, which keeps the developer
        /// and the game name.
        /// </summary>
        public MelonGameAttribute(string developer, string name) { }
    }

    public sealed record MelonAssembly(Assembly Assembly);

    public abstract class MelonBase
    {
        public static List<MelonBase> RegisteredMelons { get; } = new();
        public MelonAssembly MelonAssembly { get; internal set; } = null!;
        public HarmonyLib.Harmony HarmonyInstance { get; internal set; } = null!;
        public MelonLogger.Instance LoggerInstance { get; internal set; } = null!;
        public virtual void OnInitializeMelon() { }
        public virtual void OnLateInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnApplicationQuit() { }
    }

    public abstract class MelonMod : MelonBase { }

    public static class MelonLogger
    {
        /// <summary>Every line logged, for the host to read back; each is printed too.</summary>
        public static List<string> Lines { get; } = new();

        public sealed class Instance
        {
            private readonly string _name;
            public Instance(string name) => _name = name;
            public void Msg(string text) => Write(text);
            public void Warning(string text) => Write("Warning: " + text);
            public void Error(Exception error) => Write("Error: " + error);

            private void Write(string text)
            {
                Lines.Add($"[{_name}] {text}");
                Console.WriteLine(Lines[^1]);
            }
        }
    }

    public static class MelonCoroutines
    {
        internal static readonly List<IEnumerator> Running = new();

        public static object Start(IEnumerator routine)
        {
            // The routine is only queued, not stepped, in this stub; MelonLoader runs it as a
            // coroutine.
            Running.Add(routine);
            return routine;
        }
    }

    /// <summary>Kept in UserData/MelonPreferences.cfg, a line "Category.Entry = value" each.</summary>
    public static class MelonPreferences
    {
        private static readonly Dictionary<string, Func<object?>> Entries = new();
        private static string FilePath => Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string name) => new(name);

        public static void Save()
        {
            Directory.CreateDirectory(MelonEnvironment.UserDataDirectory);
            File.WriteAllLines(FilePath, Entries.Select(entry => $"{entry.Key} = {entry.Value()}"));
        }

        internal static MelonPreferences_Entry<T> Entry<T>(string key, T value)
        {
            string? saved = File.Exists(FilePath) ? File.ReadLines(FilePath).FirstOrDefault(line => line.StartsWith(key + " = ")) : null;
            var entry = new MelonPreferences_Entry<T> { Value = saved is null ? value : (T)Convert.ChangeType(saved[(key.Length + 3)..], typeof(T)) };
            Entries[key] = () => entry.Value;
            return entry;
        }
    }

    public sealed record MelonPreferences_Category(string Identifier)
    {
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T defaultValue) =>
            MelonPreferences.Entry($"{Identifier}.{identifier}", defaultValue);
    }

    public sealed class MelonPreferences_Entry<T>
    {
        public T Value { get; set; } = default!;
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        public static string UserDataDirectory => Path.Combine(Environment.CurrentDirectory, "UserData");
    }
}

namespace BoneLib
{
    public static class Hooking
    {
        public static event Action<LevelCrate>? OnLevelLoaded;
        public static event Action? OnLevelUnloaded;
        internal static void LevelLoaded(LevelCrate level) => OnLevelLoaded?.Invoke(level);
        internal static void LevelUnloaded() => OnLevelUnloaded?.Invoke();
    }
}

namespace BoneLib.BoneMenu
{
    /// <summary>Colors are taken and not shown: the host lists elements by name.</summary>
    public abstract class Element
    {
        public string ElementName { get; set; } = "";
    }

    public sealed class FunctionElement : Element
    {
        internal Action Action = null!;
    }

    public sealed class BoolElement : Element
    {
        public bool Value { get; internal set; }
        internal Action<bool> Changed = null!;
    }

    public sealed class Page : Element
    {
        public static Page Root { get; } = new() { ElementName = "Root" };
        public List<Element> Elements { get; } = new();
        /// <summary>The stand-in shows every element on one page, so it makes no index pages.</summary>
        public List<Page> IndexPages { get; } = new();

        public Page CreatePage(string name, Color color, int maxElements = 0) => Add(new Page { ElementName = name });
        public FunctionElement CreateFunction(string name, Color color, Action action) => Add(new FunctionElement { ElementName = name, Action = action });
        public BoolElement CreateBool(string name, Color color, bool value, Action<bool> changed) => Add(new BoolElement { ElementName = name, Value = value, Changed = changed });
        public void RemoveAll() => Elements.Clear();

        private T Add<T>(T element) where T : Element
        {
            Elements.Add(element);
            return element;
        }
    }

    /// <summary>Nothing is drawn, so opening a page changes nothing that the host lists.</summary>
    public static class Menu
    {
        public static void OpenPage(Page page) { }
    }
}
