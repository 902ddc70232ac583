/*
 * Declares a three-state tone with the values Normal, Ok and Error.
 */
namespace L2Launcher
{
    /// <summary>
    /// Normal is first (value 0), so an unassigned Tone is Normal.
    /// </summary>
    enum Tone { Normal, Ok, Error }
}
