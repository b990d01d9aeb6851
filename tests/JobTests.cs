/*
 * Runs the add-on end to end through Host and checks what it produces: which clips started, in
 * order (host.Started), what is sounding now, the GUI lines, the toolbar icon, Settings.cfg and
 * the log. Each test builds a scene from optional cfg text and a Settings.cfg body. It then adds
 * parts or gears and drives them in 0.02 s frames, since Drive and Run are the only ways time
 * passes. Tests share static game state, such as FlightGlobals, input locks and the settings file.
 * Host resets that state in its constructor and on Dispose, so every Host sits in a using block.
 */
using System.IO;
using System.Linq;
using KSP.UI.Screens;
using ModuleWheels;
using StandIn;
using UnityEngine;
using Xunit;

namespace DeploymentSounds.Tests
{
    /// <summary>One test per job of the add-on (shared/jobs.md), through the addon on the stand-in.</summary>
    public class JobTests
    {
        /// <summary>
        /// Settings.cfg body that sets both random keys to 0, for tests whose assertions depend on
        /// exact clip order or exact volume ratios.
        /// </summary>
        private const string NoRandom = "pitchRandom = 0\ngainRandom = 0";

        [Fact]
        public void StartUp_AddsTheButtonInGameScenes_AndLeavesOtherScenes()
        {
            using (Host host = new Host())
                Assert.Equal("DeploymentSounds/Textures/gear", host.Button.Texture.name);
            // Host writes Settings.cfg after loading the scene but before running any frames. The
            // disabled icon therefore shows the add-on reads the muted flag no earlier than those
            // first frames.
            using (Host host = new Host(settings: "muted = True", scene: GameScenes.SPACECENTER))
                Assert.Equal("DeploymentSounds/Textures/gear-disabled", host.Button.Texture.name);
            using (Host host = new Host(scene: GameScenes.MAINMENU))
            {
                // Host's Single() would have thrown if no addon existed, so one was created.
                // Unity's == then reports it as gone, which Assert.Null would not see.
                Assert.True(host.Addon == null);
                Assert.Empty(ApplicationLauncher.Instance.Buttons);
            }
        }

        [Fact]
        public void Discovery_BindsModulesByTypeAndByRule()
        {
            // Binds any ModuleAnimateGeneric playing the clip "hatch" to Mechanisms; no built-in
            // type covers it.
            using (Host host = new Host("DEPLOYMENT_SOUND_RULE\n{\nmodule = ModuleAnimateGeneric\nanimation = hatch\ncategory = Mechanisms\n}"))
            {
                Part part = host.Part();
                // The clips must exist on the model before the modules name them, or nothing can
                // be bound to an animation.
                foreach (string clip in new[] { "panel", "dish", "fins", "bay", "dock", "hatch", "idle", "drill", "ladder", "arm" }) Host.Clip(part, clip);
                part.AddModule<ModuleDeployableSolarPanel>().animationName = "panel";
                part.AddModule<ModuleDeployableAntenna>().animationName = "dish";
                part.AddModule<ModuleDeployableRadiator>().animationName = "fins";
                part.AddModule<ModuleWheelDeployment>();
                part.AddModule<ModuleAnimateGeneric>().animationName = "bay";
                // Module indices count from 0 in AddModule order: panel 0, dish 1, fins 2, wheel
                // 3, bay 4, cargo bay 5, dock 6. So 4 and 6 point the controllers at the "bay" and
                // "dock" animate modules.
                part.AddModule<ModuleCargoBay>().DeployModuleIndex = 4;
                part.AddModule<ModuleAnimateGeneric>().animationName = "dock";
                part.AddModule<ModuleDockingNode>().deployAnimationController = 6;
                part.AddModule<ModuleAnimateGeneric>().animationName = "hatch";
                part.AddModule<ModuleAnimateGeneric>().animationName = "idle";
                part.AddModule<ModuleAnimationGroup>().deployAnimationName = "drill";
                part.AddModule<RetractableLadder>().ladderRetractAnimationName = "ladder";
                part.AddModule<ModuleDeployablePart>().animationName = "arm";
                // The controlled animations are named once, under their controllers' categories.
                // "hatch" comes through the rule, and the wheel module is listed by its type name.
                // "idle", which no rule or controller claims, is absent.
                Assert.Equal(new[] { "panel SolarPanels", "dish Antennas", "fins Radiators", "ModuleWheelDeployment LandingGear", "bay CargoBays",
                    "dock DockingPorts", "hatch Mechanisms", "drill Mechanisms", "ladder Mechanisms", "arm Mechanisms" },
                    Discovery.Find(part, new Catalog()).Select(m => m.Name + " " + m.Category.Id));
            }
        }

