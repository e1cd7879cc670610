/*
 * Extension predicates let callers test a SnuffState by name instead of comparing enum values
 * inline.
 */
namespace Lightless.Stalker.Mind
{
    internal static class SnuffStates
    {
        public static bool IsOut(this SnuffState state)
        {
            return state == SnuffState.Out;
        }

        public static bool IsWarning(this SnuffState state)
        {
            return state == SnuffState.Warning;
        }

        /// <summary>
        /// Compares against the enum's default (zero) value, not a named member, so every nonzero
        /// state counts as running.
        /// </summary>
        public static bool IsRunning(this SnuffState state)
        {
            return state != default(SnuffState);
        }
    }
}
