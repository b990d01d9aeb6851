/*
 * Plays one mechanism's sound through a voice with two layers: a one-shot transient layer for
 * start and end clips and a looping motor layer. ClipCache loads each clip URL once, failed loads
 * included. Begin plays the start clip and schedules the loop to overlap its tail. Release fades
 * both layers and queues the end clip after a short gap. Frame runs once per update: it advances
 * those schedules, works out pressure, cabin and distance attenuation, and renders each layer,
 * which drives an air source and a low-passed hull source in lockstep.
 */
using System;
using UnityEngine;

namespace DeploymentSounds
{
    // AudioClip cache.
    internal sealed class ClipCache
    {
        private readonly System.Collections.Generic.Dictionary<string, AudioClip> clips =
            new System.Collections.Generic.Dictionary<string, AudioClip>(StringComparer.Ordinal);

        public AudioClip Get(string url)
        {
            // A null or empty URL returns null and is not cached.
            if (string.IsNullOrEmpty(url)) return null;
            if (clips.TryGetValue(url, out AudioClip result)) return result;

            result = GameDatabase.Instance.GetAudioClip(url);
            // Failed loads are cached as null as well, so a missing clip is looked up and warned
            // about only once.
            clips.Add(url, result);
            if (result == null) Log.WarnOnce("clip:" + url,
                "Audio clip could not be loaded: " + url);
            return result;
        }
    }

    // Two sources per layer: air at the mechanism and a low-passed hull copy
    // carrying mechanical vibration.
    internal sealed class AudioLayer
    {
        private readonly AudioSource air;
        private readonly AudioSource hull;
        private float gain;
        private float target;
        private double finish;
        private bool held;

        public AudioLayer(GameObject host, GameObject structure)
        {
            air = AddSource(host);
            hull = AddSource(structure);
            // The filter is added only to the structure object, so only the hull copy is
            // low-passed.
            AudioLowPassFilter low = structure.AddComponent<AudioLowPassFilter>();
            low.cutoffFrequency = 570f;
            low.lowpassResonanceQ = 1.05f;
        }

        /// <summary>
        /// A layer counts as active exactly while a clip is assigned; Reset clears it.
        /// </summary>
        public bool Active => air.clip != null;

        private static AudioSource AddSource(GameObject owner)
        {
            AudioSource source = owner.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.dopplerLevel = 0f;
            // Listener volume and pause are ignored, so loudness and pausing come only from Render
            // and Pause here.
            source.ignoreListenerVolume = true;
            source.ignoreListenerPause = true;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 1f;
            source.volume = 0f;
            return source;
        }

        public void Play(AudioClip clip, bool loop, float pitch, double now)
        {
            Reset();
            if (clip == null) return;
            air.clip = hull.clip = clip;
            air.loop = hull.loop = loop;
            air.pitch = hull.pitch = pitch;
            // End time is in playback time: a 2 s clip at pitch 0.8 finishes 2.5 s after now.
            // Loops never finish on their own.
            finish = loop ? double.PositiveInfinity : now + clip.length / pitch;
            target = 1f;
            // Both sources are scheduled for the same DSP time slightly ahead, so they start
            // together.
            const double lead = 0.015;
            double when = AudioSettings.dspTime + lead;
            air.PlayScheduled(when);
            hull.PlayScheduled(when);
        }

        public void Fade()
        {
            target = 0f;
        }

        public void Pause(bool pause)
        {
            // Pausing does nothing on an idle layer or when it is already in the requested state.
            if (!Active || held == pause) return;
            held = pause;
            if (pause)
            {
                air.Pause();
                hull.Pause();
            }
            else
            {
                air.UnPause();
                hull.UnPause();
            }
        }

        public float Render(double now, float dt, float fade,
            float airGain, float hullGain, float spatial, float distance)
        {
            if (!Active) return 0f;
            // This caps gain near the clip's end. With fade 0.12 the window is max(0.018, 0.06) =
            // 0.06 s, so 0.03 s before the end gain is held to at most 0.5.
            float remaining = (float)Math.Min(1d, Math.Max(0d, (finish - now) / Math.Max(0.018, fade * 0.5)));
            // Gain moves at 1/fade per second: with fade 0.12 and dt 0.02 the step is about 0.167,
            // so a full rise takes 0.12 s.
            float step = dt / Mathf.Max(0.02f, fade);
            gain = Mathf.MoveTowards(gain, Mathf.Min(target, remaining), step);
            // The layer frees itself once its clip time is over or a fade-out has reached silence.
            if (now >= finish || (target == 0f && gain <= 0.0001f))
            {
                Reset();
                return 0f;
            }

            air.spatialBlend = spatial;
            air.maxDistance = distance;
            // The hull copy gets only 28% of the spatial blend, so it stays mostly non-positional.
            hull.spatialBlend = spatial * 0.28f;
            hull.maxDistance = distance;
            air.volume = Mathf.Clamp01(airGain * gain);
            hull.volume = Mathf.Clamp01(hullGain * gain);
            // The sum of gain times both source gains becomes the voice Weight used to choose
            // evictions.
            return gain * (airGain + hullGain);
        }

