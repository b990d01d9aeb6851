/*
 * Does the game's part, and no more, on the stand-in of the engine and the game: loads GameData
 * from a game root folder (default: the current one), loads GameData's plug-ins, enters flight,
 * where each KSPAddon is created as its attribute asks, builds a small vessel in code and runs
 * frames at a fixed step while it moves parts and uses the toolbar button and the window. It
 * prints the game log, each sound that starts or stops, and the window as drawn.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using KSP.UI.Screens;
using ModuleWheels;
using StandIn;
using UnityEngine;

internal static class Program
{
    /// <summary>
    /// Seconds per frame, held fixed: 50 frames make one simulated second, so Run(1f) runs 50
    /// frames and Run(Step) runs one.
    /// </summary>
    private const float Step = 0.02f;
    /// <summary>
    /// The behaviours created by the flight scene load. After the main menu load destroys them,
    /// each compares equal to null, and the final check counts on that.
    /// </summary>
    private static List<MonoBehaviour> addons = new List<MonoBehaviour>();
    /// <summary>
    /// Each source heard at the last Report, with the clip name taken when it started and its
    /// volume at every frame since; an entry leaves when its source stops.
    /// </summary>
    private static readonly Dictionary<AudioSource, (string Clip, List<float> Volumes)> sounding = new Dictionary<AudioSource, (string Clip, List<float> Volumes)>();

    private static void Main(string[] args)
    {
        // The first argument names the game root, else the current folder; it is made absolute
        // before anything reads it.
        string root = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
        KSPUtil.ApplicationRootPath = root;
        GameDatabase.Load(root);
        // Each game log line is printed after the simulated time, as Stamp formats it.
        Engine.Logged += line => Console.WriteLine(Stamp() + line);
        string settings = Path.Combine(root, "GameData", "DeploymentSounds", "PluginData", "Settings.cfg");
        Console.WriteLine("Game root " + root + "; Settings.cfg " + (File.Exists(settings) ? "found" : "not found"));

        // The game loads each plug-in under GameData in its loading scene, then enters flight; each
        // KSPAddon class is created as its attribute asks.
        foreach (string plugin in Directory.GetFiles(Path.Combine(root, "GameData"), "*.dll", SearchOption.AllDirectories))
            Engine.LoadPlugin(Assembly.LoadFrom(plugin));
        // One frame, so that addons created as the plug-ins load get their Start before the scene
        // changes.
        Run(Step);
        // Loading flight destroys every root object, so the camera, parts and vessel below are
        // built after it; only the addons this load creates are kept.
        addons = Engine.LoadScene(GameScenes.FLIGHT);
        Camera.main = new GameObject("camera").AddComponent<Camera>();
        CameraManager.Instance = new CameraManager();
        Vessel vessel = new Vessel();
        Part panel = NewPart("solarPanel", vessel, 4f);
        ModuleDeployableSolarPanel solar = panel.AddModule<ModuleDeployableSolarPanel>();
        solar.animationName = "panelDeploy";
        Animation panelAnimation = panel.gameObject.AddComponent<Animation>();
        AnimationState panelTime = panelAnimation.AddClip("panelDeploy");
        Part gearPart = NewPart("landingGear", vessel, -3f);
        ModuleWheelDeployment gear = gearPart.AddModule<ModuleWheelDeployment>();
        gear.animationStateName = "gearDeploy";
        // The gear begins fully down: Position 1, with its state machine in the deployed state.
        gear.Position = 1f;
        gear.fsm.CurrentState = gear.st_deployed;
        Part bay = NewPart("cargoBay", vessel, 0f);
        bay.AddModule<ModuleAnimateGeneric>().animationName = "bayDoors";
        bay.gameObject.AddComponent<Animation>().AddClip("bayDoors");
        // Index 0 points at the first module added to the bay, the ModuleAnimateGeneric above.
        bay.AddModule<ModuleCargoBay>().DeployModuleIndex = 0;
        // The vessel becomes loaded and active, and ready marks flight as set up.
        FlightGlobals.VesselsLoaded.Add(vessel);
        FlightGlobals.ActiveVessel = vessel;
        FlightGlobals.ready = true;

        // The toolbar announces itself ready, which lets an addon add its button; half a second of
        // frames follows.
        ApplicationLauncher.MakeReady();
        Run(0.5f);

        Console.WriteLine("-- the solar panel deploys to its end");
        solar.deployState = ModuleDeployablePart.DeployState.EXTENDING;
        panelAnimation.Play("panelDeploy");
        // Time runs from 0 to just under 2 in steps of Step, so normalizedTime climbs from 0
        // toward 1 over about 100 frames; the exact end of 1 is set after the loop.
        for (float time = 0f; time < 2f; time += Step) { panelTime.normalizedTime = time / 2f; Run(Step); }
        panelTime.normalizedTime = 1f;
        panelAnimation.Stop("panelDeploy");
        solar.deployState = ModuleDeployablePart.DeployState.EXTENDED;
        Run(1f);

        Console.WriteLine("-- the landing gear retracts and stops halfway");
        // The gear enters retracting but never reaches retracted: Position falls by 1/100 per
        // frame, ends near 0.5 after about 50 frames, and then holds there.
        gear.fsm.CurrentState = gear.st_retracting;
        for (float time = 0f; time < 1f; time += Step) { gear.Position = 1f - time / 2f; Run(Step); }
        Run(1f);

        Console.WriteLine("-- the toolbar button opens the window");
        // The first toolbar button is taken as the add-on's own; pressing it turns it on and runs
        // its on-callback.
        ApplicationLauncherButton button = ApplicationLauncher.Instance.Buttons[0];
        button.Press();
        // Lines is only filled by a frame's GUI pass, so a frame runs before Show.
        Run(Step);
        Show();
        // The third drawn line is read as the tab row. It is split on the row separator, and the
        // 4-character toggle prefix is cut, so "[x] Name" gives "Name". The first item is later
        // used as the language tab.
        string[] tabs = Gui.Lines[2].Split(" | ").Select(tab => tab.Substring(4)).ToArray();
        // A click reaches only the next GUI pass, so for each other tab one frame applies the
        // click and a second draws the new tab before Show prints it.
        for (int tab = 1; tab < tabs.Length; tab++) { Gui.Click(tabs[tab]); Run(Step); Run(Step); Show(); }

        Console.WriteLine("-- a preview of the first category");
        Gui.Click(tabs[1]);
        Run(Step);
        // From the fourth drawn line on, the first enabled button (drawn as "[caption]") is
        // clicked by its caption; then two seconds run so its preview can play.
        Gui.Click(Gui.Lines.Skip(3).SelectMany(line => line.Split(" | ")).First(item => item.StartsWith("[") && item.EndsWith("]")).Trim('[', ']'));
        Run(2f);

        Console.WriteLine("-- the language button");
        Gui.Click(tabs[0]);
        Run(Step);
        // Both captions are queued for the same GUI pass, and each one drawn in that pass is
        // clicked.
        Gui.Click("English");
        Gui.Click("Русский");
        Run(Step);
        Run(Step);
        Show();
        // A second press turns the button off and runs its off-callback.
        button.Press();
        Run(1f);

        Console.WriteLine("-- leaving the scene");
        // The main menu load destroys every root object, the addons with them. Report then finds
        // each source it still held now equal to null and prints its stop.
        Engine.LoadScene(GameScenes.MAINMENU);
        Report();
        Console.WriteLine("Addons destroyed: " + addons.All(addon => addon == null));
        // Read again so that the file's state after the addons are destroyed is shown.
        Console.WriteLine(File.Exists(settings) ? "Settings.cfg written:\n" + File.ReadAllText(settings) : "Settings.cfg not written");
    }

    /// <summary>
    /// Builds a part with this name on the vessel, at x along the line z = 10, at one atmosphere of
    /// static pressure.
    /// </summary>
    private static Part NewPart(string name, Vessel vessel, float x)
    {
        Part part = new GameObject(name).AddComponent<Part>();
        part.partInfo = new AvailablePart { name = name };
        part.vessel = vessel;
        part.staticPressureAtm = 1.0;
        part.transform.position = new Vector3(x, 0f, 10f);
        vessel.parts.Add(part);
        return part;
    }

    private static void Run(float seconds)
    {
        // The bound stops half a step short of seconds so that float sums cannot add a frame:
        // without it, 50 steps summing to just under 1 would run a 51st frame in Run(1f).
        for (float time = 0f; time < seconds - Step / 2; time += Step) { Engine.Frame(Step); Report(); }
    }

    /// <summary>
    /// Simulated seconds to two places, padded to six characters: 1.5 gives "  1.50s  ".
    /// </summary>
    private static string Stamp() => Time.unscaledTime.ToString("0.00").PadLeft(6) + "s  ";

    /// <summary>Each sound that starts or stops: the air source of each layer, its clip and volume.</summary>
    private static void Report()
    {
        // Sources under each addon still alive, leaving out those on objects whose name ends in
        // "hull".
        IEnumerable<AudioSource> sources = addons.Where(addon => addon != null).SelectMany(addon => addon.gameObject.GetComponentsInChildren<AudioSource>()).Where(s => !s.gameObject.name.EndsWith("hull"));
        // Sources already sounding are added so that one destroyed or no longer found still gets
        // its stop printed; Distinct keeps one pass per source.
        foreach (AudioSource source in sources.Concat(sounding.Keys.ToArray()).Distinct())
        {
            // A destroyed source compares equal to null, so it counts as stopped.
            bool playing = source != null && source.isPlaying && source.clip != null;
            if (playing && !sounding.ContainsKey(source))
            {
                sounding[source] = (source.clip.name, new List<float>());
                Console.WriteLine(Stamp() + "sound start " + source.clip.name + (source.loop ? " (loop)" : ""));
            }
            // One volume is recorded per frame while the source plays.
            if (playing) sounding[source].Volumes.Add(source.volume);
            else if (sounding.TryGetValue(source, out (string Clip, List<float> Volumes) sound))
            {
                sounding.Remove(source);
                // Only the last four volumes are printed: with 10 recorded, Skip(6) keeps the 7th
                // to the 10th.
                Console.WriteLine(Stamp() + "sound stop  " + sound.Clip + ", last volumes " + string.Join(" > ", sound.Volumes.Skip(Math.Max(0, sound.Volumes.Count - 4)).Select(v => v.ToString("0.000"))));
            }
        }
    }

    private static void Show()
    {
        // Each line the last GUI pass drew, indented under the log.
        foreach (string line in Gui.Lines) Console.WriteLine("        | " + line);
    }
}
