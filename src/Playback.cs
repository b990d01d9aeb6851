/*
 * Owns a growable pool of voices under one root transform, a shared clip cache and a scene-local
 * clock. Begin and Preview rent voices, End releases a mechanism's voices, and Forget drops the
 * voices of a removed part. Update, called each frame, advances the clock, trims voices that are
 * disabled or over the count, computes a shared limiter from total requested gain, and then drives
 * every live voice's Frame. Now stops advancing while paused, so voice schedules freeze with the
 * audio.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DeploymentSounds
{
    // The bounded scene-local voice pool and final mixer.
    internal sealed class Playback
    {
        private readonly Catalog catalog;
        private readonly Transform root;
        private readonly List<Voice> pool = new List<Voice>();
        private readonly ClipCache cache = new ClipCache();
        private float limiter = 1f;
        private bool paused;

        public double Now { get; private set; }

        public Playback(Transform root, Catalog catalog)
        {
            this.root = root;
            this.catalog = catalog;
        }

        public void Begin(Mechanism mechanism, bool opening, Settings settings)
        {
            // Nothing starts when the add-on is disabled or muted, master is zero, the category is
            // off, or playback is paused.
            if (!settings.Enabled || settings.Muted || settings.Master <= 0f
                || !settings.For(mechanism.Category.Id).Enabled || paused) return;
            // A repeat start is ignored while the mechanism still has a running voice; a voice
            // that is only fading out does not block it.
            foreach (Voice live in pool)
                if (live.Mechanism == mechanism && live.Running)
                    return;
            Camera camera = HighLogic.LoadedSceneIsFlight
                ? CameraManager.GetCurrentCamera()
                : Camera.main;
            // Without a camera, the ear falls back to FlightGlobals' camera position.
            Vector3 ear = camera == null ? (Vector3)FlightGlobals.camera_position
                : camera.transform.position;
            // Mechanisms at or beyond Distance never get a voice; comparing squares means 100 m is
            // tested as 10000.
            if ((mechanism.Part.transform.position - ear).sqrMagnitude
                >= settings.Distance * settings.Distance)
                return;
            // A mechanism's own override profile wins over the category selection.
            Profile profile = mechanism.Override ?? settings.Select(mechanism.Category, catalog);
            Voice voice = Rent(settings.Voices, false);
            if (voice == null)
            {
                Trace(mechanism, profile, "silent", "voice limit");
                return;
            }
            voice.Begin(mechanism, mechanism.Category, profile, opening, settings, cache, Now);
            Trace(mechanism, profile, "start", opening ? "opening" : "closing");
        }

        public void End(Mechanism mechanism, bool complete, string reason, Settings settings)
        {
            foreach (Voice voice in pool)
                if (voice.Mechanism == mechanism && (voice.Running || !complete))
                {
                    voice.Release(complete, cache, settings.Fade, Now);
                    Trace(mechanism, voice.Profile, complete ? "end" : "fade", reason);
                }
        }

        public void Forget(Part part)
        {
            foreach (Voice voice in pool)
                if (voice.Mechanism != null && voice.Mechanism.Part == part)
                {
                    Trace(voice.Mechanism, voice.Profile, "stopped", "part removed");
                    voice.Reset();
                }
        }

        public void Preview(Category category, bool opening, Settings settings)
        {
            // Only one preview plays at a time.
            StopPreview();
            if (!settings.Enabled || settings.Muted || paused
                || !settings.For(category.Id).Enabled) return;
            Voice voice = Rent(settings.Voices, true);
            voice?.Begin(null, category, settings.Select(category, catalog), opening,
                settings, cache, Now);
        }

        public void StopPreview()
        {
            foreach (Voice voice in pool)
                if (voice.Preview) voice.Reset();
        }

        /// <summary>
        /// Returns the first free voice, or a new one, while fewer than limit are live. At the
        /// limit it evicts the lowest-Weight voice that is already ending, or any live voice for a
        /// preview. Otherwise it returns null: with 10 running voices and limit 10, an ordinary
        /// start stays silent.
        /// </summary>
        private Voice Rent(int limit, bool preview)
        {
            Voice free = null;
            Voice eviction = null;
            int live = 0;
            foreach (Voice voice in pool)
            {
                if (!voice.Live) { if (free == null) free = voice; continue; }
                live++;
                if (!voice.Running || preview)
                    if (eviction == null || voice.Weight < eviction.Weight) eviction = voice;
            }
            if (live >= limit) { eviction?.Reset(); return eviction; }
            if (free != null) return free;
            Voice created = new Voice(root);
            pool.Add(created);
            return created;
        }

        public void Pause(bool value)
        {
            if (paused == value) return;
            paused = value;
            foreach (Voice voice in pool) if (voice.Live) voice.Pause(value);
        }

        public void StopAll(bool includePreview = true)
        {
            foreach (Voice voice in pool)
                if (includePreview || !voice.Preview) voice.Reset();
        }

        public void Update(Settings settings, float dt, bool iva, Vessel active)
        {
            // Disabling or muting stops every voice at once, previews included.
            if (!settings.Enabled || settings.Muted) { StopAll(true); return; }
            if (paused) return;
            Now += dt;

            int count = 0;
            float requested = 0f;
            foreach (Voice voice in pool)
            {
                if (!voice.Live) continue;
                // Voices past the count are reset in pool order, which trims the pool after Voices
                // is lowered.
                if (!settings.For(voice.Category.Id).Enabled || count >= settings.Voices)
                {
                    voice.Reset();
                    continue;
                }
                count++;
                // Each voice's request is weighted by the cabin or outside level it will actually
                // get.
                float locality = voice.Preview ? 1f
                    : iva && voice.Mechanism.Part != null
                        && voice.Mechanism.Part.vessel == active
                    ? settings.Interior : settings.Exterior;
                requested += voice.Gain(settings) * locality;
            }
            if (count == 0) return;

            Camera camera = HighLogic.LoadedSceneIsFlight
                ? CameraManager.GetCurrentCamera()
                : Camera.main;
            Vector3 ear = camera == null ? (Vector3)FlightGlobals.camera_position
                : camera.transform.position;

            // Square-root scaling protects the ordinary case of a small active
            // event while the hard cap prevents large simultaneous events from
            // acquiring many times the configured volume.
            float target = Mathf.Min(1f / Mathf.Sqrt(count), 5f / Mathf.Max(1f, requested));
            // Four voices requesting 3 give min(0.5, 1.67) = 0.5; ten requesting 10 give
            // min(0.316, 0.5). The limiter drops at 16 per second and recovers at 2 per second, so
            // 1 to 0.5 takes about 0.03 s down and 0.25 s back.
            limiter = Mathf.MoveTowards(limiter, target,
                dt * (target < limiter ? 16f : 2f));

            foreach (Voice voice in pool)
                if (voice.Live) voice.Frame(settings, cache, Now, dt, limiter, ear, iva, active);
        }

        public void Dispose()
        {
            StopAll(true);
            // Stopping first means no voice is left playing when the objects are destroyed.
            foreach (Voice voice in pool) voice.Destroy();
            pool.Clear();
        }

        private static void Trace(Mechanism mechanism, Profile profile, string phase, string reason)
        {
            // Every caller passes a mechanism, so previews are never traced.
            if (Log.DebugEnabled) Log.Trace(mechanism.Part.name + " " + mechanism.Module.moduleName
                + " " + mechanism.Category.Id + "/" + mechanism.Name
                + " profile=" + profile.Id + " audio=" + phase
                + " reason=" + reason);
        }
    }
}
