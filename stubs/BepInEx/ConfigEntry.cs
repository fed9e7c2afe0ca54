// Stand-in de BepInEx.Configuration (réglages de BepInEx) : les entrées de réglage (ConfigEntry<T>),
// leur description (ConfigDescription) et les valeurs acceptées (AcceptableValueBase,
// AcceptableValueList<T>). Types lus et écrits dans le fichier : string, float, int, bool.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }

        public ConfigDefinition Definition { get; }

        public ConfigDescription Description { get; }

        public object DefaultValue { get; }

        public Type SettingType { get; }

        internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = configDescription ?? new ConfigDescription("");
        }

        // La valeur courante, telle qu'écrite dans le fichier.
        internal abstract string ValeurTexte();

        // Prend la valeur écrite dans le fichier si elle se lit et est acceptée ; sinon garde la
        // valeur par défaut. Ne prévient personne : c'est la lecture du fichier.
        internal abstract void LireTexte(string texte);

        internal string DefautTexte()
        {
            return EnTexte(SettingType, DefaultValue);
        }

        internal bool Accepte(object valeur)
        {
            return Description.AcceptableValues == null || Description.AcceptableValues.IsValid(valeur);
        }

        /// <summary>
        /// Only string, float, int and bool are converted here, and any other type throws
        /// NotSupportedException, whereas BepInEx's converter also handles types such as enums and
        /// double.
        /// </summary>
        internal static string EnTexte(Type type, object valeur)
        {
            if (type == typeof(string))
            {
                return (string)valeur ?? "";
            }
            if (type == typeof(float))
            {
                return ((float)valeur).ToString(CultureInfo.InvariantCulture);
            }
            if (type == typeof(int))
            {
                return ((int)valeur).ToString(CultureInfo.InvariantCulture);
            }
            if (type == typeof(bool))
            {
                return (bool)valeur ? "true" : "false";
            }
            throw new NotSupportedException("Type de réglage non pris en charge : " + type.Name);
        }

        internal static bool DepuisTexte(Type type, string texte, out object valeur)
        {
            valeur = null;
            if (type == typeof(string))
            {
                valeur = texte;
                return true;
            }
            if (type == typeof(float))
            {
                bool lu = float.TryParse(texte, NumberStyles.Float, CultureInfo.InvariantCulture, out float f);
                valeur = f;
                return lu;
            }
            if (type == typeof(int))
            {
                bool lu = int.TryParse(texte, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i);
                valeur = i;
                return lu;
            }
            if (type == typeof(bool))
            {
                bool lu = bool.TryParse(texte, out bool b);
                valeur = b;
                return lu;
            }
            throw new NotSupportedException("Type de réglage non pris en charge : " + type.Name);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T valeur;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            valeur = defaultValue;
        }

        // Une valeur refusée par les valeurs acceptées devient la valeur par défaut. Une valeur
        // nouvelle réécrit le fichier et lève ConfigFile.SettingChanged.
        public T Value
        {
            get { return valeur; }
            set
            {
                // A value outside the accepted values falls back to the default here, whereas
                // BepInEx clamps it, which for an AcceptableValueList gives the list's first
                // value.
                T retenue = Accepte(value) ? value : (T)DefaultValue;
                if (EqualityComparer<T>.Default.Equals(valeur, retenue))
                {
                    return;
                }
                valeur = retenue;
                ConfigFile.Change(this);
            }
        }

        internal override string ValeurTexte()
        {
            return EnTexte(typeof(T), valeur);
        }

        /// <summary>
        /// Text that does not parse, or is not accepted, is dropped silently and the default stays;
        /// BepInEx logs a warning for unparsable text and clamps values that are not accepted.
        /// </summary>
        internal override void LireTexte(string texte)
        {
            if (DepuisTexte(typeof(T), texte, out object lue) && Accepte(lue))
            {
                valeur = (T)lue;
            }
        }
    }

    public class ConfigDescription
    {
        public string Description { get; }

        public AcceptableValueBase AcceptableValues { get; }

        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract bool IsValid(object value);

        // La ligne de commentaire écrite dans le fichier sous la valeur par défaut.
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }

        public AcceptableValueList(params T[] acceptableValues)
        {
            AcceptableValues = acceptableValues;
        }

        public override bool IsValid(object value)
        {
            return value is T v && AcceptableValues.Contains(v);
        }

        public override string ToDescriptionString()
        {
            return "# Acceptable values: " + string.Join(", ", AcceptableValues);
        }
    }
}