        [Fact]
        public void MovingMechanism_PlaysStartThenOverlappingLoopThenEnd_AtThePartsPosition()
        {
            using (Host host = new Host(settings: NoRandom))
            {
                ModuleWheelDeployment gear = host.Gear();
                bool overlap = false;
                // Each frame asks Drive for one step toward 1 - frame/75, so the gear closes from
                // 1 to 0 over 1.5 s. It reports retracting on frames 1 to 74 and retracted only on
                // frame 75, when the target reaches 0.
                for (int frame = 1; frame <= 75; frame++)
                {
                    host.Drive(1f - frame / 75f, Host.Step, gear);
                    // Counts only a frame on which the start clip and the loop are sounding
                    // together.
                    overlap |= host.Sound("hydraulic-close-start") != null && host.Sound("hydraulic-loop") != null;
                }
                // The motion has ended, but the end clip is still playing; the voice must follow
                // the part when it moves to x = 3.
                gear.part.transform.position = new Vector3(3f, 0f, 10f);
                host.Run(Host.Step);
                Assert.Equal(3f, host.Sounding[0].transform.parent.position.x);
                host.Run(1f);
                Assert.True(overlap);
                // Run records a clip only when a source starts or changes clip, so each clip
                // appears once, in the order it started.
                Assert.Equal(new[] { "hydraulic-close-start", "hydraulic-loop", "hydraulic-close-end" }, host.Started);
                Assert.Empty(host.Sounding);
            }
        }

        [Fact]
        public void InterruptedMotionFadesWithoutEndClip_ReversalRestarts_BreakStops()
        {
            using (Host host = new Host(settings: NoRandom))
            {
                ModuleWheelDeployment gear = host.Gear();
                // 40 frames to 0.5, a position short of either end, so the last frame still
                // reports retracting. The Run calls below then hold the gear still mid-travel.
                host.Drive(0.5f, 0.8f, gear);
                float loud = host.Sound("hydraulic-loop").volume;
                bool faded = false;
                for (int frame = 0; frame < 20; frame++)
                {
                    host.Run(Host.Step);
                    // Once the loop stops, Sound returns null and the lifted comparison is false,
                    // so only frames on which the loop still sounds can set faded.
                    faded |= host.Sound("hydraulic-loop")?.volume < loud * 0.8f;
                }
                Assert.True(faded);
                Assert.Empty(host.Sounding);
                Assert.DoesNotContain("hydraulic-close-end", host.Started);

                host.Started.Clear();
                // Deploying toward 0.7 and then retracting toward 0.3 must start the opening clip
                // and then the closing one, with no end clip between them.
                host.Drive(0.7f, 0.2f, gear);
                host.Drive(0.3f, 0.3f, gear);
                Assert.Equal(new[] { "hydraulic-open-start", "hydraulic-close-start" }, host.Started);
                // An inoperable gear must go silent at once without playing its end clip, even
                // mid-motion.
                gear.fsm.CurrentState = gear.st_inoperable;
                host.Run(0.3f);
                Assert.Empty(host.Sounding);
                Assert.DoesNotContain("hydraulic-close-end", host.Started);
            }
        }

