/*
 * Holds global audio options and per-category settings, and converts them to and from ConfigNode.
 * Read starts from defaults, replaces each value found in the node with Values applying range
 * limits, and merges CATEGORY child nodes. Write emits the same keys plus a schema number.
 * Category entries are created on demand by For, so any category looked up at runtime is also
 * saved.
 */
using System.Collections.Generic;
using System.Globalization;

namespace DeploymentSounds
{
    /// <summary>
    /// Profile holds a catalog profile id; Select falls back to the category default when it names
    /// no known profile.
    /// </summary>
    internal sealed class CategorySettings
    {
        public bool Enabled = true;
        public float Volume = 1f;
        public float Open = 1f;
        public float Close = 1f;
        public string Profile = "";
    }

    internal sealed class Settings
    {
        private readonly Dictionary<string, CategorySettings> categories =
            new Dictionary<string, CategorySettings>();

        public bool Enabled = true;
        public bool Muted;
        public bool Vacuum = true;
        public bool Debug;
        public bool Nearby = true;
        public float Master = 1f;
        public float Distance = 100f;
        public float Interior = 0.75f;
        public float Exterior = 1f;
        public float Pressure = 0.8f;
        public float Vibration = 0.35f;
        public float PitchRandom = 0.055f;
        public float GainRandom = 0.1f;
        public float Fade = 0.12f;
        public float Spatial = 1f;
        public float IdleHz = 16f;
        public int Voices = 10;
        public string Language = "en-us";

        /// <summary>
        /// Never returns null: the first lookup of an id stores a default entry, which Write then
        /// saves.
        /// </summary>
        public CategorySettings For(string id)
        {
            if (!categories.TryGetValue(id, out CategorySettings result))
            {
                result = new CategorySettings();
                categories.Add(id, result);
            }
            return result;
        }

        public Profile Select(Category category, Catalog catalog)
        {
            return catalog.Profiles.TryGetValue(For(category.Id).Profile, out Profile profile)
                ? profile : category.Default;
        }

        public static Settings Read(ConfigNode node)
        {
            Settings result = new Settings();
            // A missing node yields pure defaults.
            if (node == null) return result;
            result.Enabled = Values.Flag(node, "enabled", result.Enabled);
            result.Muted = Values.Flag(node, "muted", result.Muted);
            result.Vacuum = Values.Flag(node, "vacuum", result.Vacuum);
            result.Debug = Values.Flag(node, "debug", result.Debug);
            result.Nearby = Values.Flag(node, "nearby", result.Nearby);
            result.Master = Values.Number(node, "master", result.Master, 0f, 5f);
            result.Distance = Values.Number(node, "distance", result.Distance, 10f, 500f);
            result.Interior = Values.Number(node, "interior", result.Interior, 0f, 5f);
            result.Exterior = Values.Number(node, "exterior", result.Exterior, 0f, 5f);
            result.Pressure = Values.Number(node, "pressure", result.Pressure, 0f, 1f);
            result.Vibration = Values.Number(node, "vibration", result.Vibration, 0f, 1f);
            result.PitchRandom = Values.Number(node, "pitchRandom", result.PitchRandom, 0f, 0.25f);
            result.GainRandom = Values.Number(node, "gainRandom", result.GainRandom, 0f, 0.5f);
            result.Fade = Values.Number(node, "fade", result.Fade, 0.02f, 0.6f);
            result.Spatial = Values.Number(node, "spatial", result.Spatial, 0f, 1f);
            result.IdleHz = Values.Number(node, "idleHz", result.IdleHz, 4f, 30f);
            // The value is truncated after clamping: 10.7 becomes 10.
            result.Voices = (int)Values.Number(node, "voices", result.Voices, 1f, 24f);
            // Only ru is kept; any other value becomes en-us.
            result.Language = Values.Text(node, "language", result.Language) == "ru" ? "ru" : "en-us";
            foreach (ConfigNode child in node.GetNodes("CATEGORY"))
            {
                // CATEGORY nodes without an id are skipped.
                string id = Values.Text(child, "id", null);
                if (string.IsNullOrEmpty(id)) continue;
                CategorySettings category = result.For(id);
                category.Enabled = Values.Flag(child, "enabled", category.Enabled);
                category.Volume = Values.Number(child, "volume", category.Volume, 0f, 5f);
                category.Open = Values.Number(child, "open", category.Open, 0f, 5f);
                category.Close = Values.Number(child, "close", category.Close, 0f, 5f);
                // Unlike the other fields, a missing profile key resets the choice instead of
                // keeping its earlier value.
                category.Profile = Values.Text(child, "profile", "");
            }
            return result;
        }

        public ConfigNode Write()
        {
            ConfigNode node = new ConfigNode("DEPLOYMENT_SOUNDS_SETTINGS");
            // The schema number is written for the file format; Read does not check it.
            node.AddValue("schema", 1);
            node.AddValue("enabled", Enabled);
            node.AddValue("muted", Muted);
            node.AddValue("vacuum", Vacuum);
            node.AddValue("debug", Debug);
            node.AddValue("nearby", Nearby);
            WriteFloat(node, "master", Master);
            WriteFloat(node, "distance", Distance);
            WriteFloat(node, "interior", Interior);
            WriteFloat(node, "exterior", Exterior);
            WriteFloat(node, "pressure", Pressure);
            WriteFloat(node, "vibration", Vibration);
            WriteFloat(node, "pitchRandom", PitchRandom);
            WriteFloat(node, "gainRandom", GainRandom);
            WriteFloat(node, "fade", Fade);
            WriteFloat(node, "spatial", Spatial);
            WriteFloat(node, "idleHz", IdleHz);
            node.AddValue("voices", Voices);
            node.AddValue("language", Language);
            foreach (KeyValuePair<string, CategorySettings> pair in categories)
            {
                ConfigNode child = node.AddNode("CATEGORY");
                child.AddValue("id", pair.Key);
                child.AddValue("enabled", pair.Value.Enabled);
                WriteFloat(child, "volume", pair.Value.Volume);
                WriteFloat(child, "open", pair.Value.Open);
                WriteFloat(child, "close", pair.Value.Close);
                child.AddValue("profile", pair.Value.Profile);
            }
            return node;
        }

        private static void WriteFloat(ConfigNode node, string key, float value)
        {
            // The round-trip format with invariant culture writes 0.12f as 0.12 with a dot
            // whatever the locale, and it reads back as the same float.
            node.AddValue(key, value.ToString("R", CultureInfo.InvariantCulture));
        }
    }
}
