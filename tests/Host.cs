using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DeploymentSounds;
using KSP.UI.Screens;
using ModuleWheels;
using StandIn;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DeploymentSounds.Tests
{
    /// <summary>
    /// Does the game's part for one test: the plug-in loaded once, then a scene with the shipped
    /// GameData (plus the test's own cfg text), the addon created as its KSPAddon attribute asks,
    /// the toolbar ready, and frames of 0.02 s.
    /// Every test starts from no Settings.cfg unless it gives one, and Dispose leaves the scene.
    /// </summary>
    internal sealed class Host : IDisposable
    {
        public const float Step = 0.02f;
        public static readonly string Repo = FindRepo(AppContext.BaseDirectory);
        public static readonly string SettingsPath;
        public readonly GameObject Root;
        public readonly DeploymentSoundsAddon Addon;
        public readonly Vessel Vessel = new Vessel();
        /// <summary>Short clip names in the order their sounds started.</summary>
        public readonly List<string> Started = new List<string>();
        private readonly Dictionary<AudioSource, string> playing = new Dictionary<AudioSource, string>();

        static Host()
        {
            KSPUtil.ApplicationRootPath = Path.Combine(Path.GetTempPath(), "DeploymentSounds.Tests." + Environment.ProcessId);
            SettingsPath = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", "DeploymentSounds", "PluginData", "Settings.cfg");
            Engine.LoadPlugin(typeof(DeploymentSoundsAddon).Assembly);
        }

        public Host(string cfg = null, string settings = null, GameScenes scene = GameScenes.FLIGHT)
        {
            Addon = Engine.LoadScene(scene).OfType<DeploymentSoundsAddon>().Single();
            Root = Addon.gameObject;
            GameDatabase.Load(Repo).AddConfig(cfg ?? "");
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
            File.Delete(SettingsPath);
            if (settings != null) File.WriteAllText(SettingsPath, "DEPLOYMENT_SOUNDS_SETTINGS\n{\n" + settings + "\n}\n");
            Engine.Log.Clear();
            InputLockManager.Locks.Clear();
            Input.mousePosition = new Vector3(0f, 0f, 0f);
            Camera.main = new GameObject("camera").AddComponent<Camera>();
            CameraManager.Instance = new CameraManager();
            TimeWarp.CurrentRateIndex = 0;
            FlightGlobals.VesselsLoaded = new List<Vessel> { Vessel };
            FlightGlobals.ActiveVessel = Vessel;
            FlightGlobals.ready = true;
            ApplicationLauncher.MakeReady();
            Run(0.1f);
        }

        public ApplicationLauncherButton Button => ApplicationLauncher.Instance.Buttons.Single();

        /// <summary>A part on this host's vessel (or another), which the game then reports as modified.</summary>
        public Part Part(string name = "part", float distance = 10f, Vessel vessel = null)
        {
            Part part = NewPart(name, vessel ?? Vessel, distance);
            GameEvents.onVesselWasModified.Fire(part.vessel);
            return part;
        }

        public static Part NewPart(string name, Vessel vessel, float distance = 10f)
        {
            Part part = new GameObject(name).AddComponent<Part>();
            part.partInfo = new AvailablePart { name = name };
            part.vessel = vessel;
            vessel.parts.Add(part);
            part.staticPressureAtm = 1.0;
            part.transform.position = new Vector3(0f, 0f, distance);
            return part;
        }

        /// <summary>A landing gear, deployed: its position is what the wheel module reports.</summary>
        public ModuleWheelDeployment Gear(float distance = 10f, Vessel vessel = null)
        {
            ModuleWheelDeployment gear = Part("gear", distance, vessel).AddModule<ModuleWheelDeployment>();
            gear.Position = 1f;
            gear.fsm.CurrentState = gear.st_deployed;
            Run(0.1f);
            return gear;
        }

        /// <summary>Moves gears to a position over some seconds; at an end they come to rest.</summary>
        public void Drive(float to, float seconds, params ModuleWheelDeployment[] gears)
        {
            float[] from = gears.Select(gear => gear.Position).ToArray();
            for (float time = Step; time < seconds + Step / 2; time += Step)
            {
                bool last = time + Step > seconds + Step / 2;
                for (int i = 0; i < gears.Length; i++)
                {
                    ModuleWheelDeployment gear = gears[i];
                    gear.Position = from[i] + (to - from[i]) * Math.Min(1f, time / seconds);
                    gear.fsm.CurrentState = last && (to <= 0f || to >= 1f) ? (to <= 0f ? gear.st_retracted : gear.st_deployed)
                        : to > from[i] ? gear.st_deploying : gear.st_retracting;
                }
                Run(Step);
            }
        }

        /// <summary>An animated module with one clip on the part's model.</summary>
        public static AnimationState Clip(Part part, string clip)
        {
            Animation animation = part.FindModelAnimators(clip).FirstOrDefault() ?? part.gameObject.AddComponent<Animation>();
            return animation.AddClip(clip);
        }

        public void Run(float seconds)
        {
            for (float time = 0f; time < seconds - Step / 2; time += Step)
            {
                Engine.Frame(Step);
                foreach (AudioSource source in Sources)
                {
                    string clip = source.isPlaying && source.clip != null ? source.clip.name.Substring(source.clip.name.LastIndexOf('/') + 1) : null;
                    if (clip != null && (!playing.TryGetValue(source, out string was) || was != clip)) Started.Add(clip);
                    playing[source] = clip;
                }
            }
        }

        /// <summary>The air source of each layer (the hull copies play the same clips).</summary>
        public IEnumerable<AudioSource> Sources => Root.GetComponentsInChildren<AudioSource>().Where(s => !s.gameObject.name.EndsWith("hull"));
        public AudioSource[] Sounding => Sources.Where(s => s.isPlaying && s.clip != null).ToArray();
        public Transform[] Voices => Sounding.Select(s => s.transform.parent).Distinct().ToArray();
        public AudioSource Sound(string clip) => Sounding.FirstOrDefault(s => s.clip.name.EndsWith("/" + clip));

        /// <summary>Opens the window and runs a GUI pass; Gui.Lines shows it.</summary>
        public void Open()
        {
            if (!Button.IsOn) Button.Press();
            Run(Step);
        }

        /// <summary>Clicks in one GUI pass and draws the next, which Gui.Lines then shows.</summary>
        public void Click(string caption, int occurrence = 0)
        {
            Gui.Click(caption, occurrence);
            Run(2 * Step);
        }

        public void Slide(string rowLabel, float value)
        {
            Gui.Slide(rowLabel, value);
            Run(Step);
        }

        public string Window => string.Join("\n", Gui.Lines);

        public void Dispose()
        {
            Engine.LoadScene(GameScenes.MAINMENU);
            FlightGlobals.VesselsLoaded.Clear();
        }

        private static string FindRepo(string folder) =>
            File.Exists(Path.Combine(folder, "DeploymentSounds.sln")) ? folder : FindRepo(Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar)));
    }
}