        [Fact]
        public void Rules_SetCategoryExcludeProfileLimitsAndExtraClips()
        {
            // All three rules name rule_part while the part below is "rule.part", and the expected
            // results show they still match it. The third rule names only an animation.
            const string Rules = "DEPLOYMENT_SOUND_RULE\n{\npart = rule_part\nmodule = ModuleAnimateGeneric\ncategory = Antennas\nprofile = hydraulic\nvolume = 0.5\npitch = 2\n}\n" +
                "DEPLOYMENT_SOUND_RULE\n{\npart = rule_part\nmodule = ModuleDeployableRadiator\nexclude = true\n}\n" +
                "DEPLOYMENT_SOUND_RULE\n{\npart = rule_part\nanimation = flap\ncategory = Mechanisms\n}";
            using (Host host = new Host(Rules))
            {
                Part part = host.Part("rule.part");
                Part prefab = new GameObject("prefab").AddComponent<Part>();
                // The prefab's own rule module sends this part's solar panel to Radiators. It also
                // sets the closed and opened limits to 0.25 and 0.75 of the clip.
                prefab.AddModule<DeploymentSoundRule>(ConfigNode.Parse("MODULE\n{\nmodule = ModuleDeployableSolarPanel\ncategory = Radiators\nclosed = 0.25\nopened = 0.75\n}").GetNode("MODULE"));
                part.partInfo.partPrefab = prefab;
                foreach (string clip in new[] { "lid", "fins", "wing", "flap" }) Host.Clip(part, clip);
                part.AddModule<ModuleAnimateGeneric>().animationName = "lid";
                part.AddModule<ModuleDeployableRadiator>().animationName = "fins";
                ModuleDeployableSolarPanel wing = part.AddModule<ModuleDeployableSolarPanel>();
                wing.animationName = "wing";
                wing.deployState = ModuleDeployablePart.DeployState.EXTENDING;
                // At normalized time 0.35 within limits 0.25 to 0.75, the sampled position is
                // (0.35 − 0.25) / (0.75 − 0.25) = 0.2, which is asserted below.
                part.FindModelAnimators("wing")[0]["wing"].normalizedTime = 0.35f;

                Mechanism[] found = Discovery.Find(part, new Catalog()).ToArray();
                // "fins" is dropped by the exclude rule. "flap" has a clip but no module, and
                // comes in through the animation-only rule.
                Assert.Equal(new[] { "lid Antennas", "wing Radiators", "flap Mechanisms" }, found.Select(m => m.Name + " " + m.Category.Id));
                // The first rule's profile, volume and pitch stay on the mechanism it bound.
                Assert.Equal(("hydraulic", 0.5f, 2f), (found[0].Override.Id, found[0].Volume, found[0].Pitch));
                Assert.Equal(0.2f, found[1].Sample().Position, 4);
            }
        }

        [Fact]
        public void Mixing_CutsOffBeyondDistanceAndOtherVesselsWithNearbyOff_AndLimitsVoices()
        {
            using (Host host = new Host(settings: "nearby = False"))
            {
                Vessel other = new Vessel();
                FlightGlobals.VesselsLoaded.Add(other);
                // Gears at 10 and 150 on the host's vessel, and one at 20 on another vessel. With
                // nearby off, only the near gear on the host's vessel may sound.
                ModuleWheelDeployment[] gears = { host.Gear(10f), host.Gear(150f), host.Gear(20f, other) };
                host.Drive(0.5f, 0.3f, gears);
                Assert.Equal(new[] { 10f }, host.Voices.Select(voice => voice.position.z));
            }
            using (Host host = new Host(settings: "voices = 1"))
            {
                ModuleWheelDeployment[] gears = { host.Gear(10f), host.Gear(20f) };
                host.Drive(0.5f, 0.3f, gears);
                // Two gears move, but voices = 1 allows a single voice.
                Assert.Single(host.Voices);
            }
        }

