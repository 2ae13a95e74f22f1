// Stand-in for the BepInEx plugin loader: plugin base class, attribute, log source and its Harmony fork's UnpatchSelf.
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.Name = Name;
        }

        public string Name { get; }
    }

    /// <summary>
    /// A plugin component; its Logger is named after the plugin's BepInPlugin name.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin? metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new Logging.ManualLogSource(metadata?.Name ?? GetType().Name);
        }

        protected Logging.ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Prints "[Level  :Source] text" to standard output, as the loader's console does.
    /// </summary>
    public sealed class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Write("Info", data);

        public void LogWarning(object data) => Write("Warning", data);

        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{sourceName}] {data}");
    }
}

namespace HarmonyLib
{
    /// <summary>
    /// Stand-in for the loader's Harmony fork, which adds UnpatchSelf to Harmony.
    /// </summary>
    public static class HarmonyExtensions
    {
        /// <summary>
        /// Removes every patch made by this Harmony instance's id.
        /// </summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
