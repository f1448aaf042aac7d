// Stand-in for Unity's Input System (UnityEngine.InputSystem.EnhancedTouch): the switch for the
// touch API; it records that it is on.
namespace UnityEngine.InputSystem.EnhancedTouch
{
    public static partial class EnhancedTouchSupport
    {
        internal static bool enabled;
        public static void Enable() => enabled = true;
    }
}