        [Fact]
        public void Mixing_LowersCockpitAndVacuumLevels()
        {
            using (Host host = new Host())
            {
                ModuleWheelDeployment gear = host.Gear();
                // The gear keeps moving (0.7, 0.6, 0.5, 0.4) so the loop sounds through every
                // level change. This first level is the outside baseline.
                host.Drive(0.7f, 0.8f, gear);
                float outside = host.Sound("hydraulic-loop").volume;
                CameraManager.Instance.currentCameraMode = CameraManager.CameraMode.IVA;
                host.Drive(0.6f, 0.1f, gear);
                // Inside the cockpit the loop plays at 0.43 × 0.75 of the outside level.
                Assert.Equal(0.43f * 0.75f, host.Sound("hydraulic-loop").volume / outside, 0.0001f);
                CameraManager.Instance.currentCameraMode = CameraManager.CameraMode.Flight;
                gear.part.staticPressureAtm = 0;
                host.Drive(0.5f, 0.1f, gear);
                // Back outside at zero pressure, the level drops to 1 − 0.79 × 0.8 of the
                // baseline. With the Vacuum option off it drops to 0.
                Assert.Equal(1f - 0.79f * 0.8f, host.Sound("hydraulic-loop").volume / outside, 0.0001f);
                host.Addon.Options.Vacuum = false;
                host.Drive(0.4f, 0.1f, gear);
                Assert.Equal(0f, host.Sound("hydraulic-loop").volume);
            }
        }

        [Fact]
        public void FlightEvents_PauseFreezes_WarpRebaselinesSilently_DyingPartStops()
        {
            using (Host host = new Host())
            {
                ModuleWheelDeployment gear = host.Gear(), dying = host.Gear(20f);
                host.Drive(0.5f, 0.3f, gear, dying);
                GameEvents.onGamePause.Fire();
                host.Run(0.3f);
                // Pausing must pause the sources rather than stop them, so both voices come back
                // after unpausing.
                Assert.All(host.Sounding, source => Assert.True(source.isPaused));
                GameEvents.onGameUnpause.Fire();
                host.Drive(0.4f, 0.1f, gear, dying);
                Assert.Equal(2, host.Voices.Length);
                Assert.All(host.Sounding, source => Assert.False(source.isPaused));

                // After onPartDie, the dying gear's voice ends even though Drive keeps moving it.
                // It is removed and destroyed only afterwards.
                GameEvents.onPartDie.Fire(dying.part);
                host.Drive(0.2f, 0.2f, gear, dying);
                Assert.Single(host.Voices);
                host.Vessel.parts.Remove(dying.part);
                Object.Destroy(dying.part.gameObject);

                TimeWarp.WarpMode = TimeWarp.Modes.HIGH;
                // High warp at rate index 2 silences everything.
                TimeWarp.CurrentRateIndex = 2;
                host.Run(Host.Step);
                Assert.Empty(host.Sounding);
                int started = host.Started.Count;
                host.Drive(0f, 0.3f, gear);
                host.Drive(1f, 0.3f, gear);
                TimeWarp.CurrentRateIndex = 0;
                host.Run(0.5f);
                // The gear closes fully and reopens during warp. Back at rate 0, no clip may
                // start, since the add-on takes the new positions as its starting point.
                Assert.Equal(started, host.Started.Count);
            }
        }

