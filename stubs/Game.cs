/*
 * Stand-in for the game's API: a plain replacement holding only the members the add-on calls,
 * plus what a host needs to drive it (firing events, pressing the toolbar button, building parts
 * in code). ConfigNode and GameDatabase do real work: the .cfg text format is read and written,
 * and GameData is loaded from a folder. The rest is plain state that a host sets and reads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

public sealed class ConfigNode
{
    public sealed class Value
    {
        public string name, value;
        public Value(string name, string value) { this.name = name; this.value = value; }
    }

    public string name;
    public readonly List<Value> values = new List<Value>();
    public readonly List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode() : this("") { }
    public ConfigNode(string name) { this.name = name; }

    public string GetValue(string name) => values.FirstOrDefault(v => v.name == name)?.value;
    public bool HasValue(string name) => values.Any(v => v.name == name);
    public ConfigNode GetNode(string name) => nodes.FirstOrDefault(n => n.name == name);
    public ConfigNode[] GetNodes(string name) => nodes.Where(n => n.name == name).ToArray();
    public bool HasNode(string name) => nodes.Any(n => n.name == name);
    public void AddValue(string name, object value) => values.Add(new Value(name, Convert.ToString(value, CultureInfo.InvariantCulture)));
    public ConfigNode AddNode(ConfigNode node) { nodes.Add(node); return node; }
    public ConfigNode AddNode(string name) => AddNode(new ConfigNode(name));

    public ConfigNode CreateCopy()
    {
        ConfigNode copy = new ConfigNode(name);
        foreach (Value value in values) copy.values.Add(new Value(value.name, value.value));
        foreach (ConfigNode node in nodes) copy.nodes.Add(node.CreateCopy());
        return copy;
    }

    /// <summary>
    /// Reads the .cfg format: "key = value" lines and named nodes in braces, "//" comments. The
    /// unnamed node returned holds the text's top-level values and nodes.
    /// </summary>
    public static ConfigNode Parse(string text)
    {
        ConfigNode root = new ConfigNode();
        Stack<ConfigNode> open = new Stack<ConfigNode>();
        open.Push(root);
        string pending = null;
        foreach (string raw in text.Split('\n'))
        {
            int comment = raw.IndexOf("//", StringComparison.Ordinal);
            string line = (comment < 0 ? raw : raw.Substring(0, comment)).Trim();
            while (line.Length > 0)
            {
                int brace = line.IndexOfAny(new[] { '{', '}' });
                string head = (brace < 0 ? line : line.Substring(0, brace)).Trim();
                int equals = head.IndexOf('=');
                if (equals >= 0) open.Peek().values.Add(new Value(head.Substring(0, equals).Trim(), head.Substring(equals + 1).Trim()));
                else if (head.Length > 0) pending = head;
                if (brace < 0) break;
                if (line[brace] == '{') { open.Push(open.Peek().AddNode(pending ?? "")); pending = null; }
                else if (open.Count > 1) open.Pop();
                line = line.Substring(brace + 1).Trim();
            }
        }
        return root;
    }

    public static ConfigNode Load(string path) => File.Exists(path) ? Parse(File.ReadAllText(path)) : null;

    /// <summary>Writes this node's values and nodes as the top level of the file.</summary>
    public bool Save(string path)
    {
        StringBuilder text = new StringBuilder();
        Write(text, "");
        try { File.WriteAllText(path, text.ToString()); return true; }
        catch (Exception error) when (error is IOException || error is UnauthorizedAccessException) { return false; }
    }

    private void Write(StringBuilder text, string indent)
    {
        foreach (Value value in values) text.Append(indent).Append(value.name).Append(" = ").Append(value.value).Append('\n');
        foreach (ConfigNode node in nodes)
        {
            text.Append(indent).Append(node.name).Append('\n').Append(indent).Append("{\n");
            node.Write(text, indent + "\t");
            text.Append(indent).Append("}\n");
        }
    }
}

/// <summary>
/// Loads the top-level nodes of every .cfg under root/GameData, and the textures (.png) and
/// audio clips (.wav) there, each by its URL: its path under GameData without the extension.
/// PluginData folders are skipped.
/// </summary>
public sealed class GameDatabase
{
    private readonly List<ConfigNode> configs = new List<ConfigNode>();
    private readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
    private readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();

    public static GameDatabase Instance { get; private set; }

    public static GameDatabase Load(string root)
    {
        GameDatabase database = new GameDatabase();
        string gameData = Path.Combine(root, "GameData");
        IEnumerable<string> files = Directory.Exists(gameData) ? Directory.GetFiles(gameData, "*", SearchOption.AllDirectories) : new string[0];
        foreach (string file in files.OrderBy(f => f, StringComparer.Ordinal))
        {
            string relative = file.Substring(gameData.Length + 1).Replace('\\', '/');
            if (relative.Split('/').Contains("PluginData")) continue;
            string url = relative.Substring(0, relative.Length - Path.GetExtension(relative).Length);
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".cfg": database.AddConfig(File.ReadAllText(file)); break;
                // Every .png becomes a blank 1x1 texture named by its URL, and its pixels are
                // never read, unlike the game, which loads the image. Only .png textures and .wav
                // clips are loaded here, while the game also reads other formats such as .dds
                // textures and .ogg audio.
                case ".png": database.textures[url] = new Texture2D(1, 1, TextureFormat.RGBA32, false) { name = url }; break;
                case ".wav":
                    float? length = WaveLength(File.ReadAllBytes(file));
                    if (length != null) database.clips[url] = new AudioClip { name = url, length = length.Value };
                    break;
            }
        }
        return Instance = database;
    }

    /// <summary>Host: adds the top-level nodes of a .cfg text, as if it were another file.</summary>
    public void AddConfig(string text) => configs.AddRange(ConfigNode.Parse(text).nodes);

    public ConfigNode[] GetConfigNodes(string type) => configs.Where(n => n.name == type).ToArray();
    public Texture2D GetTexture(string url, bool asNormalMap) => textures.TryGetValue(url, out Texture2D texture) ? texture : null;
    public AudioClip GetAudioClip(string url) => clips.TryGetValue(url, out AudioClip clip) ? clip : null;

    /// <summary>Seconds of a RIFF WAVE file: its data chunk's size over the fmt chunk's byte rate.</summary>
    private static float? WaveLength(byte[] data)
    {
        if (data.Length < 12 || Encoding.ASCII.GetString(data, 0, 4) != "RIFF" || Encoding.ASCII.GetString(data, 8, 4) != "WAVE") return null;
        int byteRate = 0;
        for (int at = 12; at + 8 <= data.Length; )
        {
            string id = Encoding.ASCII.GetString(data, at, 4);
            int size = BitConverter.ToInt32(data, at + 4);
            if (id == "fmt " && size >= 12) byteRate = BitConverter.ToInt32(data, at + 16);
            if (id == "data") return byteRate > 0 ? size / (float)byteRate : (float?)null;
            at += 8 + size + (size & 1);
        }
        return null;
    }
}

public static class KSPUtil
{
    public static string ApplicationRootPath { get; set; } = "";
}

public enum GameScenes { LOADING, MAINMENU, SETTINGS, CREDITS, SPACECENTER, EDITOR, FLIGHT, TRACKSTATION }

public static class HighLogic
{
    public static GameScenes LoadedScene { get; set; } = GameScenes.LOADING;
    public static bool LoadedSceneIsFlight => LoadedScene == GameScenes.FLIGHT;
    public static bool LoadedSceneIsEditor => LoadedScene == GameScenes.EDITOR;
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class KSPAddon : Attribute
{
    public enum Startup { Instantly, EveryScene }
    /// <summary>Instantly: created once, as the plug-in loads; EveryScene: with each scene load. once is not kept.</summary>
    public readonly Startup startup;
    public KSPAddon(Startup startup, bool once) { this.startup = startup; }
}

public sealed class EventVoid
{
    private readonly List<Action> handlers = new List<Action>();
    public void Add(Action handler) => handlers.Add(handler);
    public void Remove(Action handler) => handlers.Remove(handler);
    public void Fire() { foreach (Action handler in handlers.ToArray()) handler(); }
}

public sealed class EventData<T>
{
    private readonly List<Action<T>> handlers = new List<Action<T>>();
    public void Add(Action<T> handler) => handlers.Add(handler);
    public void Remove(Action<T> handler) => handlers.Remove(handler);
    public void Fire(T data) { foreach (Action<T> handler in handlers.ToArray()) handler(data); }
}

public sealed class EventData<T1, T2>
{
    private readonly List<Action<T1, T2>> handlers = new List<Action<T1, T2>>();
    public void Add(Action<T1, T2> handler) => handlers.Add(handler);
    public void Remove(Action<T1, T2> handler) => handlers.Remove(handler);
    public void Fire(T1 first, T2 second) { foreach (Action<T1, T2> handler in handlers.ToArray()) handler(first, second); }
}

public sealed class PartVariant { }

public static class GameEvents
{
    public static readonly EventVoid onGUIApplicationLauncherReady = new EventVoid();
    public static readonly EventVoid onGUIApplicationLauncherDestroyed = new EventVoid();
    public static readonly EventVoid onHideUI = new EventVoid();
    public static readonly EventVoid onShowUI = new EventVoid();
    public static readonly EventVoid onGamePause = new EventVoid();
    public static readonly EventVoid onGameUnpause = new EventVoid();
    public static readonly EventData<Vessel> onVesselChange = new EventData<Vessel>();
    public static readonly EventData<Vessel> onVesselWasModified = new EventData<Vessel>();
    public static readonly EventData<Vessel> onVesselLoaded = new EventData<Vessel>();
    public static readonly EventData<Vessel> onVesselUnloaded = new EventData<Vessel>();
    public static readonly EventData<Vessel> onVesselDestroy = new EventData<Vessel>();
    public static readonly EventData<Vessel> onVesselGoOnRails = new EventData<Vessel>();
    public static readonly EventData<Vessel> onVesselGoOffRails = new EventData<Vessel>();
    public static readonly EventData<Part> onPartDie = new EventData<Part>();
    public static readonly EventData<Part> onPartRepaired = new EventData<Part>();
    public static readonly EventData<Part, PartVariant> onVariantApplied = new EventData<Part, PartVariant>();
    public static readonly EventData<ConfigNode> onGameStateLoad = new EventData<ConfigNode>();
}

[Flags]
public enum ControlTypes : ulong { ALL_SHIP_CONTROLS = 0xFFFF }

public static class InputLockManager
{
    /// <summary>Host: the locks that are set, by id.</summary>
    public static readonly Dictionary<string, ControlTypes> Locks = new Dictionary<string, ControlTypes>();
    /// <summary>
    /// The lock is only recorded in Locks, and nothing here reads it to block input, unlike the
    /// game, where a set lock holds back the controls it names.
    /// </summary>
    public static ControlTypes SetControlLock(ControlTypes types, string id) => Locks[id] = types;
    public static void RemoveControlLock(string id) => Locks.Remove(id);
}

public sealed class CameraManager
{
    public enum CameraMode { Flight, IVA, Internal }
    public static CameraManager Instance { get; set; }
    public CameraMode currentCameraMode;
    public static Camera GetCurrentCamera() => Camera.main;
}

public static class FlightGlobals
{
    public static bool ready { get; set; }
    public static List<Vessel> VesselsLoaded { get; set; } = new List<Vessel>();
    public static Vessel ActiveVessel { get; set; }
    public static Vector3 camera_position { get; set; }
}

public static class TimeWarp
{
    public enum Modes { HIGH, LOW }
    public static Modes WarpMode { get; set; }
    public static int CurrentRateIndex { get; set; }
}

public sealed class Vessel
{
    public readonly List<Part> parts = new List<Part>();
    public bool loaded = true;
    public bool packed;
}

public sealed class AvailablePart
{
    public string name;
    public Part partPrefab;
}

public class Part : MonoBehaviour
{
    public AvailablePart partInfo;
    public readonly List<PartModule> Modules = new List<PartModule>();
    public Vessel vessel;
    public double staticPressureAtm;

    /// <summary>The animators on the part's model that hold the named clip.</summary>
    public Animation[] FindModelAnimators(string clipName) =>
        gameObject.GetComponentsInChildren<Animation>().Where(a => a[clipName] != null).ToArray();

    /// <summary>Host: adds a module as the game does, named after its class, loaded from node.</summary>
    public T AddModule<T>(ConfigNode node = null) where T : PartModule
    {
        T module = gameObject.AddComponent<T>();
        module.part = this;
        module.moduleName = typeof(T).Name;
        Modules.Add(module);
        if (node != null) module.OnLoad(node);
        return module;
    }
}

public class PartModule : MonoBehaviour
{
    public Part part;
    public string moduleName;
    public virtual void OnLoad(ConfigNode node) { }
}

public class ModuleCargoBay : PartModule
{
    public int DeployModuleIndex = -1;
    public float closedPosition;
}

public class ModuleDockingNode : PartModule
{
    public int deployAnimationController = -1;
}

public class ModuleAnimateGeneric : PartModule
{
    public string animationName;
    public bool AnimationIsDisabledByVariant;
    public Animation GetAnimation() => part.FindModelAnimators(animationName).FirstOrDefault();
    public bool IsMoving() => GetAnimation()?.IsPlaying(animationName) == true;
    public float GetScalar => GetAnimation()?[animationName]?.normalizedTime ?? 0f;
}

public class ModuleDeployablePart : PartModule
{
    public enum DeployState { RETRACTED, RETRACTING, EXTENDED, EXTENDING, BROKEN }
    public string animationName;
    public DeployState deployState;
}

public class ModuleDeployableSolarPanel : ModuleDeployablePart { }
public class ModuleDeployableAntenna : ModuleDeployablePart { }
public class ModuleDeployableRadiator : ModuleDeployablePart { }

public class ModuleAnimationGroup : PartModule
{
    public string deployAnimationName, deactivateAnimationName;
    public bool isDeployed;
}

public class RetractableLadder : PartModule
{
    public string ladderRetractAnimationName;
    public string StateName;
}

public sealed class KFSMState
{
    public readonly string name;
    public KFSMState(string name) { this.name = name; }
}

public sealed class KerbalFSM
{
    public KFSMState CurrentState;
}

namespace ModuleWheels
{
    public class ModuleWheelDeployment : PartModule
    {
        public string animationStateName;
        public float retractedPosition, deployedPosition = 1f, Position;
        public KerbalFSM fsm = new KerbalFSM();
        public KFSMState st_inoperable = new KFSMState("inoperable"), st_deploying = new KFSMState("deploying"),
            st_retracting = new KFSMState("retracting"), st_retracted = new KFSMState("retracted"), st_deployed = new KFSMState("deployed");
    }
}

namespace KSP.UI.Screens
{
    public sealed class ApplicationLauncher
    {
        [Flags]
        public enum AppScenes { SPACECENTER = 1, FLIGHT = 2, MAPVIEW = 4, VAB = 8, SPH = 16, TRACKSTATION = 32 }

        public static ApplicationLauncher Instance { get; private set; }
        public static bool Ready { get; private set; }
        /// <summary>Host: the buttons on the toolbar.</summary>
        public readonly List<ApplicationLauncherButton> Buttons = new List<ApplicationLauncherButton>();

        /// <summary>Host: the toolbar comes up and says so.</summary>
        public static void MakeReady()
        {
            Instance = new ApplicationLauncher();
            Ready = true;
            GameEvents.onGUIApplicationLauncherReady.Fire();
        }

        /// <summary>
        /// visibleInScenes and the hover, enable and disable callbacks are ignored here: the button
        /// shows in every scene and only onTrue or onFalse ever run, while the game uses the others
        /// too.
        /// </summary>
        public ApplicationLauncherButton AddModApplication(Action onTrue, Action onFalse, Action onHover, Action onHoverOut,
            Action onEnable, Action onDisable, AppScenes visibleInScenes, Texture texture)
        {
            ApplicationLauncherButton button = new ApplicationLauncherButton(onTrue, onFalse, texture);
            Buttons.Add(button);
            return button;
        }

        public void RemoveModApplication(ApplicationLauncherButton button) => Buttons.Remove(button);
    }

    public sealed class ApplicationLauncherButton
    {
        private readonly Action onTrue, onFalse;
        internal ApplicationLauncherButton(Action onTrue, Action onFalse, Texture texture) { this.onTrue = onTrue; this.onFalse = onFalse; Texture = texture; }
        /// <summary>Host: the icon shown, and whether the button is on.</summary>
        public Texture Texture { get; private set; }
        public bool IsOn { get; private set; }

        /// <summary>Host: a click turns the button on or off and runs its callback.</summary>
        public void Press()
        {
            IsOn = !IsOn;
            (IsOn ? onTrue : onFalse)?.Invoke();
        }

        public void SetFalse(bool makeCall)
        {
            bool wasOn = IsOn;
            IsOn = false;
            if (makeCall && wasOn) onFalse?.Invoke();
        }

        public void SetTexture(Texture texture) => Texture = texture;
    }
}
