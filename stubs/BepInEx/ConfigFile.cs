// Stand-in de BepInEx.Configuration (réglages de BepInEx) : ConfigFile, un vrai fichier .cfg
// lu à la création (sections « [Section] », lignes « Clé = valeur », commentaires « # ») et
// réécrit après chaque Bind et chaque changement de valeur, avec descriptions et valeurs par
// défaut en commentaire pour que l'utilisateur puisse le modifier.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        // Les entrées liées, dans l'ordre des Bind.
        private readonly List<ConfigEntryBase> entrees = new List<ConfigEntryBase>();

        // Les valeurs lues dans le fichier et pas encore liées, en texte brut, dans l'ordre du fichier.
        private readonly List<(string section, string cle, string valeur)> orphelines = new List<(string section, string cle, string valeur)>();

        public string ConfigFilePath { get; }

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                Lire();
            }
            else if (saveOnInit)
            {
                Enregistrer();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        // Un second Bind de la même clé rend la même entrée. Sinon la valeur du fichier, si elle
        // se lit et est acceptée, l'emporte sur la valeur par défaut ; puis le fichier est réécrit.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigEntryBase existante = entrees.Find(e => e.Definition.Section == section && e.Definition.Key == key);
            if (existante != null)
            {
                return (ConfigEntry<T>)existante;
            }
            var entree = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            int i = orphelines.FindIndex(o => o.section == section && o.cle == key);
            if (i >= 0)
            {
                entree.LireTexte(orphelines[i].valeur);
                orphelines.RemoveAt(i);
            }
            entrees.Add(entree);
            Enregistrer();
            return entree;
        }

        // Appelé par une entrée dont la valeur vient de changer : réécrit le fichier puis prévient.
        internal void Change(ConfigEntryBase entree)
        {
            Enregistrer();
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entree));
        }

        private void Lire()
        {
            string section = "";
            foreach (string brute in File.ReadAllLines(ConfigFilePath))
            {
                string ligne = brute.Trim();
                if (ligne.Length == 0 || ligne.StartsWith("#"))
                {
                    continue;
                }
                if (ligne.StartsWith("[") && ligne.EndsWith("]"))
                {
                    section = ligne.Substring(1, ligne.Length - 2).Trim();
                    continue;
                }
                int egal = ligne.IndexOf('=');
                if (egal <= 0)
                {
                    continue;
                }
                string cle = ligne.Substring(0, egal).Trim();
                string valeur = ligne.Substring(egal + 1).Trim();
                orphelines.RemoveAll(o => o.section == section && o.cle == cle);
                orphelines.Add((section, cle, valeur));
            }
        }

        // Écrit chaque section avec ses entrées (description, type, valeur par défaut, valeurs
        // acceptées en commentaire), puis les valeurs lues mais jamais liées.
        private void Enregistrer()
        {
            var texte = new StringBuilder();
            var sections = entrees.Select(e => e.Definition.Section)
                .Concat(orphelines.Select(o => o.section))
                .Distinct()
                .ToList();
            foreach (string section in sections)
            {
                texte.AppendLine("[" + section + "]");
                texte.AppendLine();
                foreach (ConfigEntryBase entree in entrees.Where(e => e.Definition.Section == section))
                {
                    foreach (string ligne in (entree.Description.Description ?? "").Split('\n'))
                    {
                        texte.AppendLine("## " + ligne.TrimEnd('\r'));
                    }
                    texte.AppendLine("# Setting type: " + entree.SettingType.Name);
                    texte.AppendLine("# Default value: " + entree.DefautTexte());
                    if (entree.Description.AcceptableValues != null)
                    {
                        texte.AppendLine(entree.Description.AcceptableValues.ToDescriptionString());
                    }
                    texte.AppendLine(entree.Definition.Key + " = " + entree.ValeurTexte());
                    texte.AppendLine();
                }
                foreach (var orpheline in orphelines.Where(o => o.section == section))
                {
                    texte.AppendLine(orpheline.cle + " = " + orpheline.valeur);
                    texte.AppendLine();
                }
            }
            string dossier = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dossier))
            {
                Directory.CreateDirectory(dossier);
            }
            File.WriteAllText(ConfigFilePath, texte.ToString());
        }
    }

    public class ConfigDefinition
    {
        public string Section { get; }

        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }
    }

    public class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }

        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }
    }
}
