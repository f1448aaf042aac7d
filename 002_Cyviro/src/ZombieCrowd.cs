using System;
using UnityEngine;

namespace Cyviro
{
    // The zombie characters and their animation clips, asset-driven: each character's near and far meshes,
    // its texture map and its skeleton baked into a texture, and the clips as runs of frames at Fps.
    [CreateAssetMenu(menuName = "Cyviro/Zombie Crowd")]
    public sealed class ZombieCrowd : ScriptableObject
    {
        /// <summary>
        /// Every clip's Start and Frames count at this rate: 40 frames last 2 seconds.
        /// </summary>
        public const float Fps = 20;

        [Serializable]
        public sealed class Character
        {
            public string Name;
            public Mesh Near, Far;
            public Texture2D Map;
            public Texture2D Bones;
            public int BoneCount;
            [Tooltip("Height standing (m), from the pack's T-pose.")]
            public float Height;
            [Tooltip("Its body knocked flying: the pack's near mesh on physics bones, posed from Bones as " +
                     "it is hit.")]
            public ZombieRagdoll Ragdoll;
            [Tooltip("Where the tank it wears is (SZ_03's), and the top of it, in its own space on average " +
                     "(m, unscaled); zero without.")]
            public Vector3 Tank, Valve;
        }

        [Serializable]
        public sealed class Clip
        {
            public string Name;
            /// <summary>
            /// Start and Frames index into the baked Bones texture's frames.
            /// </summary>
            public int Start, Frames;       // in frames
            public bool Loop;
            [Tooltip("Metres a second the clip's root moves (0 for one standing): the horde matches its " +
                     "steps to it.")]
            public float Speed;
            [Tooltip("Where its hands are on average, above and in front of its feet (m, unscaled): a " +
                     "hanging clip holds on there.")]
            public float Reach, Lean;
            public float Seconds => Frames / Fps;
        }

        // a clip by its name; -1 if there is none
        public int ClipIndex(string name)
        {
            // First match by exact, case-sensitive name.
            return Array.FindIndex(Clips, clip => clip.Name == name);
        }

        public static ZombieCrowd Load()
        {
            // Loads Resources/Zombies/Crowd; null when no such asset is there.
            return Resources.Load<ZombieCrowd>("Zombies/Crowd");
        }

        public Character[] Characters;
        public Clip[] Clips;
    }
}
