/*
 * Unit tests pin down the add-on's rules: invariant value parsing, rule matching in Catalog,
 * reflection-read rule fields, the MotionState event machine, the samplers Discovery builds, the
 * Settings round trip, Playback's voice limit and Localization merging. Tests that need rules call
 * GameDatabase.Load(Host.Repo) and add their rule nodes to it as text built by Node. They then
 * create parts with Host.NewPart and query the add-on's types directly. Each test builds its own
 * Catalog, Settings or Localization after loading, so matching sees exactly the rules that test
 * added.
 */
using System.Globalization;
using System.Linq;
using ModuleWheels;
using StandIn;
using UnityEngine;
using Xunit;

namespace DeploymentSounds.Tests
{
    /// <summary>
    /// Read by reflection as a motion field; the rule test shows Idle sampling as unable to move
    /// and Retracting as able.
    /// </summary>
    public enum HatchState { Idle, Deploying, Retracting }

    /// <summary>A module of another add-on, known to the add-on only through rules.</summary>
    public sealed class ModuleHatch : PartModule
    {
        /// <summary>
        /// Defaults to the clip that the rule test creates, so animationField = clipName resolves
        /// to a real clip.
        /// </summary>
        public string clipName = "hatch";
        public HatchState state;
        /// <summary>
        /// An int field, so naming it as animationField yields the unavailable-field warning.
        /// </summary>
        public int number;
    }

    /// <summary>The rules that the jobs rest on, one group per part of the add-on.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Builds config text such as Node("N", "a = 1") giving "N\n{\na = 1\n}\n"; results
        /// concatenate to load several nodes in one call.
        /// </summary>
        private static string Node(string type, string body) => type + "\n{\n" + body + "\n}\n";

        /// <summary>
        /// Each part gets its own Vessel; the playback test later reads the distance back as the z
        /// position of a voice's parent.
        /// </summary>
        private static Part NewPart(string name = "part", float distance = 10f) => Host.NewPart(name, new Vessel(), distance);