        [Fact]
        public void ToolbarAndWindow_OpenCloseTabsLockAndIcon()
        {
            using (Host host = new Host())
            {
                host.Open();
                // Gui.Lines[2] is the tab row, with [x] marking the open tab.
                Assert.Equal("[x] General | [ ] Mechanisms | [ ] Audio | [ ] Advanced", Gui.Lines[2]);
                host.Button.Press();
                host.Run(Host.Step);
                Assert.Empty(Gui.Lines);
                host.Open();
                host.Click("×");
                Assert.Empty(Gui.Lines);
                Assert.False(host.Button.IsOn);

                host.Open();
                host.Click("Audio");
                Assert.Equal("[ ] General | [ ] Mechanisms | [x] Audio | [ ] Advanced", Gui.Lines[2]);
                // With the mouse over the window, ship controls are locked under the add-on's lock
                // id.
                Input.mousePosition = new Vector3(1700f, 1000f, 0f);
                host.Run(Host.Step);
                Assert.Equal(ControlTypes.ALL_SHIP_CONTROLS, InputLockManager.Locks["DeploymentSounds.Settings"]);
                GameEvents.onHideUI.Fire();
                // The lock is gone as soon as onHideUI fires, before another frame runs, and the
                // window is not drawn while the UI is hidden.
                Assert.Empty(InputLockManager.Locks);
                host.Run(Host.Step);
                Assert.Empty(Gui.Lines);
                GameEvents.onShowUI.Fire();

                host.Click("General");
                host.Click("Mute");
                Assert.Equal("DeploymentSounds/Textures/gear-disabled", host.Button.Texture.name);
            }
        }

        [Fact]
        public void Settings_SavedAfterChangesPause_RetriedOnFailure_WrittenOnDestroy_ReadBackClamped()
        {
            string folder = Path.GetDirectoryName(Host.SettingsPath);
            using (Host host = new Host())
            {
                host.Open();
                host.Slide("Master volume", 2f);
                host.Run(0.3f);
                host.Slide("Master volume", 3f);
                // The second change restarts the wait: 0.74 s after the first change and 0.42 s
                // after the second there is still no file, but it exists by 0.52 s.
                host.Run(0.4f);
                Assert.False(File.Exists(Host.SettingsPath));
                host.Run(0.1f);
                Assert.Contains("master = 3", File.ReadAllText(Host.SettingsPath));

                Directory.Delete(folder, true);
                // A file takes the folder's name, so the next save fails.
                File.WriteAllText(folder, "");
                host.Slide("Master volume", 4f);
                host.Run(0.5f);
                File.Delete(folder);
                host.Run(9f);
                Assert.False(File.Exists(Host.SettingsPath));
                // The failed save came about 0.52 s after the change. No retry has happened by
                // about 9.5 s, but one has by about 10.5 s. The folder was gone, so that retry
                // also created it.
                host.Run(1f);
                Assert.Contains("master = 4", File.ReadAllText(Host.SettingsPath));

                // No frame runs after this change before Dispose, so the value reaches the file
                // only through the write that happens when the scene is left.
                host.Slide("Master volume", 1.5f);
            }
            Assert.Contains("master = 1.5", File.ReadAllText(Host.SettingsPath));
            using (Host host = new Host(settings: "master = 9"))
            {
                host.Open();
                // master = 9 is read back limited to 5, shown as 500%.
                Assert.Contains("Master volume | 500% | <5>", Gui.Lines);
            }
        }

        [Fact]
        public void Preview_PlaysTheCategorysProfileAndEndsAfter145Seconds_StopStopsIt()
        {
            using (Host host = new Host(settings: NoRandom))
            {
                host.Open();
                host.Click("Mechanisms");
                host.Click("Listen open");
                // Click has already run 0.04 s, so start and loop have begun by 1.39 s and the end
                // clip begins before 1.59 s.
                host.Run(1.35f);
                Assert.Equal(new[] { "hydraulic-open-start", "hydraulic-loop" }, host.Started);
                host.Run(0.2f);
                Assert.Equal("hydraulic-open-end", host.Started.Last());
                host.Click("Listen close");
                Assert.NotEmpty(host.Sounding);
                host.Click("Stop");
                Assert.Empty(host.Sounding);
            }
        }