        public void Reset()
        {
            if (Active)
            {
                air.Stop();
                hull.Stop();
                air.clip = null;
                hull.clip = null;
            }
            air.volume = hull.volume = 0f;
            held = false;
            gain = target = 0f;
        }
    }

    /// <summary>
    /// One pooled sound slot. It is Live while Category is set, a Preview when it has no Mechanism,
    /// and Running until Release starts its ending.
    /// </summary>
    internal sealed class Voice
    {
        private readonly GameObject root;
        private readonly AudioLayer transient;
        private readonly AudioLayer motor;
        private ClipSet clips;
        private AudioClip pendingEnd;
        private float pitch;
        private float variance;
        private double loopAt;
        private double previewEnd;
        private double releaseEndAt;
        /// <summary>
        /// winding stays true from Begin until the motor loop starts; ending stays true from
        /// Release until both layers fall silent.
        /// </summary>
        private bool winding;
        private bool ending;

        public Mechanism Mechanism { get; private set; }
        public Category Category { get; private set; }
        public Profile Profile { get; private set; }
        public bool Opening { get; private set; }
        public bool Live => Category != null;
        public bool Running => Live && !ending;
        public bool Preview => Live && Mechanism == null;
        public float Weight { get; private set; }

        public Voice(Transform parent)
        {
            root = new GameObject("DeploymentSounds voice");
            root.transform.SetParent(parent, false);
            transient = new AudioLayer(Child("Transient"), Child("Transient hull"));
            motor = new AudioLayer(Child("Motor"), Child("Motor hull"));
        }

        private GameObject Child(string name)
        {
            GameObject child = new GameObject(name);
            child.transform.SetParent(root.transform, false);
            return child;
        }

        public void Begin(Mechanism mechanism, Category category, Profile profile,
            bool opening, Settings settings, ClipCache cache, double now)
        {
            // Resetting first means a reused slot carries no schedule or fade from its previous
            // use.
            Reset();
            Mechanism = mechanism;
            Category = category;
            Profile = profile;
            Opening = opening;
            // With GainRandom 0.1 the factor falls between 0.9 and 1.1.
            variance = 1f + UnityEngine.Random.Range(-settings.GainRandom, settings.GainRandom);
            // Profile, mechanism and random pitch factors combine, then the result is clamped to
            // 0.25–3.
            pitch = Mathf.Clamp(
                profile.Pitch * (mechanism != null ? mechanism.Pitch : 1f)
                    * (1f + UnityEngine.Random.Range(-settings.PitchRandom, settings.PitchRandom)),
                0.25f, 3f);
            clips = opening ? profile.Opening : profile.Closing;
            if (mechanism != null) root.transform.position = mechanism.Part.transform.position;

            AudioClip start = cache.Get(clips.Start);
            transient.Play(start, false, pitch, now);
            // The loop starts before the start clip ends, by fade or 0.08 s, whichever is smaller.
            // A 1.2 s start at pitch 1 with fade 0.12 gives a loop at now + 1.12 s. With no start
            // clip the loop begins immediately.
            loopAt = start == null ? now : now + Math.Max(0f, start.length / pitch
                - Math.Min(0.08f, settings.Fade));
            winding = true;
            // Previews release themselves 1.45 s after Begin, in Frame.
            previewEnd = now + 1.45;
        }

        public void Release(bool completed, ClipCache cache, float fade, double now)
        {
            if (!Live) return;
            // A second release only matters when it is incomplete: it drops any queued end clip
            // and fades again.
            if (ending)
            {
                if (!completed)
                {
                    pendingEnd = null;
                    transient.Fade();
                    motor.Fade();
                }
                return;
            }
            ending = true;
            winding = false;
            motor.Fade();
            bool transientActive = transient.Active;
            transient.Fade();
            // Only completed motion gets an end clip; interrupted motion just fades out.
            pendingEnd = completed ? cache.Get(clips.End) : null;
            // The end clip waits min(fade, 0.04 s) for the transient to fade, or plays at once if
            // none was sounding.
            releaseEndAt = now + (transientActive ? Math.Min(fade, 0.04f) : 0f);
        }