        [Fact]
        public void Values_ParseInvariantly_ClampNumbers_AndFallBack()
        {
            ConfigNode node = ConfigNode.Parse(Node("N", "big = 7\nword = abc\nnan = NaN\nblank =\nflag = true\ndecimal = 1.5")).GetNode("N");
            CultureInfo culture = CultureInfo.CurrentCulture;
            // Under de-DE the decimal separator is a comma, so reading "1.5" as 1.5 shows parsing
            // ignores the current culture; finally restores it.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal(1.5f, Values.Number(node, "decimal", 0f, 0f, 5f));
                // 7 exceeds the 0..5 range and clamps to 5.
                Assert.Equal(5f, Values.Number(node, "big", 1f, 0f, 5f));
                // Text that is not a number and NaN both return the default 1 instead of being
                // clamped.
                Assert.Equal(1f, Values.Number(node, "word", 1f, 0f, 5f));
                Assert.Equal(1f, Values.Number(node, "nan", 1f, 0f, 5f));
                // A missing key returns the default 9 even though it lies outside 0..5, so
                // defaults are not clamped.
                Assert.Equal(9f, Values.Number(node, "missing", 9f, 0f, 5f));
                // A present but empty value yields "", while a null node yields the fallback.
                Assert.Equal("", Values.Text(node, "blank", "fallback"));
                Assert.Equal("fallback", Values.Text(null, "blank", "fallback"));
                Assert.True(Values.Flag(node, "flag"));
                // "abc" is not a boolean, so the given default true comes back.
                Assert.True(Values.Flag(node, "word", true));
            }
            finally { CultureInfo.CurrentCulture = culture; }
        }

        [Fact]
        public void Match_LaterRuleWinsTies_PriorityWins_PartLocalComesLast_AnimationRulesNeedTheirClip()
        {
            GameDatabase.Load(Host.Repo).AddConfig(Node("DEPLOYMENT_SOUND_RULE", "module = ModuleDeployableSolarPanel\ncategory = Antennas") +
                Node("DEPLOYMENT_SOUND_RULE", "module = ModuleDeployablePart\ncategory = Radiators") +
                Node("DEPLOYMENT_SOUND_RULE", "part = match_part\nmoduleIndex = 1\npriority = 5\ncategory = Mechanisms") +
                Node("DEPLOYMENT_SOUND_RULE", "part = other\npriority = 9\ncategory = LandingGear") +
                Node("DEPLOYMENT_SOUND_RULE", "animation = flap\npriority = 50\ncategory = DockingPorts"));
            Part part = NewPart("match.part");
            PartModule first = part.AddModule<ModuleDeployableSolarPanel>(), second = part.AddModule<ModuleDeployableSolarPanel>();
            Catalog catalog = new Catalog();
            // Both module rules match the first module at equal priority, and the later one,
            // Radiators, is chosen.
            Assert.Equal("Radiators", catalog.Match(part, first, 0, "wing", false).Category);
            // The part rule names match_part yet applies to the part named match.part; moduleIndex
            // 1 limits it to the second module, and priority 5 lets it beat the module rules,
            // while the priority 9 rule for "other" does not apply.
            Assert.Equal("Mechanisms", catalog.Match(part, second, 1, "wing", false).Category);
            // The priority 50 animation rule applies only with clip name flap and the last
            // argument true.
            Assert.Equal("DockingPorts", catalog.Match(part, first, 0, "flap", true).Category);

            Part prefab = NewPart("prefab");
            prefab.AddModule<DeploymentSoundRule>(ConfigNode.Parse(Node("MODULE", "category = SolarPanels")).GetNode("MODULE"));
            prefab.AddModule<DeploymentSoundRule>(ConfigNode.Parse(Node("MODULE", "priority = 100")).GetNode("MODULE"));
            part.partInfo = new AvailablePart { name = "match.part", partPrefab = prefab };
            // Rules from the prefab's DeploymentSoundRule modules override the config rules; the
            // priority 100 one, which sets no category, leaves SolarPanels in place.
            Assert.Equal("SolarPanels", catalog.Match(part, first, 0, "wing", false).Category);
        }

        [Fact]
        public void RuleFields_ReadTheClipAndMotionByReflection_AndWarnWhenUnusable()
        {
            GameDatabase.Load(Host.Repo).AddConfig(Node("DEPLOYMENT_SOUND_RULE", "module = ModuleHatch\nanimationField = clipName\nmotionField = state\ncategory = Mechanisms") +
                Node("DEPLOYMENT_SOUND_RULE", "module = ModuleHatch\nanimationField = number\ncategory = Mechanisms"));
            Part part = NewPart();
            ModuleHatch hatch = part.AddModule<ModuleHatch>();
            Host.Clip(part, "hatch").normalizedTime = 0.4f;
            // Exactly one mechanism results, named after the clip read from clipName.
            Mechanism mechanism = Discovery.Find(part, new Catalog()).Single();
            // Position comes from the clip's normalizedTime of 0.4, and Idle reads as unable to
            // move.
            Assert.Equal(("hatch", 0.4f, false), (mechanism.Name, mechanism.Sample().Position, mechanism.Sample().CanMove));
            hatch.state = HatchState.Retracting;
            Assert.True(mechanism.Sample().CanMove);
            Assert.Contains("[WRN] [DeploymentSounds] Animation field unavailable: ModuleHatch.number", Engine.Log);
        }

        [Fact]
        public void MotionState_ArmsAtRest_StartsReversesStallsCompletesAndBreaksOnce()
        {
            MotionState motion = new MotionState();
            MotionSample Moving(float position) => new MotionSample(position, true, false, false);
            MotionSample Resting(float position) => new MotionSample(position, false, position <= 0f, position >= 1f);
            // Reset starts mid-travel at 0.5, so no event fires until the mechanism has been seen
            // at rest.
            motion.Reset(Moving(0.5f), 0);
            Assert.Equal(MotionEvent.None, motion.Observe(Moving(0.6f), 0.02));
            // Resting at 0 arms the state without an event.
            Assert.Equal(MotionEvent.None, motion.Observe(Resting(0f), 0.04));
            // Motion reported without a change of position starts nothing.
            Assert.Equal(MotionEvent.None, motion.Observe(Moving(0f), 0.06));
            // Position rising from 0 to 0.1 starts an opening.
            Assert.Equal(MotionEvent.Start, motion.Observe(Moving(0.1f), 0.08));
            Assert.Equal(MechanismState.Opening, motion.State);
            // Falling back from 0.1 to 0.05 reverses into Closing.
            Assert.Equal(MotionEvent.Reverse, motion.Observe(Moving(0.05f), 0.1));
            Assert.Equal(MechanismState.Closing, motion.State);
            // The position last changed at 0.1, so 0.15 s without change is tolerated, while 0.18
            // s at the next step counts as a stall.
            Assert.Equal(MotionEvent.None, motion.Observe(Moving(0.05f), 0.25));
            Assert.Equal(MotionEvent.Interrupt, motion.Observe(Moving(0.05f), 0.28));
            Assert.Equal(MechanismState.Interrupted, motion.State);
            // A move to 0.5 after an interruption starts again.
            Assert.Equal(MotionEvent.Start, motion.Observe(Moving(0.5f), 0.3));
            Assert.Equal(MotionEvent.Complete, motion.Observe(Resting(1f), 0.32));
            Assert.Equal(MechanismState.Opened, motion.State);
            // The fifth argument marks the sample broken.
            MotionSample broken = new MotionSample(1f, false, false, false, true);
            Assert.Equal(MotionEvent.Break, motion.Observe(broken, 0.34));
            // Break fires once; repeated broken samples, and even a later rest at 1, raise nothing
            // and keep the state Opened.
            Assert.Equal(MotionEvent.None, motion.Observe(broken, 0.36));
            Assert.Equal(MotionEvent.None, motion.Observe(Resting(1f), 0.38));
            Assert.Equal(MechanismState.Opened, motion.State);
        }

        [Fact]
        public void Samplers_NormaliseReversedLimits_LadderEnds_GroupRetractClip_AndWheelStates()
        {
            GameDatabase.Load(Host.Repo);
            Part part = NewPart();
            Host.Clip(part, "doors").normalizedTime = 0.25f;
            part.AddModule<ModuleAnimateGeneric>().animationName = "doors";
            ModuleCargoBay bay = part.AddModule<ModuleCargoBay>();
            bay.DeployModuleIndex = 0;
            // closedPosition 1 reverses the doors clip, so its time 0.25 samples as 1 - 0.25 =
            // 0.75; the bay adds no mechanism ahead of the wheel.
            bay.closedPosition = 1f;
            Host.Clip(part, "ladder");
            RetractableLadder ladder = part.AddModule<RetractableLadder>();
            ladder.ladderRetractAnimationName = "ladder";
            // A ladder in its Retracted state samples as position 0 at the closed end.
            ladder.StateName = "Retracted";
            Host.Clip(part, "deploy");
            Host.Clip(part, "retract").normalizedTime = 0.25f;
            // The playing retract clip at 0.25 makes the group sample 0.75 and able to move.
            part.FindModelAnimators("retract")[0].Play("retract");
            ModuleAnimationGroup group = part.AddModule<ModuleAnimationGroup>();
            group.deployAnimationName = "deploy";
            group.deactivateAnimationName = "retract";
            ModuleWheelDeployment wheel = part.AddModule<ModuleWheelDeployment>();
            // Position 1 in the deploying state still does not count as opened.
            wheel.Position = 1f;
            wheel.fsm.CurrentState = wheel.st_deploying;

            MotionSample[] samples = Discovery.Find(part, new Catalog()).Select(m => m.Sample()).ToArray();
            Assert.Equal((0.75f, false), (samples[0].Position, samples[0].CanMove));
            Assert.Equal((0f, true), (samples[1].Position, samples[1].AtClosed));
            Assert.Equal((0.75f, true), (samples[2].Position, samples[2].CanMove));
            Assert.Equal((1f, false), (samples[3].Position, samples[3].AtOpened));
            // The inoperable state samples as broken.
            wheel.fsm.CurrentState = wheel.st_inoperable;
            Assert.True(Discovery.Find(part, new Catalog())[3].Sample().Broken);
        }

        [Fact]
        public void Settings_ReadBackWhatWasWritten_ClampingAndNormalisingWhatWasNot()
        {
            Settings settings = new Settings { Enabled = false, Muted = true, Vacuum = false, Debug = true, Nearby = false, Master = 2.5f, Distance = 250f,
                Interior = 0.5f, Exterior = 1.5f, Pressure = 0.3f, Vibration = 0.6f, PitchRandom = 0.1f, GainRandom = 0.2f, Fade = 0.3f, Spatial = 0.4f,
                IdleHz = 20f, Voices = 7, Language = "ru" };
            CategorySettings antennas = settings.For("Antennas");
            antennas.Enabled = false;
            antennas.Volume = 2f;
            antennas.Open = 0.5f;
            antennas.Close = 3f;
            antennas.Profile = "servo";
            // Flattens a node's values and nested nodes into one string, so two written nodes
            // compare as text.
            string Text(ConfigNode node) => string.Join(";", node.values.Select(v => v.name + "=" + v.value).Concat(node.nodes.Select(Text)));
            // Writing, reading and writing again reproduces every value that was set.
            Assert.Equal(Text(settings.Write()), Text(Settings.Read(settings.Write()).Write()));

            Settings read = Settings.Read(ConfigNode.Parse(Node("S", "distance = 5\nvoices = 10.7\nlanguage = fr\nfade = 1\n" +
                Node("CATEGORY", "id = Antennas\nvolume = -1") + Node("CATEGORY", "volume = 2"))).GetNode("S"));
            // Distance 5 clamps up to 10, voices 10.7 becomes 10, the unknown language fr becomes
            // en-us, and fade 1 clamps to 0.6.
            Assert.Equal((10f, 10, "en-us", 0.6f), (read.Distance, read.Voices, read.Language, read.Fade));
            // Volume -1 clamps to 0, and the unset profile reads as empty.
            Assert.Equal((0f, ""), (read.For("Antennas").Volume, read.For("Antennas").Profile));
            // Reading null gives the same output as default settings.
            Assert.Equal(Text(new Settings().Write()), Text(Settings.Read(null).Write()));
        }

        [Fact]
        public void Playback_AtTheVoiceLimit_EvictsTheQuietestEndingVoice_AndPreviewsEvictAnyVoice()
        {
            GameDatabase.Load(Host.Repo);
            HighLogic.LoadedScene = GameScenes.FLIGHT;
            Catalog catalog = new Catalog();
            GameObject root = new GameObject("playback");
            Playback playback = new Playback(root.transform, catalog);
            // Two voices, so the third mechanism exceeds the limit.
            Settings settings = new Settings { Voices = 2 };
            Mechanism[] mechanisms = new[] { 5f, 50f, 20f }.Select(distance =>
                new Mechanism(NewPart("gear", distance).AddModule<ModuleWheelDeployment>(), "gear", catalog.Categories["LandingGear"], null, null)).ToArray();
            // Lists playing sources whose object name does not end in hull as "z clip", sorted
            // ordinally, so "20 …" sorts before "5 …".
            string[] Voices() => root.GetComponentsInChildren<AudioSource>().Where(s => s.isPlaying && !s.gameObject.name.EndsWith("hull"))
                .Select(s => s.transform.parent.position.z + " " + s.clip.name.Substring(s.clip.name.LastIndexOf('/') + 1)).OrderBy(v => v).ToArray();

            playback.Begin(mechanisms[0], true, settings);
            playback.Begin(mechanisms[1], true, settings);
            playback.Begin(mechanisms[2], true, settings);
            // At the limit with both voices still starting, the third begin plays nothing.
            Assert.Equal(new[] { "5 hydraulic-open-start", "50 hydraulic-open-start" }, Voices());
            playback.Update(settings, 0.1f, false, null);
            playback.End(mechanisms[0], false, "test", settings);
            playback.End(mechanisms[1], false, "test", settings);
            // Both voices now ending, the farther one at 50 gives way to the mechanism at 20.
            playback.Begin(mechanisms[2], true, settings);
            Assert.Equal(new[] { "20 hydraulic-open-start", "5 hydraulic-open-start" }, Voices());
            playback.Preview(catalog.Categories["SolarPanels"], true, settings);
            // A preview takes the voice at 20 even though it is not ending, and plays servo-start
            // in its place.
            Assert.Equal(new[] { "20 servo-start", "5 hydraulic-open-start" }, Voices());
        }

        [Fact]
        public void Localization_MergesTablesOfOneId_LaterValuesWin_IdsMatchExactly()
        {
            GameDatabase.Load(Host.Repo).AddConfig(Node("DEPLOYMENT_SOUND_LANGUAGE", "id = ru\nStop = Первый\nExtraKey = Да") + Node("DEPLOYMENT_SOUND_LANGUAGE", "id = ru\nStop = Второй"));
            Localization locale = new Localization();
            // Two ru tables merge: the later Stop wins, ExtraKey survives from the first, and the
            // id RU does not match, so the key itself comes back.
            Assert.Equal(("Второй", "Да", "Stop"), (locale.Get("Stop", "ru"), locale.Get("ExtraKey", "ru"), locale.Get("Stop", "RU")));
        }
    }
}
