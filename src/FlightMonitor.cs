/*
 * Keeps the mechanisms of every loaded vessel up to date and turns their motion events into Begin
 * and End calls on Playback. Game event handlers only set flags or drop a part's state; rescanning
 * happens inside Update through Reconcile, on demand and at least every 2.5 seconds. Each
 * mechanism sits in either the moving list, polled every update, or the idle list, polled at
 * IdleHz. A baseline pass resets each tracker to its current sample without sound, so loads,
 * vessel switches and warp changes do not sound for positions already reached. Dispose removes
 * every handler the constructor adds.
 */
using System.Collections.Generic;

namespace DeploymentSounds
{
    internal sealed class FlightMonitor
    {
        private readonly Catalog catalog;
        private readonly Playback audio;
        /// <summary>
        /// Discovery cache: a part listed here is not rediscovered until Forget removes it.
        /// </summary>
        private readonly Dictionary<Part, List<Mechanism>> parts = new Dictionary<Part, List<Mechanism>>();
        private readonly HashSet<Part> present = new HashSet<Part>();
        private readonly List<Part> removed = new List<Part>();
        /// <summary>
        /// Parts reported dead are kept out of rediscovery while they may still be listed on a
        /// vessel.
        /// </summary>
        private readonly HashSet<Part> dying = new HashSet<Part>();
        private readonly List<Mechanism> idle = new List<Mechanism>();
        private readonly List<Mechanism> moving = new List<Mechanism>();
        private float scanAt, idleAt;
        /// <summary>
        /// Advances by unscaled frame time only on frames that poll, so pauses, warp and unready
        /// frames add no elapsed motion time.
        /// </summary>
        private double motionTime;
        private bool paused, warp, dirty = true, baseline = true;

        public FlightMonitor(Catalog catalog, Playback audio)
        {
            this.catalog = catalog;
            this.audio = audio;
            GameEvents.onVesselChange.Add(OnVesselChange);
            GameEvents.onVesselWasModified.Add(MarkDirty);
            GameEvents.onVesselLoaded.Add(MarkDirty);
            GameEvents.onVesselUnloaded.Add(MarkDirty);
            GameEvents.onVesselDestroy.Add(MarkDirty);
            GameEvents.onVesselGoOnRails.Add(OnRails);
            GameEvents.onVesselGoOffRails.Add(OnRails);
            GameEvents.onPartDie.Add(OnPartDie);
            GameEvents.onVariantApplied.Add(OnVariant);
            GameEvents.onPartRepaired.Add(Rebind);
            GameEvents.onGamePause.Add(Pause);
            GameEvents.onGameUnpause.Add(Unpause);
            GameEvents.onGameStateLoad.Add(OnGameLoad);
        }

        private void MarkDirty(Vessel vessel)
        {
            dirty = true;
        }

        /// <summary>
        /// Runs both when a vessel goes on rails and when it comes off them. Known parts lose their
        /// sounds and are suspended, and the next Poll re-baselines them once they are accessible.
        /// </summary>
        private void OnRails(Vessel vessel)
        {
            dirty = true;
            if (vessel == null)
                return;
            foreach (Part part in vessel.parts)
            {
                if (!parts.TryGetValue(part, out List<Mechanism> mechanisms))
                    continue;
                audio.Forget(part);
                foreach (Mechanism mechanism in mechanisms)
                    mechanism.Suspended = true;
            }
        }

        private void OnVariant(Part part, PartVariant variant)
        {
            Rebind(part);
        }

        /// <summary>
        /// Dropping the part makes the next Reconcile rediscover it, so a changed variant or
        /// repaired part gets fresh animations and samplers.
        /// </summary>
        private void Rebind(Part part)
        {
            if (part == null)
                return;
            Forget(part);
            dirty = true;
        }

        private void OnPartDie(Part part)
        {
            if (part == null)
                return;
            // Forget alone is not enough, because Reconcile would rediscover a dying part still
            // listed on its vessel.
            dying.Add(part);
            Forget(part);
            dirty = true;
        }

        private void OnVesselChange(Vessel vessel)
        {
            ResetBaseline();
        }

        private void OnGameLoad(ConfigNode node)
        {
            ResetBaseline();
        }

        private void ResetBaseline()
        {
            baseline = true;
            dirty = true;
            audio.StopAll(false);
        }

        private void Pause()
        {
            paused = true;
            audio.Pause(true);
        }

