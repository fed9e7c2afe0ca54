// Stand-in de BepInEx (chargeur de plug-ins) : BaseUnityPlugin, la classe de base d'un plug-in,
// ses informations (PluginInfo), ses attributs (BepInPlugin, BepInDependency) et les dossiers de
// BepInEx (Paths), fixés par l'hôte avant la création du plug-in.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public static class Paths
    {
        // Dossier des fichiers de réglages (.cfg).
        public static string ConfigPath { get; set; }

        // Dossier des plug-ins.
        public static string PluginPath { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }

        public string Name { get; }

        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public string DependencyGUID { get; }

        public DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags flags)
        {
            this.DependencyGUID = DependencyGUID;
            Flags = flags;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }

        // Chemin du fichier du plug-in (son assembly), dans le dossier des plug-ins.
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }

        // Lit l'attribut [BepInPlugin] du plug-in et prépare ses informations, son journal
        // et son fichier de réglages, comme BepInEx avant d'appeler Awake.
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo
            {
                Metadata = meta,
                Location = Path.Combine(Paths.PluginPath, Path.GetFileName(GetType().Assembly.Location))
            };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false);
        }
    }
}
