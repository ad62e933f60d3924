// Stand-in for the BepInEx plug-in loader's API, not part of the plug-in: the plug-in's base class,
// the attribute that the loader finds it by, and the config folder.
using System;
using System.IO;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.Name = Name;
            this.Version = Version;
        }

        public string Name { get; }

        public string Version { get; }
    }

    public static class Paths
    {
        // The output folder's BepInEx/config unless the host points it elsewhere.
        public static string ConfigPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
    }
}

namespace BepInEx.Configuration
{
    // The loader's settings files; the plug-in names this namespace and uses none of it.
    public class ConfigFile
    {
    }
}
