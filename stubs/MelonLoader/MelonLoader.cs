// Stand-in for the MelonLoader mod loader: the mod's base class, its log and folders, and the
// loader's own part, which loads a mod by its MelonInfo, patches it with Harmony and calls its hooks.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type; Name = name; Version = version; Author = author;
        }
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }

    public abstract class MelonMod
    {
        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnSceneWasUnloaded(int buildIndex, string sceneName) { }
    }

    public static class MelonLogger
    {
        public static void Msg(string txt) { Console.WriteLine(txt); }
        public static void Warning(string txt) { Console.WriteLine("[WARNING] " + txt); }
        public static void Error(string txt) { Console.WriteLine("[ERROR] " + txt); }
    }

    // The loader's part, which the game's process drives: load, frames, scene unloads.
    public static class Loader
    {
        private static readonly List<MelonMod> Mods = new List<MelonMod>();

        public static MelonMod Load(Assembly assembly)
        {
            MelonInfoAttribute info = assembly.GetCustomAttribute<MelonInfoAttribute>();
            if (info == null) { MelonLogger.Error("No MelonInfo in " + assembly.GetName().Name); return null; }
            MelonMod mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            new HarmonyLib.Harmony(info.Name).PatchAll(assembly);
            MelonLogger.Msg(string.Format("Loaded {0} v{1} by {2}", info.Name, info.Version, info.Author));
            Mods.Add(mod);
            mod.OnInitializeMelon();
            return mod;
        }

        public static void RunFrame(float deltaTime)
        {
            UnityEngine.Object.Step(deltaTime);
            foreach (MelonMod mod in Mods) mod.OnUpdate();
            UnityEngine.Time.frameCount++;
        }

        public static void UnloadScene(int buildIndex, string sceneName)
        {
            UnityEngine.Object.UnloadScene();
            foreach (MelonMod mod in Mods) mod.OnSceneWasUnloaded(buildIndex, sceneName);
        }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        // UserData under the game's folder, the current directory.
        public static string UserDataDirectory { get { return Path.Combine(Directory.GetCurrentDirectory(), "UserData"); } }
    }
}
