/*
 * Loads and saves Settings at a fixed path under the add-on's PluginData folder. Load returns
 * defaults when the file is missing, unreadable or lacks the settings node, and logs read errors
 * once. Save writes a temporary sibling and swaps it in, returning false after logging I/O or
 * permission errors once.
 */
using System;
using System.IO;

namespace DeploymentSounds
{
    internal static class SettingsStore
    {
        private static readonly string Pathname = Path.Combine(
            KSPUtil.ApplicationRootPath, "GameData", "DeploymentSounds",
            "PluginData", "Settings.cfg");

        public static Settings Load()
        {
            try
            {
                if (File.Exists(Pathname))
                    return Settings.Read(ConfigNode.Load(Pathname)?.GetNode("DEPLOYMENT_SOUNDS_SETTINGS"));
            }
            catch (Exception error) when (error is IOException ||
                error is UnauthorizedAccessException || error is FormatException)
            {
                Log.WarnOnce("settings-read", "Cannot read settings: " + error.Message);
            }
            return new Settings();
        }

        public static bool Save(Settings settings)
        {
            string temporary = Pathname + ".tmp";
            try
            {
                // The folder is created first, so the first save works on a fresh install.
                Directory.CreateDirectory(Path.GetDirectoryName(Pathname));
                ConfigNode root = new ConfigNode();
                root.AddNode(settings.Write());
                // Temporary sibling plus replacement never exposes a truncated
                // PluginData file after a crash or antivirus interruption.
                if (!root.Save(temporary)) throw new IOException("ConfigNode.Save failed");
                // File.Replace needs an existing destination, so the first save moves the
                // temporary file into place instead.
                if (File.Exists(Pathname)) File.Replace(temporary, Pathname, null);
                else File.Move(temporary, Pathname);
                return true;
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
            {
                Log.WarnOnce("settings-write", "Cannot save settings: " + error.Message);
                return false;
            }
        }
    }
}
