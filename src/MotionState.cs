/*
 * Turns a stream of motion samples into a mechanism state plus at most one event per observation:
 * start, reverse, complete, interrupt or break. Reset seeds the stored position and resting state,
 * and Observe is then called for each sample with the current time. Observe compares the sample's
 * position with the last recorded one and records when travel last happened. Until a sample shows
 * the part resting at an end or unable to move, samples only update this bookkeeping and never
 * raise an event.
 */
using System;

namespace DeploymentSounds
{
    // Converts world-space part motion into stable mechanism ownership. Ambient
    // travel is only armed after a calm frame so existing motion cannot turn
    // into a false cue.
    internal sealed class MotionState
    {
        /// <summary>
        /// Smaller changes count as no travel and leave the stored position alone, so slow creep
        /// adds up across samples until it crosses this threshold.
        /// </summary>
        private const float MinimumTravel = 0.00005f;
        /// <summary>
        /// While opening or closing, this long without travel reports Interrupt: last travel at
        /// 2.00 s and a still sample at 2.18 s ends the cue.
        /// </summary>
        private const double StallSeconds = 0.18;

        private float position;
        private double lastTravel;
        private bool armed;

        public MechanismState State { get; private set; }
        public bool IsMoving => State == MechanismState.Opening || State == MechanismState.Closing;

        public void Reset(MotionSample sample, double now)
        {
            position = sample.Position;
            lastTravel = now;
            // The state is armed at once only when the part rests at an end or cannot move.
            armed = !sample.CanMove || sample.AtClosed || sample.AtOpened;
            State = RestingState(sample);
        }

        public MotionEvent Observe(MotionSample sample, double now)
        {
            if (sample.Broken)
            {
                // A break is reported once; further broken samples return None.
                bool known = State == MechanismState.Broken;
                Reset(sample, now);
                return known ? MotionEvent.None : MotionEvent.Break;
            }

            // The first intact sample after a break only reseeds the state.
            if (State == MechanismState.Broken)
            {
                Reset(sample, now);
                return MotionEvent.None;
            }

            if (!armed)
            {
                if (Math.Abs(sample.Position - position) >= MinimumTravel)
                    lastTravel = now;
                position = sample.Position;
                armed = !sample.CanMove || sample.AtClosed || sample.AtOpened;
                State = RestingState(sample);
                return MotionEvent.None;
            }

            float delta = sample.Position - position;
            bool traversed = Math.Abs(delta) >= MinimumTravel;
            if (traversed)
            {
                position = sample.Position;
                lastTravel = now;
            }

            if (IsMoving)
            {
                bool opening = State == MechanismState.Opening;
                bool reached = opening ? sample.AtOpened : sample.AtClosed;
                // Completion needs either no travel this sample or travel in the current
                // direction; reaching the end while moving the wrong way falls through to the
                // reversal check.
                if (reached && (!traversed || delta > 0f == opening))
                {
                    State = RestingState(sample);
                    return MotionEvent.Complete;
                }

                if (!sample.CanMove || now - lastTravel >= StallSeconds)
                {
                    State = RestingState(sample);
                    return MotionEvent.Interrupt;
                }

                if (traversed && delta > 0f != opening)
                {
                    State = delta > 0f ? MechanismState.Opening : MechanismState.Closing;
                    return MotionEvent.Reverse;
                }
                return MotionEvent.None;
            }

            // Start needs travel at a point strictly between both ends; a positive delta means
            // opening.
            bool intermediate = sample.CanMove && !sample.AtClosed && !sample.AtOpened;
            if (intermediate && traversed)
            {
                State = delta > 0f ? MechanismState.Opening : MechanismState.Closing;
                return MotionEvent.Start;
            }

            State = RestingState(sample);
            return MotionEvent.None;
        }

        /// <summary>
        /// Any position between the ends that is not moving maps to Interrupted.
        /// </summary>
        private static MechanismState RestingState(MotionSample sample)
        {
            if (sample.Broken) return MechanismState.Broken;
            if (sample.AtClosed) return MechanismState.Closed;
            if (sample.AtOpened) return MechanismState.Opened;
            return MechanismState.Interrupted;
        }
    }
}
