using UnityEngine;

namespace Cyviro
{
    // A wrecked car's explosion: a flash and sparks, a scorch mark on the ground, a blast from one of a few
    // voices, and a shake of the camera when it is near. Built once per arena, on the arena's own GameObject.
    public sealed class WreckEffects : MonoBehaviour
    {
        /// <summary>
        /// Two voices share all explosions in turn; a third explosion within one sound's length
        /// starts on a voice already playing.
        /// </summary>
        const int Voices = 2;
        const float ShakeRange = 45;       // metres at which an explosion still shakes the camera

        PrototypeArena arena;
        int nextVoice;

        const float WreckScorch = 3.4f;    // size of the scorch a wreck leaves, in metres

        /// <summary>
        /// One WreckEffects per arena: a second call returns the component built the first time
        /// rather than adding another.
        /// </summary>
        public static WreckEffects For(PrototypeArena arena)
        {
            var existing = arena.GetComponent<WreckEffects>();
            if (existing != null) return existing;
            // arena must be set before Build, and For is the only place that sets it; a component
            // added any other way has a null arena.
            var made = arena.gameObject.AddComponent<WreckEffects>();
            made.arena = arena;
            made.Build();
            return made;
        }

        void Build()
        {
            for (var i = 0; i < voices.Length; i++)
            {
                var voice = new GameObject("Explosion voice").AddComponent<AudioSource>();
                voice.transform.SetParent(transform, false);
                voice.playOnAwake = false;
                // Mostly 3D with a little 2D, so a blast far off still reaches the player faintly
                // until maxDistance.
                voice.spatialBlend = 0.8f;
                voice.minDistance = 8;
                voice.maxDistance = 160;
                voice.rolloffMode = AudioRolloffMode.Linear;
                voices[i] = voice;
            }
        }

        // near: metres from the listener, so only close ones shake the camera.
        public void Explode(Vector3 at, float near)
        {
            var fx = arena != null ? arena.GetComponent<MatchFeedback>() : null;
            if (fx != null) fx.Fx?.Play(MatchFx.Kind.Wreck, at + Vector3.up * 0.5f);
            if (arena != null)
                ScorchMarks.For(arena).Leave(at, WreckScorch, new Color(1f, 0.38f, 0.08f));
            var feedback = arena.GetComponent<MatchFeedback>();
            // Round-robin over the voices; nextVoice only grows, and the modulo keeps the index in
            // range.
            var voice = voices[nextVoice++ % voices.Length];
            voice.transform.position = at;
            voice.PlayOneShot(ProceduralSounds.Explosion);
            if (feedback != null)
            {
                feedback.BurstAt(at, 14, new Color(1f, 0.45f, 0.1f));
                feedback.Sparks(at + Vector3.up, 1.6f, default, 2);
                // Only blasts within 12 m freeze the action briefly; the shake reaches out to
                // ShakeRange.
                if (near < 12) feedback.HitStop(0.05f);
            }
            // Shake falls from 0.65 at the blast to 0.1 at 45 m: at 22.5 m it is 0.375.
            if (arena.ChaseCamera != null && near < ShakeRange)
                arena.ChaseCamera.Shake(Mathf.Lerp(0.65f, 0.1f, near / ShakeRange));
        }

        readonly AudioSource[] voices = new AudioSource[Voices];
    }
}