        public void Pause(bool pause)
        {
            transient.Pause(pause);
            motor.Pause(pause);
        }

        public float Gain(Settings settings)
        {
            // This is a product of factors: master 1, category volume 1, open 1, profile 1 and
            // variance 1.05 give 1.05. Previews have no mechanism, which counts as 1.
            CategorySettings category = settings.For(Category.Id);
            return settings.Master * category.Volume
                * (Opening ? category.Open : category.Close)
                * Profile.Gain * (Mechanism?.Volume ?? 1f) * variance;
        }

        public void Frame(Settings settings, ClipCache cache, double now, float dt,
            float limiter, Vector3 ear, bool iva, Vessel active)
        {
            if (Preview && Running && now >= previewEnd)
                Release(true, cache, settings.Fade, now);

            if (winding && now >= loopAt)
            {
                winding = false;
                motor.Play(cache.Get(clips.Loop), true, pitch, now);
            }
            if (pendingEnd != null && now >= releaseEndAt)
            {
                AudioClip clip = pendingEnd;
                pendingEnd = null;
                transient.Play(clip, false, pitch, now);
            }

            float airLevel = 1f;
            float vibration = 0f;
            if (Mechanism != null)
            {
                Part part = Mechanism.Part;
                // A removed or detached part drops the voice immediately.
                if (part == null || part.vessel == null) { Reset(); return; }
                root.transform.position = part.transform.position;
                float distance = Mathf.Sqrt((root.transform.position - ear).sqrMagnitude);
                // Proximity is linear: 25 m with Distance 100 gives 0.75.
                float proximity = Mathf.Clamp01(1f - distance / settings.Distance);
                float pressure = Mathf.Clamp01((float)part.staticPressureAtm);
                bool localVessel = part.vessel == active;
                bool inside = iva && localVessel;
                float vacuumMin = settings.Vacuum ? 0.21f : 0f;
                // In vacuum mode the level never falls to zero. At 0.25 atm with Pressure 0.8:
                // Lerp(0.21, 1, 0.5) = 0.605, then Lerp(1, 0.605, 0.8) = 0.684. Without vacuum
                // mode, zero pressure is silent.
                float pressureVolume = settings.Vacuum
                    ? Mathf.Lerp(1f, Mathf.Lerp(vacuumMin, 1f, Mathf.Sqrt(pressure)), settings.Pressure)
                    : pressure <= 0.00001f ? 0f
                    : Mathf.Lerp(1f, Mathf.Sqrt(pressure), settings.Pressure);
                // Inside the active vessel's cabin the level is scaled by 0.43 and the Interior
                // setting; elsewhere by Exterior.
                airLevel = pressureVolume
                    * (inside ? 0.43f : 1f)
                    * (inside ? settings.Interior : settings.Exterior);
                // The exponent runs from 1.1 at Spatial 0 down to 0.35 at Spatial 1.
                airLevel *= Mathf.Pow(proximity, 1.1f - 0.75f * settings.Spatial);
                // Hull vibration plays only on the active vessel, and not at zero pressure unless
                // vacuum mode is on.
                vibration = localVessel && (settings.Vacuum || pressure > 0.00001f)
                    ? settings.Vibration * (inside ? 0.82f * settings.Interior : 0.4f * settings.Exterior)
                        * Mathf.Lerp(settings.Vacuum ? 1f : pressureVolume, 0.65f, pressure) * proximity
                    : 0f;
            }

            // All output is scaled by a fixed 0.16 and the pool-wide limiter.
            float output = 0.16f * Gain(settings) * limiter;
            // Previews are never positional.
            float spatial = Preview ? 0f : settings.Spatial;
            // The transient layer fades over at most 0.065 s; Weight sums both layers' rendered
            // levels.
            Weight = transient.Render(now, dt, Mathf.Min(settings.Fade, 0.065f), airLevel * output, vibration * output, spatial, settings.Distance)
                + motor.Render(now, dt, settings.Fade, airLevel * output, vibration * output, spatial, settings.Distance);
            // Once ending is done, with no queued end clip and both layers silent, the slot
            // returns to the pool.
            if (ending && pendingEnd == null && !transient.Active && !motor.Active) Reset();
        }

        public void Reset()
        {
            transient.Reset();
            motor.Reset();
            clips = null;
            pendingEnd = null;
            winding = ending = false;
            Mechanism = null;
            Profile = null;
            Category = null;
            Weight = 0f;
        }

        public void Destroy()
        {
            // Destroying the root also removes its child objects and their audio sources.
            UnityEngine.Object.Destroy(root);
        }
    }
}
