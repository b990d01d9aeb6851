/*
 * Loads sound profiles, categories and matching rules from game config nodes, picks the rule that
 * applies to each part module, and runs the addon that owns the toolbar button, settings window,
 * playback and flight monitoring. Start builds one Catalog and shares it with Playback,
 * FlightMonitor and SettingsWindow. Each frame, LateUpdate saves pending settings, then updates
 * the flight monitor, then playback. Rules come from global config nodes first and then from
 * marker modules on each part's prefab, cached per part. Bad numbers fall back to a default or are
 * clamped, and each distinct problem is logged only once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace DeploymentSounds
{
    internal static class Values
    {
        /// <summary>
        /// A null node or missing key gives the fallback. A present value is trimmed, so a blank
        /// value gives an empty string rather than the fallback.
        /// </summary>
        public static string Text(ConfigNode node, string key, string fallback = null)
        {
            string value = node?.GetValue(key);
            return value?.Trim() ?? fallback;
        }
        /// <summary>
        /// Parses with the invariant culture, so a decimal point is read the same in every locale.
        /// Null, unparsable, NaN or infinite input gives null. Other values are clamped, so "7"
        /// with range 0 to 5 gives 5.
        /// </summary>
        public static float? Number(string value, float min, float max)
        {
            float parsed;
            return value != null && float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) &&
                !float.IsNaN(parsed) && !float.IsInfinity(parsed) ? Mathf.Clamp(parsed, min, max) : (float?)null;
        }
        /// <summary>
        /// The fallback is returned as given and is not clamped. For example, a missing key or
        /// "abc" yields the fallback.
        /// </summary>
        public static float Number(ConfigNode node, string key, float fallback, float min, float max)
        {
            return Number(Text(node, key), min, max) ?? fallback;
        }
        /// <summary>
        /// TryParse fails on a missing value, so absent or unrecognised text gives the fallback.
        /// </summary>
        public static bool Flag(ConfigNode node, string key, bool fallback = false)
        {
            bool parsed;
            return bool.TryParse(Text(node, key), out parsed) ? parsed : fallback;
        }
    }

    internal static class Log
    {
        /// <summary>
        /// This static set is never cleared, so each distinct key produces at most one warning per
        /// game session.
        /// </summary>
        private static readonly HashSet<string> reported = new HashSet<string>(StringComparer.Ordinal);
        public static bool DebugEnabled { get; set; }
        public static void WarnOnce(string key, string message)
        {
            if (reported.Add(key)) Debug.LogWarning("[DeploymentSounds] " + message);
        }
        public static void Trace(string message)
        {
            if (DebugEnabled) Debug.Log("[DeploymentSounds] " + message);
        }
    }

    internal sealed class ClipSet
    {
        /// <summary>
        /// Any of the three clip names is null when its key is missing, and Values.Text also
        /// tolerates a null node.
        /// </summary>
        public readonly string Start, Loop, End;
        public ClipSet(ConfigNode data)
        {
            Start = Values.Text(data, "start");
            Loop = Values.Text(data, "loop");
            End = Values.Text(data, "end");
        }
    }

    internal sealed class Profile
    {
        public readonly string Id;
        public readonly ClipSet Opening, Closing;
        public readonly float Gain, Pitch;
        public Profile(ConfigNode data)
        {
            Id = Values.Text(data, "id");
            Opening = new ClipSet(data.GetNode("OPEN"));
            // Without a CLOSE node, closing shares the same ClipSet instance as opening.
            Closing = data.HasNode("CLOSE") ? new ClipSet(data.GetNode("CLOSE")) : Opening;
            Gain = Values.Number(data, "gain", 1f, 0f, 5f);
            Pitch = Values.Number(data, "pitch", 1f, 0.25f, 3f);
        }
    }

    internal sealed class Category
    {
        public readonly string Id, Label;
        public readonly Profile Default;
        public Category(string id, string label, Profile profile) { Id = id; Label = label; Default = profile; }
    }

    internal sealed class Rule
    {
        /// <summary>
        /// Null fields mean the rule does not constrain that aspect. OpeningValue and ClosingValue
        /// default to "Deploying" and "Retracting".
        /// </summary>
        public readonly string Part, Module, Animation, AnimationField, Category, MotionField, OpeningValue, ClosingValue;
        /// <summary>
        /// An Index of -1 means any module index. Both values are truncated when cast, so "3.7"
        /// becomes 3.
        /// </summary>
        public readonly int Index, Priority;
        public readonly Profile Profile;
        public readonly bool Exclude;
        public readonly float Volume, Pitch;
        /// <summary>
        /// These are null when the key is absent or unparsable. Otherwise they are clamped to the
        /// range 0 to 1.
        /// </summary>
        public readonly float? Closed, Opened;
        public Rule(ConfigNode data, Dictionary<string, Profile> profiles)
        {
            Part = Values.Text(data, "part");
            Module = Values.Text(data, "module");
            Animation = Values.Text(data, "animation");
            AnimationField = Values.Text(data, "animationField");
            MotionField = Values.Text(data, "motionField");
            OpeningValue = Values.Text(data, "openingValue", "Deploying");
            ClosingValue = Values.Text(data, "closingValue", "Retracting");
            Category = Values.Text(data, "category");
            string profileId = Values.Text(data, "profile");
            // On a failed lookup, TryGetValue leaves Profile null. The warning is keyed per
            // profile id, so a typo repeated in many rules is reported once.
            if (!string.IsNullOrEmpty(profileId) && !profiles.TryGetValue(profileId, out Profile)) Log.WarnOnce("profile:" + profileId, "Unknown sound profile " + profileId);
            Index = (int)Values.Number(data, "moduleIndex", -1f, -1f, 2000f);
            Priority = (int)Values.Number(data, "priority", 0f, -10000f, 10000f);
            Exclude = Values.Flag(data, "exclude");
            Volume = Values.Number(data, "volume", 1f, 0f, 5f);
            Pitch = Values.Number(data, "pitch", 1f, 0.25f, 3f);
            Closed = Values.Number(Values.Text(data, "closed"), 0f, 1f);
            Opened = Values.Number(Values.Text(data, "opened"), 0f, 1f);
        }
        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, a rule naming no animation matches any clip,
        /// including null. A rule that names an animation needs a non-empty clip equal to
        /// ClipFor(module).
        /// </summary>
        public bool Matches(string part, PartModule module, int index, string animation)
        {
            if (!AppliesTo(part, module, index)) return false;
            return string.IsNullOrEmpty(Animation) && string.IsNullOrEmpty(AnimationField) ||
                !string.IsNullOrEmpty(animation) && ClipFor(module) == animation;
        }
        public bool AppliesTo(string part, PartModule module, int index)
        {
            // The part name is compared as written and with underscores turned into dots, so a
            // rule part "my_part" also matches "my.part".
            if (!string.IsNullOrEmpty(Part) && Part != part && Part.Replace('_', '.') != part) return false;
            if (Index >= 0 && Index != index) return false;
            // The module name matches on the short or full name of the class or any base class,
            // and otherwise on moduleName.
            return string.IsNullOrEmpty(Module) || IsType(module, Module);
        }
        public string ClipFor(PartModule module)
        {
            // AnimationField takes precedence over Animation. The clip is then read from the
            // module instance by reflection and is null when that read fails.
            return !string.IsNullOrEmpty(AnimationField) ? Compatibility.ReadClipField(module, AnimationField) : Animation;
        }
        private static bool IsType(PartModule module, string name)
        {
            for (Type type = module.GetType(); type != null; type = type.BaseType)
                if (type.Name == name || type.FullName == name) return true;
            return module.moduleName == name;
        }
    }

    public sealed class DeploymentSoundRule : PartModule
    {
        internal ConfigNode RuleData { get; private set; }
        /// <summary>
        /// Only nodes carrying at least one rule-specific key are kept as RuleData. Catalog ignores
        /// markers whose RuleData is null.
        /// </summary>
        public override void OnLoad(ConfigNode node)
        {
            base.OnLoad(node);
            if (node.HasValue("category") || node.HasValue("exclude") || node.HasValue("profile") ||
                node.HasValue("volume") || node.HasValue("pitch") || node.HasValue("closed") || node.HasValue("opened"))
                RuleData = node.CreateCopy();
        }
    }

    internal sealed class Catalog
    {
        public readonly Dictionary<string, Profile> Profiles = new Dictionary<string, Profile>(StringComparer.Ordinal);
        public readonly Dictionary<string, Category> Categories = new Dictionary<string, Category>(StringComparer.Ordinal);
        private readonly List<Rule> rules = new List<Rule>();
        private readonly Dictionary<AvailablePart, Rule[]> partRules = new Dictionary<AvailablePart, Rule[]>();
        /// <summary>
        /// Profiles must load first, because categories and rules look them up by id. A later
        /// profile with the same id replaces an earlier one.
        /// </summary>
        public Catalog()
        {
            foreach (ConfigNode node in GameDatabase.Instance.GetConfigNodes("DEPLOYMENT_SOUND_PROFILE"))
            {
                Profile profile = new Profile(node);
                if (!string.IsNullOrEmpty(profile.Id)) Profiles[profile.Id] = profile;
            }
            foreach (ConfigNode node in GameDatabase.Instance.GetConfigNodes("DEPLOYMENT_SOUND_CATEGORY"))
            {
                string id = Values.Text(node, "id");
                // The empty-string fallback keeps a null key out of TryGetValue, which would
                // otherwise throw.
                string profileId = Values.Text(node, "profile", "");
                Profile defaultProfile;
                if (!string.IsNullOrEmpty(id) && Profiles.TryGetValue(profileId, out defaultProfile))
                    Categories[id] = new Category(id, Values.Text(node, "label", id), defaultProfile);
                else Log.WarnOnce("category:" + id, "Category " + id + " has no valid default profile");
            }
            // Config order is kept. It matters because Match lets later rules win ties.
            foreach (ConfigNode node in GameDatabase.Instance.GetConfigNodes("DEPLOYMENT_SOUND_RULE")) rules.Add(new Rule(node, Profiles));
        }
        /// <summary>
        /// When the clip was found explicitly, only rules that name an animation or animation
        /// field, or that exclude, are considered. The &gt;= comparison lets a later rule win at
        /// equal priority. Part-local rules come after global ones, so a part-local rule and a
        /// global rule both at priority 0 resolve to the part-local one. An excluding rule can
        /// still be returned, leaving the caller to honour Exclude.
        /// </summary>
        public Rule Match(Part part, PartModule module, int i, string clip, bool explicitClip)
        {
            Rule best = null;
            foreach (Rule rule in RulesFor(part)) if (!explicitClip || !string.IsNullOrEmpty(rule.Animation) || !string.IsNullOrEmpty(rule.AnimationField) || rule.Exclude)
                if (rule.Matches(part.partInfo?.name, module, i, clip) && (best == null || rule.Priority >= best.Priority)) best = rule;
            // Only warns. The rule is still returned with its unknown category.
            if (best != null && best.Category != null && !Categories.ContainsKey(best.Category)) Log.WarnOnce("category-rule:" + best.Category, "Rule uses unknown category " + best.Category);
            return best;
        }
        /// <summary>
        /// Lazily yields clip names from non-excluding rules that apply to this module, skipping
        /// the already known clip. The same name can be yielded more than once when several rules
        /// name it.
        /// </summary>
        public IEnumerable<string> ExtraClips(Part part, PartModule module, int index, string known)
        {
            foreach (Rule rule in RulesFor(part))
                if (!rule.Exclude && rule.AppliesTo(part.partInfo?.name, module, index))
                {
                    string clip = rule.ClipFor(module);
                    if (!string.IsNullOrEmpty(clip) && clip != known) yield return clip;
                }
        }
        /// <summary>
        /// Global rules are yielded first. Part-local rules follow and are built from the prefab's
        /// marker modules on the first request for that AvailablePart, then reused from the cache.
        /// Parts without partInfo get only global rules.
        /// </summary>
        private IEnumerable<Rule> RulesFor(Part part)
        {
            foreach (Rule rule in rules) yield return rule;
            AvailablePart info = part.partInfo;
            if (info == null) yield break;
            Rule[] local;
            if (!partRules.TryGetValue(info, out local))
            {
                List<Rule> list = new List<Rule>();
                if (info.partPrefab != null) foreach (PartModule module in info.partPrefab.Modules)
                    {
                        DeploymentSoundRule marker = module as DeploymentSoundRule;
                        if (marker != null && marker.RuleData != null) list.Add(new Rule(marker.RuleData, Profiles));
                    }
                local = list.ToArray();
                partRules.Add(info, local);
            }
            foreach (Rule rule in local) yield return rule;
        }
    }

    internal static class Compatibility
    {
        /// <summary>
        /// Walks from the concrete type up to, but not including, PartModule. Because each level is
        /// searched with DeclaredOnly, private fields of base classes are found too. The most
        /// derived match wins.
        /// </summary>
        private static System.Reflection.FieldInfo FindField(PartModule module, string name)
        {
            for (Type type = module.GetType(); type != null && type != typeof(PartModule); type = type.BaseType)
            {
                System.Reflection.FieldInfo field = type.GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly);
                if (field != null) return field;
            }
            return null;
        }
        public static string ReadClipField(PartModule module, string name)
        {
            System.Reflection.FieldInfo field = FindField(module, name);
            // Only string fields are accepted. Any other type, or a missing field, falls through
            // to a warning that is logged once per module name and field.
            if (field?.FieldType == typeof(string)) return field.GetValue(module) as string;
            Log.WarnOnce(module.moduleName + "." + name, "Animation field unavailable: " + module.moduleName + "." + name);
            return null;
        }
        /// <summary>
        /// Builds a compiled delegate that returns true while the enum field equals either the
        /// opening or the closing value. It returns null when the rule has no motion field, or when
        /// the field is not an enum defining both names, compared case-sensitively.
        /// </summary>
        public static Func<bool> BindMotion(PartModule module, Rule rule)
        {
            if (string.IsNullOrEmpty(rule?.MotionField)) return null;
            System.Reflection.FieldInfo field = FindField(module, rule.MotionField);
            if (field == null || !field.FieldType.IsEnum || !Enum.IsDefined(field.FieldType, rule.OpeningValue) || !Enum.IsDefined(field.FieldType, rule.ClosingValue))
            {
                Log.WarnOnce(module.moduleName + ":motion", "Unsupported motion state field on " + module.moduleName + ": " + rule.MotionField);
                return null;
            }
            try
            {
                // The constant is typed as the field's declaring type, so Expression.Field accepts
                // a field that is declared on a base class.
                var instance = System.Linq.Expressions.Expression.Constant(module, field.DeclaringType);
                var value = System.Linq.Expressions.Expression.Field(instance, field);
                var open = System.Linq.Expressions.Expression.Constant(Enum.Parse(field.FieldType, rule.OpeningValue), field.FieldType);
                var close = System.Linq.Expressions.Expression.Constant(Enum.Parse(field.FieldType, rule.ClosingValue), field.FieldType);
                Func<bool> read = System.Linq.Expressions.Expression.Lambda<Func<bool>>(System.Linq.Expressions.Expression.OrElse(System.Linq.Expressions.Expression.Equal(value, open), System.Linq.Expressions.Expression.Equal(value, close))).Compile();
                // Invokes the delegate once so that a binding failure surfaces here, inside the
                // catch, rather than later during frame updates.
                read();
                return read;
            }
            catch (Exception error) when (error is NotSupportedException || error is MemberAccessException || error is ArgumentException)
            {
                Log.WarnOnce(module.moduleName + ":motion-bind", "Cannot bind motion state on " + module.moduleName + ": " + error.Message);
                return null;
            }
        }
    }

    [KSPAddon(KSPAddon.Startup.EveryScene, false)]
    public sealed class DeploymentSoundsAddon : MonoBehaviour
    {
        private KSP.UI.Screens.ApplicationLauncherButton button;
        private Texture2D activeIcon, inactiveIcon;
        private Playback playback;
        private FlightMonitor flight;
        private SettingsWindow window;
        /// <summary>
        /// dirty and saveAt together delay saving until changes pause. initialized is set only at
        /// the end of Start, so LateUpdate and OnDestroy do nothing on an instance that destroyed
        /// itself early.
        /// </summary>
        private bool hideUi, dirty, lastIconActive, initialized;
        private float saveAt;
        internal Settings Options { get; private set; }
        internal bool WindowOpen { get; private set; }
        void Start()
        {
            // The addon removes itself outside flight, the editor, the space center and the
            // tracking station.
            if (!HighLogic.LoadedSceneIsFlight && !HighLogic.LoadedSceneIsEditor && HighLogic.LoadedScene != GameScenes.SPACECENTER && HighLogic.LoadedScene != GameScenes.TRACKSTATION) { Destroy(this); return; }
            Options = SettingsStore.Load();
            Log.DebugEnabled = Options.Debug;
            Catalog catalog = new Catalog();
            playback = new Playback(transform, catalog);
            if (HighLogic.LoadedSceneIsFlight) flight = new FlightMonitor(catalog, playback);
            window = new SettingsWindow(this, catalog, new Localization());
            activeIcon = GameDatabase.Instance.GetTexture("DeploymentSounds/Textures/gear", false);
            inactiveIcon = GameDatabase.Instance.GetTexture("DeploymentSounds/Textures/gear-disabled", false);
            GameEvents.onGUIApplicationLauncherReady.Add(AddButton);
            GameEvents.onGUIApplicationLauncherDestroyed.Add(LauncherDestroyed);
            GameEvents.onHideUI.Add(HideUi);
            GameEvents.onShowUI.Add(ShowUi);
            initialized = true;
            // Called directly as well as through the ready event. The guard in AddButton turns any
            // second call into a no-op.
            AddButton();
        }
        private void AddButton()
        {
            // The guard stops duplicate buttons and waits until the launcher exists and is ready.
            if (button != null || KSP.UI.Screens.ApplicationLauncher.Instance == null || !KSP.UI.Screens.ApplicationLauncher.Ready) return;
            lastIconActive = Options.Enabled && !Options.Muted;
            var scenes = KSP.UI.Screens.ApplicationLauncher.AppScenes.FLIGHT | KSP.UI.Screens.ApplicationLauncher.AppScenes.MAPVIEW |
                KSP.UI.Screens.ApplicationLauncher.AppScenes.SPACECENTER | KSP.UI.Screens.ApplicationLauncher.AppScenes.VAB | KSP.UI.Screens.ApplicationLauncher.AppScenes.SPH |
                KSP.UI.Screens.ApplicationLauncher.AppScenes.TRACKSTATION;
            // The initial icon shows whether sounds are enabled and not muted. Toggling the button
            // on and off calls OpenWindow and ClosedByToolbar.
            button = KSP.UI.Screens.ApplicationLauncher.Instance.AddModApplication(OpenWindow, ClosedByToolbar, null, null, null, null, scenes, lastIconActive ? activeIcon : inactiveIcon);
        }
        /// <summary>
        /// Dropping the reference lets the next ready event add a fresh button.
        /// </summary>
        private void LauncherDestroyed() { button = null; ClosedByToolbar(); }
        private void OpenWindow() { WindowOpen = true; }
        private void ClosedByToolbar() { WindowOpen = false; window?.Unlock(); StopPreview(); }
        /// <summary>
        /// Passing false sets the button off without firing its callback, because ClosedByToolbar
        /// has already run.
        /// </summary>
        internal void CloseWindow() { ClosedByToolbar(); button?.SetFalse(false); }
        /// <summary>
        /// While the UI is hidden, OnGUI stops drawing, so the window lock and any preview are
        /// released here.
        /// </summary>
        private void HideUi() { hideUi = true; window?.Unlock(); StopPreview(); }
        private void ShowUi() { hideUi = false; }
        internal void SettingsChanged()
        {
            Log.DebugEnabled = Options.Debug;
            // Each change pushes the save back by 0.45 s of unscaled time. Changes at t=10.0 and
            // t=10.3 therefore produce one save at t=10.75.
            dirty = true; saveAt = Time.unscaledTime + 0.45f;
            bool active = Options.Enabled && !Options.Muted;
            // The texture is swapped only when the active state actually changes.
            if (button != null && active != lastIconActive) button.SetTexture(active ? activeIcon : inactiveIcon);
            lastIconActive = active;
        }
        /// <summary>
        /// Replaces the whole Settings object. Code holding the old instance keeps the old values.
        /// </summary>
        internal void RestoreDefaults() { Options = new Settings(); StopPreview(); SettingsChanged(); }
        internal void Preview(Category category, bool opening) { playback?.Preview(category, opening, Options); }
        internal void StopPreview() { playback?.StopPreview(); }
        void LateUpdate()
        {
            if (!initialized) return;
            // Save reports success. On failure, the settings stay dirty and the next attempt comes
            // 10 s later.
            if (dirty && Time.unscaledTime >= saveAt) { dirty = !SettingsStore.Save(Options); if (dirty) saveAt = Time.unscaledTime + 10f; }
            flight?.Update(Options, Time.unscaledTime);
            CameraManager camera = CameraManager.Instance;
            // Counts as cockpit view only in flight, with the camera in IVA or Internal mode.
            bool cockpit = HighLogic.LoadedSceneIsFlight && camera != null && (camera.currentCameraMode == CameraManager.CameraMode.IVA || camera.currentCameraMode == CameraManager.CameraMode.Internal);
            // The flight monitor exists only in flight, so the active vessel is passed only there
            // and is null in other scenes.
            playback.Update(Options, Time.unscaledDeltaTime, cockpit, flight == null ? null : FlightGlobals.ActiveVessel);
        }
        void OnGUI() { if (WindowOpen && !hideUi) window?.Draw(); }
        void OnDestroy()
        {
            if (!initialized) return;
            GameEvents.onGUIApplicationLauncherReady.Remove(AddButton);
            GameEvents.onGUIApplicationLauncherDestroyed.Remove(LauncherDestroyed);
            GameEvents.onHideUI.Remove(HideUi);
            GameEvents.onShowUI.Remove(ShowUi);
            if (button != null && KSP.UI.Screens.ApplicationLauncher.Instance != null) KSP.UI.Screens.ApplicationLauncher.Instance.RemoveModApplication(button);
            flight?.Dispose(); playback?.Dispose(); window?.Dispose();
            // Unsaved changes are written immediately on destroy, without waiting for the delay.
            if (dirty) SettingsStore.Save(Options);
        }
    }
}
