/*
 * Holds the parts of a zombie's physics body as serialised references and parallel arrays, with no
 * behaviour of its own. Bones and Unbind share one index, the baked texture's bone order, and
 * Order lists indices into them, so the three must stay lined up.
 */
using UnityEngine;

namespace Cyviro
{
    // A zombie's body knocked flying: its bones, their physics bodies and joints, and the renderers drawn
    // while it flies.
    public sealed class ZombieRagdoll : MonoBehaviour
    {
        public const int Layer = 14;

        [Tooltip("The character's bones in its baked texture's order (ZombieCrowd.Character.Bones).")]
        public Transform[] Bones;
        [Tooltip("Each bone's inverse bind pose: from its skin matrix back to where it is in the " +
                 "character's own space.")]
        public Matrix4x4[] Unbind;
        [Tooltip("The bones' indices, parents before children, to be posed in turn.")]
        public int[] Order;
        public Rigidbody[] Bodies;
        [Tooltip("Its joints: the ragdoll builder's limits, driven by a muscle that holds the pose it was " +
                 "hit in and fades.")]
        public ConfigurableJoint[] Joints;
        public Renderer[] Renderers;
        [Tooltip("Its hips: its middle, and the bone it is thrown by.")]
        public Rigidbody Middle;
    }
}
