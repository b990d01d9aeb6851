/*
 * Gathers translation tables from every DEPLOYMENT_SOUND_LANGUAGE config node into per-language
 * maps, keyed by each node's id. Get tries the requested language, then en-us, and finally returns
 * the key itself.
 */
using System;
using System.Collections.Generic;

namespace DeploymentSounds
{
    internal sealed class Localization
    {
        private readonly Dictionary<string, Dictionary<string, string>> languages = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);

        public Localization()
        {
            foreach (ConfigNode node in GameDatabase.Instance.GetConfigNodes("DEPLOYMENT_SOUND_LANGUAGE"))
            {
                string id = Values.Text(node, "id", null);
                if (String.IsNullOrEmpty(id))
                    continue;
                // Nodes sharing an id merge into one table, and later values overwrite earlier
                // ones.
                if (!languages.TryGetValue(id, out Dictionary<string, string> values))
                {
                    values = new Dictionary<string, string>(StringComparer.Ordinal);
                    languages.Add(id, values);
                }
                foreach (ConfigNode.Value value in node.values)
                    if (value.name != "id")
                        values[value.name] = value.value;
            }
        }

        /// <summary>
        /// Lookups are ordinal, so a language id must match its node's id exactly, including case.
        /// </summary>
        public string Get(string key, string language)
        {
            Dictionary<string, string> values;
            if (languages.TryGetValue(language, out values) && values.TryGetValue(key, out string translated))
                return translated;
            if (languages.TryGetValue("en-us", out values) && values.TryGetValue(key, out translated))
                return translated;
            return key;
        }
    }
}
