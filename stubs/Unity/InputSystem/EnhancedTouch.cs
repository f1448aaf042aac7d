// Stand-in for Unity's Input System (UnityEngine.InputSystem.EnhancedTouch): the switch for the
// touch API; it only records that it is on.
namespace UnityEngine.InputSystem.EnhancedTouch
{
    public static partial class EnhancedTouchSupport
    {
        public static bool enabled { get; private set; }
        public static void Enable() => enabled = true;
        public static void Disable() => enabled = false;
    }
}
