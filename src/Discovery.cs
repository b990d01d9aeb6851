/*
 * Builds, for one part, the list of mechanisms whose motion can be sounded, each pairing a module
 * and an animation clip with a category, an optional rule and a sampler that reports the current
 * motion as a MotionSample. Find first scans all modules to note cargo bay closed positions and
 * docking deploy controllers by module index. It then classifies each module by rule or by module
 * type, and finally binds the extra clips that rules name. Add chooses a sampler by module type
 * and shares one set of (animation instance, clip) keys across both passes, so a clip on a given
 * animation is bound at most once per part. Samplers map animation time between the closed and
 * opened limits into 0..1.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DeploymentSounds
{
    internal static class Discovery
    {
        public static List<Mechanism> Find(Part part, Catalog catalog)
        {
            List<Mechanism> result = new List<Mechanism>();
            // Maps the module index a cargo bay deploys through to that bay's closed position.
            Dictionary<int, float> cargoClosed = new Dictionary<int, float>();
            HashSet<int> dockingAnimations = new HashSet<int>();
            // Shared by both passes, so a clip bound by its own module in the first pass is
            // skipped when a rule names it again as an extra clip.
            HashSet<ValueTuple<int, string>> bound = new HashSet<ValueTuple<int, string>>();
            // A separate pre-pass is needed because a cargo bay or docking node may come after the
            // module it points to in the module list.
            for (int i = 0; i < part.Modules.Count; i++)
            {
                PartModule module = part.Modules[i];
                ModuleCargoBay bay = module as ModuleCargoBay;
                if (bay != null && bay.DeployModuleIndex >= 0)
                    cargoClosed[bay.DeployModuleIndex] = bay.closedPosition;
                ModuleDockingNode dock = module as ModuleDockingNode;
                if (dock != null && dock.deployAnimationController >= 0)
                    dockingAnimations.Add(dock.deployAnimationController);
            }
            for (int index = 0; index < part.Modules.Count; index++)
            {
                PartModule module = part.Modules[index];
                if (module == null || module is DeploymentSoundRule)
                    continue;
                string clip = AnimationName(module);
                Rule rule = catalog.Match(part, module, index, clip, false);
                bool wasCargo = cargoClosed.TryGetValue(index, out float cargo);
                // A rule's category wins over type-based identification; with no rule and no
                // recognised type the category is null and the module is skipped.
                string category = rule?.Category ?? Identify(module, wasCargo, dockingAnimations.Contains(index));
                if (rule?.Exclude == true || category == null || !catalog.Categories.TryGetValue(category, out Category type))
                    continue;
                // With no rule, a cargo bay's closed position decides the direction:
                // closedPosition 1 gives closed 1 and opened 0, while the default is closed 0 and
                // opened 1.
                float closed = rule?.Closed ?? (wasCargo ? cargo : 0f);
                float opened = rule?.Opened ?? (closed > .5f ? 0f : 1f);
                Add(result, bound, module, clip, type, rule, closed, opened);
            }
            // Extra clips need a rule that supplies the category, and are bound with explicitClip
            // set, so Add reads them only through the animation-based legacy sampler.
            for (int index = 0; index < part.Modules.Count; index++)
            {
                PartModule module = part.Modules[index];
                if (module == null || module is DeploymentSoundRule)
                    continue;
                foreach (string clip in catalog.ExtraClips(part, module, index, AnimationName(module)))
                {
                    Rule rule = catalog.Match(part, module, index, clip, true);
                    if (rule?.Exclude == true || rule?.Category == null || !catalog.Categories.TryGetValue(rule.Category, out Category type))
                        continue;
                    float closed = rule.Closed ?? 0;
                    Add(result, bound, module, clip, type, rule, closed, rule.Opened ?? (closed > .5f ? 0f : 1f), true);
                }
            }
            return result;
        }

        /// <summary>
        /// Order matters: a cargo bay link wins over everything, and a docking link only counts for
        /// ModuleAnimateGeneric. The specific deployable types are tested before the broad
        /// Mechanisms fallback.
        /// </summary>
        private static string Identify(PartModule module, bool cargo, bool docking)
        {
            if (cargo) return "CargoBays";
            if (docking && module is ModuleAnimateGeneric) return "DockingPorts";
            if (module is ModuleDeployableSolarPanel) return "SolarPanels";
            if (module is ModuleDeployableAntenna) return "Antennas";
            if (module is ModuleDeployableRadiator) return "Radiators";
            if (module is ModuleWheels.ModuleWheelDeployment) return "LandingGear";
            if (module is ModuleAnimationGroup || module is ModuleDeployablePart || module is RetractableLadder) return "Mechanisms";
            return null;
        }

        /// <summary>
        /// Returns the clip the module declares; for ladders this is the retract clip. Modules of
        /// other types give null, so only wheels, which do not need an animation state, can still
        /// be bound.
        /// </summary>
        private static string AnimationName(PartModule module)
        {
            ModuleDeployablePart deployable = module as ModuleDeployablePart;
            if (deployable != null) return deployable.animationName;
            ModuleAnimateGeneric generic = module as ModuleAnimateGeneric;
            if (generic != null) return generic.animationName;
            ModuleWheels.ModuleWheelDeployment wheel = module as ModuleWheels.ModuleWheelDeployment;
            if (wheel != null) return wheel.animationStateName;
            ModuleAnimationGroup group = module as ModuleAnimationGroup;
            if (group != null) return group.deployAnimationName;
            RetractableLadder ladder = module as RetractableLadder;
            if (ladder != null) return ladder.ladderRetractAnimationName;
            return null;
        }

        /// <summary>
        /// Returns the first animator on the part's model that holds the named clip, or null for an
        /// empty name.
        /// </summary>
        private static Animation FindAnimation(Part part, string name)
        {
            if (String.IsNullOrEmpty(name))
                return null;
            // Only an animation holder that actually contains the named clip.
            foreach (Animation candidate in part.FindModelAnimators(name))
            {
                if (candidate != null && candidate[name] != null)
                    return candidate;
            }
            return null;
        }

        /// <summary>
        /// Chooses the sampler, records the clip keys in bound and appends the mechanism. It
        /// returns without adding anything when the limits coincide, when no sampler fits, or when
        /// a clip is already bound.
        /// </summary>
        private static void Add(List<Mechanism> result, HashSet<ValueTuple<int, string>> bound, PartModule module, string clip, Category category, Rule rule, float closed, float opened, bool explicitClip = false)
        {
            // Limits closer than .01 would make Normalize divide by almost zero, so the binding is
            // dropped with a single warning.
            if (Mathf.Abs(opened - closed) < .01f)
            {
                Log.WarnOnce("limits:" + module.part.name + ":" + clip, "Identical open and closed positions for " + module.part.name + "/" + clip);
                return;
            }
            // The declared animation normally belongs to the module.
            Animation animation = !explicitClip && module is ModuleAnimateGeneric generic && !String.IsNullOrEmpty(clip) ? generic.GetAnimation() : null;
            // Falls back to searching the model when the module's own animation does not hold the
            // clip.
            if (animation == null || animation[clip] == null)
                animation = FindAnimation(module.part, clip);
            AnimationState state = animation == null ? null : animation[clip];
            Func<MotionSample> sampler = null;
            AnimationState retractState = null;
            Animation retractAnimation = null;
            string retractName = null;
            // Wheels take their limits from the wheel's retracted and deployed positions unless a
            // rule overrides them. They need no AnimationState, because the position comes from
            // the wheel itself.
            if (!explicitClip && module is ModuleWheels.ModuleWheelDeployment wheel)
            {
                float wheelClosed = rule?.Closed ?? wheel.retractedPosition, wheelOpened = rule?.Opened ?? wheel.deployedPosition;
                if (Mathf.Abs(wheelOpened - wheelClosed) >= .01f)
                    sampler = () => ReadWheel(wheel, wheelClosed, wheelOpened);
            }
            else if (!explicitClip && module is ModuleDeployablePart deployable && state != null)
                sampler = () => ReadDeployable(deployable, animation, state, closed, opened);
            else if (!explicitClip && module is ModuleAnimationGroup group && state != null)
            {
                // Animation groups can retract with a separate deactivate clip. It is ignored when
                // it is the same clip on the same animation, so that one clip is not keyed twice.
                retractName = group.deactivateAnimationName;
                retractAnimation = FindAnimation(module.part, retractName);
                retractState = retractAnimation == null ? null : retractAnimation[retractName];
                if (retractAnimation == animation && retractName == clip)
                    retractState = null;
                sampler = () => ReadGroup(group, animation, state, retractAnimation, retractState, clip, closed, opened);
            }
            else if (!explicitClip && module is RetractableLadder ladder && state != null && rule?.Closed == null && rule?.Opened == null)
                sampler = new LadderMotion(ladder, animation, state).Read;
            else if (state != null)
            {
                // A rule that names a motion field must bind it. If BindMotion returns null for
                // such a rule, no sampler is made.
                Func<bool> motion = Compatibility.BindMotion(module, rule);
                if (rule == null || String.IsNullOrEmpty(rule.MotionField) || motion != null)
                    sampler = () => ReadLegacy(module, animation, state, clip, closed, opened, motion);
            }
            if (sampler == null)
            {
                // Modules with neither a rule nor a clip are skipped silently, because most
                // modules on a part are not mechanisms.
                if (rule != null || !String.IsNullOrEmpty(clip))
                    Log.WarnOnce("binding:" + module.part.name + ":" + clip, "No supported motion source on " + module.part.name + "/" + module.moduleName + "/" + (clip ?? "-"));
                return;
            }
            // An instance id of 0 stands for no animation; such keys are only added to bound when
            // a state exists.
            ValueTuple<int, string> key = new ValueTuple<int, string>(animation == null ? 0 : animation.GetInstanceID(), clip);
            ValueTuple<int, string> secondaryKey = new ValueTuple<int, string>(retractAnimation == null ? 0 : retractAnimation.GetInstanceID(), retractName);
            // If either the deploy clip or the retract clip is already bound, the whole mechanism
            // is skipped, so it never sounds twice.
            if ((state != null && bound.Contains(key)) || (retractState != null && bound.Contains(secondaryKey)))
                return;
            if (state != null) bound.Add(key);
            if (retractState != null) bound.Add(secondaryKey);
            string name = String.IsNullOrEmpty(clip) ? module.moduleName : clip;
            if (retractState != null)
                name += " / " + retractName;
            result.Add(new Mechanism(module, name, category, rule, sampler));
        }

        /// <summary>
        /// Position comes from the clip's normalized time. Motion comes from the rule's bound
        /// field, or else from whether the clip is playing.
        /// </summary>
        private static MotionSample ReadLegacy(PartModule module, Animation animation, AnimationState state, string clip, float closed, float opened, Func<bool> manualMotion)
        {
            if (animation == null)
                return new MotionSample(0, false, false, false, true);
            float position = Normalize(state.normalizedTime, closed, opened);
            bool canMove = manualMotion != null ? manualMotion() : IsPlaying(animation, state, clip);
            bool disabled = false;
            ModuleAnimateGeneric generic = module as ModuleAnimateGeneric;
            // When a ModuleAnimateGeneric owns this clip, its IsMoving also counts as motion and
            // its variant flag reports the mechanism as broken. When it is idle, the module's
            // scalar gives the position instead of the state's time.
            if (generic != null && generic.animationName == clip)
            {
                disabled = generic.AnimationIsDisabledByVariant;
                canMove |= generic.IsMoving();
                if (!canMove)
                    position = Normalize(generic.GetScalar, closed, opened);
            }
            bool settled = !canMove;
            // Endpoints are only reported at rest, within .0005: with limits 0 and 1 and a resting
            // scalar of .9997, AtOpened is true.
            return new MotionSample(position, canMove, settled && position <= .0005f, settled && position >= .9995f, disabled);
        }

        /// <summary>
        /// RETRACTED and EXTENDED report exact endpoints. A BROKEN module or a missing animation
        /// reports Broken. Other states normalize the clip time and count as moving only while
        /// EXTENDING or RETRACTING.
        /// </summary>
        private static MotionSample ReadDeployable(ModuleDeployablePart module, Animation animation, AnimationState state, float closed, float opened)
        {
            ModuleDeployablePart.DeployState s = module.deployState;
            if (s == ModuleDeployablePart.DeployState.BROKEN || animation == null)
                return new MotionSample(0, false, false, false, true);
            if (s == ModuleDeployablePart.DeployState.RETRACTED)
                return new MotionSample(0, false, true, false);
            if (s == ModuleDeployablePart.DeployState.EXTENDED)
                return new MotionSample(1, false, false, true);
            return new MotionSample(Normalize(state.normalizedTime, closed, opened), s == ModuleDeployablePart.DeployState.EXTENDING || s == ModuleDeployablePart.DeployState.RETRACTING, false, false);
        }

        private static MotionSample ReadGroup(ModuleAnimationGroup group, Animation deploy, AnimationState state, Animation retract, AnimationState retractState, string clip, float closed, float opened)
        {
            if (deploy == null)
                return new MotionSample(0, false, false, false, true);
            // A playing retract clip runs forward while the part closes, so its time is inverted:
            // retract time .25 gives position .75. The closed and opened limits do not apply to
            // it.
            if (retract != null && retractState != null && IsPlaying(retract, retractState, group.deactivateAnimationName))
                return new MotionSample(1 - Mathf.Clamp01(retractState.normalizedTime), true, false, false);
            if (IsPlaying(deploy, state, clip))
                return new MotionSample(Normalize(state.normalizedTime, closed, opened), true, false, false);
            // At rest the group's isDeployed flag alone decides the endpoint.
            return new MotionSample(group.isDeployed ? 1 : 0, false, !group.isDeployed, group.isDeployed);
        }

        private static MotionSample ReadWheel(ModuleWheels.ModuleWheelDeployment wheel, float closed, float opened)
        {
            float position = Normalize(wheel.Position, closed, opened);
            KFSMState state = wheel.fsm?.CurrentState;
            bool broken = state != null && state == wheel.st_inoperable;
            bool moving = state != null && (state == wheel.st_deploying || state == wheel.st_retracting);
            // With no FSM state either endpoint may be reported from position alone, within .001.
            // With a state, the endpoint must also match the retracted or deployed state.
            return new MotionSample(position, moving, (state == null || state == wheel.st_retracted) && position <= .001f, (state == null || state == wheel.st_deployed) && position >= .999f, broken);
        }

        /// <summary>
        /// A clip counts as playing only when its state is enabled, has non-zero speed and the
        /// Animation reports it playing.
        /// </summary>
        private static bool IsPlaying(Animation animation, AnimationState state, string name)
        {
            return state.enabled && Mathf.Abs(state.speed) > .00001f && animation.IsPlaying(name);
        }

        /// <summary>
        /// Reversed limits work too: closed 1, opened 0 and time .25 give (.25 - 1) / (0 - 1) =
        /// .75, clamped to 0..1.
        /// </summary>
        private static float Normalize(float time, float closed, float opened)
        {
            return Mathf.Clamp01((time - closed) / (opened - closed));
        }

        /// <summary>
        /// The ladder's clip can rest at either end of its time range, so this sampler infers which
        /// end is retracted. It keeps that across calls, so the direction stays fixed while the
        /// ladder moves.
        /// </summary>
        private sealed class LadderMotion
        {
            private readonly RetractableLadder ladder;
            private readonly Animation animation;
            private readonly AnimationState state;
            /// <summary>
            /// Time treated as closed, either 0 or 1; it starts at 1 until a resting reading says
            /// otherwise.
            /// </summary>
            private float closed = 1;

            public LadderMotion(RetractableLadder ladder, Animation animation, AnimationState state)
            {
                this.ladder = ladder;
                this.animation = animation;
                this.state = state;
            }

            public MotionSample Read()
            {
                if (animation == null)
                    return new MotionSample(0, false, false, false, true);
                bool moving = IsPlaying(animation, state, ladder.ladderRetractAnimationName);
                float time = state.normalizedTime;
                // Only a resting clip near an end is used: resting at time 1 while StateName is
                // Retracted sets closed to 1, so position = Normalize(1, 1, 0) = 0.
                if (!moving && (time < .001f || time > .999f))
                {
                    float observed = time < .5f ? 0 : 1;
                    if (String.Equals(ladder.StateName, "Retracted", StringComparison.OrdinalIgnoreCase))
                        closed = observed;
                    if (String.Equals(ladder.StateName, "Extended", StringComparison.OrdinalIgnoreCase))
                        closed = 1 - observed;
                }
                float position = Normalize(time, closed, 1 - closed);
                return new MotionSample(position, moving, !moving && position <= .0005f, !moving && position >= .9995f);
            }
        }
    }

    /// <summary>
    /// A single motion reading. Position runs from 0 at closed to 1 at opened; AtClosed and
    /// AtOpened are meant only for a mechanism resting at that end.
    /// </summary>
    internal struct MotionSample
    {
        public readonly float Position;
        public readonly bool CanMove;
        public readonly bool Broken;
        public readonly bool AtClosed;
        public readonly bool AtOpened;

        public MotionSample(float position, bool canMove, bool atClosed, bool atOpened, bool broken = false)
        {
            Position = position;
            CanMove = canMove;
            AtClosed = atClosed;
            AtOpened = atOpened;
            Broken = broken;
        }
    }
}
