// Stand-in for Unity's Input System (UnityEngine.InputSystem.LowLevel): device states a game or a
// run queues with InputSystem.QueueStateEvent (a keyboard's keys down, a touch).
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem.LowLevel
{
    public partial struct TouchState
    {
        public int touchId;
        public UnityEngine.Vector2 position, delta;
        public UnityEngine.InputSystem.TouchPhase phase;
    }

    /// <summary>The keys held down; every other key is up.</summary>
    public partial struct KeyboardState
    {
        HashSet<UnityEngine.InputSystem.Key> down;

        public KeyboardState(params UnityEngine.InputSystem.Key[] k) { down = new HashSet<UnityEngine.InputSystem.Key>(k ?? Array.Empty<UnityEngine.InputSystem.Key>()); }
        public void Press(UnityEngine.InputSystem.Key k) => (down ??= new HashSet<UnityEngine.InputSystem.Key>()).Add(k);
        public void Release(UnityEngine.InputSystem.Key k) => down?.Remove(k);
        internal bool IsDown(UnityEngine.InputSystem.Key k) => down != null && down.Contains(k);
    }

    public partial class InputEventPtrStub
    {
    }
}