        private void Unpause()
        {
            paused = false;
            audio.Pause(false);
        }

        /// <summary>
        /// Removes the part's mechanisms from both lists and the cache, and drops its audio.
        /// </summary>
        private void Forget(Part part)
        {
            audio.Forget(part);
            if (parts.TryGetValue(part, out List<Mechanism> owned))
            {
                foreach (Mechanism mechanism in owned)
                {
                    idle.Remove(mechanism);
                    moving.Remove(mechanism);
                }
            }
            parts.Remove(part);
        }

        public void Update(Settings settings, float time)
        {
            // The warp check runs before the early return, so both entering and leaving high warp
            // trigger a fresh baseline.
            bool timeWarp = TimeWarp.WarpMode == TimeWarp.Modes.HIGH && TimeWarp.CurrentRateIndex > 0;
            if (timeWarp != warp)
            {
                warp = timeWarp;
                ResetBaseline();
            }
            if (paused || warp || !FlightGlobals.ready)
                return;
            motionTime += UnityEngine.Time.unscaledDeltaTime;
            if (dirty || time >= scanAt)
            {
                Reconcile();
                scanAt = time + 2.5f;
                dirty = false;
            }
            // On a baseline frame every mechanism is re-read and parked in idle, and nothing is
            // polled. The next poll therefore compares against positions taken now, and motion
            // already in progress does not start a sound.
            if (baseline)
            {
                foreach (Mechanism mechanism in idle)
                    SetBaseline(mechanism, motionTime);
                foreach (Mechanism mechanism in moving)
                {
                    SetBaseline(mechanism, motionTime);
                    idle.Add(mechanism);
                }
                moving.Clear();
                baseline = false;
                return;
            }
            // Iterates backward because SwapRemove moves the last item into the freed slot, and
            // that item has already been visited.
            for (int index = moving.Count - 1; index >= 0; index--)
            {
                Mechanism mechanism = moving[index];
                Poll(mechanism, settings);
                if (!mechanism.Motion.IsMoving || mechanism.Suspended)
                {
                    SwapRemove(moving, index);
                    idle.Add(mechanism);
                }
            }
            if (time < idleAt) return;
            // Idle polling is throttled: with IdleHz 4, idle mechanisms are checked every .25 time
            // units.
            idleAt = time + 1 / settings.IdleHz;
            for (int index = idle.Count - 1; index >= 0; index--)
            {
                Mechanism mechanism = idle[index];
                Poll(mechanism, settings);
                if (mechanism.Motion.IsMoving && !mechanism.Suspended)
                {
                    SwapRemove(idle, index);
                    moving.Add(mechanism);
                }
            }
        }

        /// <summary>
        /// Removes in constant time by moving the last item into the slot; order in the list is not
        /// kept.
        /// </summary>
        private static void SwapRemove(List<Mechanism> items, int index)
        {
            items[index] = items[items.Count - 1];
            items.RemoveAt(items.Count - 1);
        }

        /// <summary>
        /// New parts on loaded vessels are discovered and baselined into idle. Cached parts not
        /// seen this pass are forgotten. Dying parts leave the dying set once they are null or no
        /// longer attached to a vessel.
        /// </summary>
        private void Reconcile()
        {
            present.Clear();
            var vessels = FlightGlobals.VesselsLoaded;
            if (vessels == null)
                return;
            foreach (Vessel vessel in vessels)
            {
                if (vessel == null || !vessel.loaded)
                    continue;
                foreach (Part part in vessel.parts)
                {
                    if (part == null || dying.Contains(part))
                        continue;
                    present.Add(part);
                    if (parts.ContainsKey(part))
                        continue;
                    List<Mechanism> discovered = Discovery.Find(part, catalog);
                    parts.Add(part, discovered);
                    foreach (Mechanism mechanism in discovered)
                    {
                        SetBaseline(mechanism, motionTime);
                        idle.Add(mechanism);
                    }
                }
            }
            removed.Clear();
            foreach (Part part in parts.Keys) if (!present.Contains(part)) removed.Add(part);
            foreach (Part part in removed) Forget(part);
            dying.RemoveWhere(IsDestroyed);
        }

        private static bool IsDestroyed(Part part)
        {
            return part == null || part.vessel == null;
        }

        /// <summary>
        /// A packed vessel is on rails, so its parts are not polled.
        /// </summary>
        private static bool Accessible(Mechanism mechanism)
        {
            Part part = mechanism.Part;
            return part != null && mechanism.Module != null && part.vessel != null && part.vessel.loaded && !part.vessel.packed;
        }

