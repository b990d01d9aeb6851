/*
 * Declares the states a mechanism can report and the kinds of motion event; the defaults are
 * Closed and None.
 */
namespace DeploymentSounds
{
    internal enum MechanismState
    {
        Closed,
        Opening,
        Opened,
        Closing,
        Interrupted,
        Broken
    }

    internal enum MotionEvent
    {
        None,
        Start,
        Reverse,
        Complete,
        Interrupt,
        Break
    }
}
