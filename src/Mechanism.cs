/*
 * Mechanism ties one animated module to its part, display name, category, the optional profile
 * from its rule, and volume and pitch multipliers. It also holds a motion state and a
 * caller-supplied sampling delegate.
 */
using System;

namespace DeploymentSounds
{
    internal sealed class Mechanism
    {
        public readonly Part Part;
        public readonly PartModule Module;
        public readonly string Name;
        public readonly Category Category;
        public readonly Profile Override;
        public readonly float Volume, Pitch;
        public readonly MotionState Motion = new MotionState();
        public bool Suspended, SilentRun;
        private readonly Func<MotionSample> read;
        public Mechanism(PartModule module, string name, Category category, Rule rule, Func<MotionSample> read)
        {
            Module = module; Part = module.part; Name = name; Category = category; Override = rule?.Profile;
            // With no rule, Override is null and both multipliers are 1.
            Volume = rule?.Volume ?? 1f; Pitch = rule?.Pitch ?? 1f; this.read = read;
        }
        public MotionSample Sample() { return read(); }
    }
}