        /// <summary>
        /// An inaccessible mechanism stays suspended without a reset; the tracker is only reset
        /// from a live sample.
        /// </summary>
        private static void SetBaseline(Mechanism mechanism, double time)
        {
            mechanism.Suspended = !Accessible(mechanism);
            if (!mechanism.Suspended)
                mechanism.Motion.Reset(mechanism.Sample(), time);
            mechanism.SilentRun = false;
        }

        private void Poll(Mechanism mechanism, Settings settings)
        {
            Part part = mechanism.Part;
            // When Nearby is off, only the active vessel is heard. A mechanism ends its sound once
            // on becoming inaccessible, then stays suspended.
            if (!Accessible(mechanism) || (!settings.Nearby && part.vessel != FlightGlobals.ActiveVessel))
            {
                if (!mechanism.Suspended)
                    audio.End(mechanism, false, "vessel suspended", settings);
                mechanism.Suspended = true;
                return;
            }
            // On return from suspension the tracker is reset to the current sample and no event is
            // produced, so motion that happened meanwhile stays silent.
            if (mechanism.Suspended)
            {
                SetBaseline(mechanism, motionTime);
                return;
            }
            MechanismState previous = mechanism.Motion.State;
            MotionSample sample = mechanism.Sample();
            MotionEvent motion = mechanism.Motion.Observe(sample, motionTime);
            bool audible = settings.Enabled && !settings.Muted && part.vessel != null && settings.For(mechanism.Category.Id).Enabled;
            // SilentRun marks a run seen while sound was off, so its reversal and completion stay
            // silent even if sound comes back mid-run.
            if (!audible && mechanism.Motion.IsMoving)
                mechanism.SilentRun = true;
            if (Log.DebugEnabled && previous != mechanism.Motion.State)
                Log.Trace(part.name + " " + mechanism.Module.moduleName + " " + mechanism.Category.Id + "/" + mechanism.Name + " " + previous + " -> " + mechanism.Motion.State + " motion=" + motion);
            switch (motion)
            {
                case MotionEvent.Start:
                    mechanism.SilentRun = !audible;
                    if (audible)
                        audio.Begin(mechanism, mechanism.Motion.State == MechanismState.Opening, settings);
                    break;
                case MotionEvent.Reverse:
                    audio.End(mechanism, false, "movement reversed", settings);
                    // A reversal always ends the current sound and restarts it in the new
                    // direction, unless the run is silent.
                    if (audible && !mechanism.SilentRun)
                        audio.Begin(mechanism, mechanism.Motion.State == MechanismState.Opening, settings);
                    break;
                case MotionEvent.Complete:
                    // The second End argument is true only for an audible, non-silent run that
                    // reached an endpoint; interruptions and breaks always pass false.
                    audio.End(mechanism, audible && !mechanism.SilentRun, "endpoint reached", settings);
                    mechanism.SilentRun = false;
                    break;
                case MotionEvent.Interrupt:
                case MotionEvent.Break:
                    audio.End(mechanism, false, motion == MotionEvent.Break ? "mechanism broken" : "movement stopped", settings);
                    mechanism.SilentRun = false;
                    break;
            }
        }

        /// <summary>
        /// Clearing the collections drops every reference to parts and mechanisms after the
        /// handlers are removed.
        /// </summary>
        public void Dispose()
        {
            GameEvents.onVesselChange.Remove(OnVesselChange);
            GameEvents.onVesselWasModified.Remove(MarkDirty);
            GameEvents.onVesselLoaded.Remove(MarkDirty);
            GameEvents.onVesselUnloaded.Remove(MarkDirty);
            GameEvents.onVesselDestroy.Remove(MarkDirty);
            GameEvents.onVesselGoOnRails.Remove(OnRails);
            GameEvents.onVesselGoOffRails.Remove(OnRails);
            GameEvents.onPartDie.Remove(OnPartDie);
            GameEvents.onVariantApplied.Remove(OnVariant);
            GameEvents.onPartRepaired.Remove(Rebind);
            GameEvents.onGamePause.Remove(Pause);
            GameEvents.onGameUnpause.Remove(Unpause);
            GameEvents.onGameStateLoad.Remove(OnGameLoad);
            parts.Clear();
            moving.Clear();
            idle.Clear();
            dying.Clear();
            present.Clear();
            removed.Clear();
        }
    }
}