        [Fact]
        public void AdvancedTab_ChoosesAProfilePerCategory_AndResetsOnTheSecondClick()
        {
            using (Host host = new Host())
            {
                host.Open();
                host.Click("Advanced");
                Assert.Contains("[‹] | Default (hydraulic) | [›]", Gui.Lines);
                // The first ‹ › row picks the category and the second (occurrence 1) picks its
                // profile. Choosing hydraulic explicitly replaces the "Default (hydraulic)" entry.
                host.Click("›");
                host.Click("›", 1);
                Assert.Contains("[‹] | Docking ports | [›]", Gui.Lines);
                Assert.Contains("[‹] | hydraulic | [›]", Gui.Lines);
                Assert.Equal("hydraulic", host.Addon.Options.For("DockingPorts").Profile);
                // Reset needs two clicks: the first only changes the caption, and the second
                // clears the profile back to "" and restores the caption.
                host.Click("Reset to defaults");
                Assert.Equal("hydraulic", host.Addon.Options.For("DockingPorts").Profile);
                host.Click("Click again to reset");
                Assert.Equal("", host.Addon.Options.For("DockingPorts").Profile);
                Assert.Contains("[Reset to defaults]", Gui.Lines);
            }
        }

        [Fact]
        public void Language_SwitchesToRussian_FallingBackToEnglishThenToTheKey()
        {
            // Adds a text found only in English and a category whose label key has no text in any
            // language.
            const string Extra = "DEPLOYMENT_SOUND_LANGUAGE\n{\nid = en-us\nCategoryOnlyEnglish = Only English\n}\n" +
                "DEPLOYMENT_SOUND_CATEGORY\n{\nid = English\nlabel = CategoryOnlyEnglish\nprofile = servo\n}\n" +
                "DEPLOYMENT_SOUND_CATEGORY\n{\nid = Nowhere\nlabel = CategoryNowhere\nprofile = servo\n}";
            using (Host host = new Host(Extra))
            {
                host.Open();
                Assert.Contains("Language | [English]", Gui.Lines);
                // The language button shows the current language, and clicking it switches to
                // Russian.
                host.Click("English");
                Assert.Contains("Язык | [Русский]", Gui.Lines);
                host.Click("Механизмы");
                Assert.Contains("Грузовые отсеки | [x] Вкл.", Gui.Lines);
                // A missing Russian text falls back to English; a key found in no language is
                // shown as the key itself.
                Assert.Contains("Only English | [x] Вкл.", Gui.Lines);
                Assert.Contains("CategoryNowhere | [x] Вкл.", Gui.Lines);
            }
        }

        [Fact]
        public void Logging_WarnsOncePerProblem_AndTracesOnlyWithDebugOn()
        {
            // Two rules and one category all name the same unknown profile, yet each warning must
            // be logged once.
            const string Bad = "DEPLOYMENT_SOUND_RULE\n{\nprofile = missing12\n}\nDEPLOYMENT_SOUND_RULE\n{\nprofile = missing12\n}\n" +
                "DEPLOYMENT_SOUND_CATEGORY\n{\nid = Broken12\nprofile = missing12\n}";
            using (Host host = new Host(Bad, "debug = True"))
            {
                Assert.Single(Engine.Log, line => line == "[WRN] [DeploymentSounds] Unknown sound profile missing12");
                Assert.Single(Engine.Log, line => line == "[WRN] [DeploymentSounds] Category Broken12 has no valid default profile");
                ModuleWheelDeployment gear = host.Gear();
                host.Drive(0.5f, 0.3f, gear);
                Assert.Contains(Engine.Log, line => line.StartsWith("[LOG] [DeploymentSounds] gear ModuleWheelDeployment LandingGear/ModuleWheelDeployment Opened -> Closing"));
                Assert.Contains(Engine.Log, line => line.EndsWith("profile=hydraulic audio=start reason=closing"));
                host.Open();
                host.Click("Advanced");
                // Clicking the Debug log toggle turns tracing off, so a full drive afterwards logs
                // nothing.
                host.Click("Debug log");
                Engine.Log.Clear();
                host.Drive(1f, 0.5f, gear);
                Assert.Empty(Engine.Log);
            }
        }
    }
}
