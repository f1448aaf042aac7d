using System.Collections.Generic;
using UnityEngine;

namespace Cyviro
{
    /// <summary>
    /// Something coming into being in a flash of glow: its renderers are handed an appear level
    /// rising from 0 to 1 and a glow that flares and dies away, through their property blocks. A
    /// thing without a body of its own (a pickup's symbol) also pops up from nothing to its own size,
    /// overshooting a little; a car keeps its size, so its colliders do not move.
    /// </summary>
    public sealed class GlowAppear : MonoBehaviour
    {
        static readonly int AppearId = Shader.PropertyToID("_Appear");
        static readonly int GlowId = Shader.PropertyToID("_AppearGlow");

        /// <summary>The pop's pull back: it overshoots its size by about a tenth.</summary>
        const float Back = 1.62f;

        readonly List<Renderer> renderers = new List<Renderer>();
        MaterialPropertyBlock block;
        Vector3 size;
        bool pops;
        float started, seconds;

        /// <summary>Starts the appearance on the target, over so many seconds; asked again while
        /// one runs, it starts over from nothing.</summary>
        public static void Play(Component target, float seconds)
        {
            if (target == null) return;
            if (!target.TryGetComponent(out GlowAppear appear))
            {
                appear = target.gameObject.AddComponent<GlowAppear>();
                appear.size = target.transform.localScale;
                appear.pops = target.GetComponentInParent<Rigidbody>() == null;
            }
            appear.block ??= new MaterialPropertyBlock();
            appear.renderers.Clear();
            target.GetComponentsInChildren(true, appear.renderers);
            appear.started = Time.time;
            appear.seconds = Mathf.Max(0.05f, seconds);
            appear.Step(0f);
        }

        void Update()
        {
            float t = (Time.time - started) / seconds;
            if (t < 1f) { Step(t); return; }
            Finish();
        }

        /// <summary>The look at a share of the way through.</summary>
        void Step(float t)
        {
            // Eased out: quick at first, settling at the end.
            float appear = 1f - (1f - t) * (1f - t);
            // The glow flares at the start and is gone by the end.
            float glow = (1f - t) * (1f - t) * 3f;
            foreach (var renderer in renderers)
            {
                if (renderer == null) continue;
                renderer.GetPropertyBlock(block);
                block.SetFloat(AppearId, appear);
                block.SetFloat(GlowId, glow);
                renderer.SetPropertyBlock(block);
            }
            if (!pops) return;
            // A back-eased pop: past its size at about two thirds of the way, then back to it.
            float back = 1f + (1f + Back) * Mathf.Pow(t - 1f, 3f) + Back * Mathf.Pow(t - 1f, 2f);
            transform.localScale = size * back;
        }

        /// <summary>Fully there: the properties are taken off, the size given back, and this goes.</summary>
        void Finish()
        {
            foreach (var renderer in renderers)
            {
                if (renderer == null) continue;
                renderer.GetPropertyBlock(block);
                block.SetFloat(AppearId, 1f);
                block.SetFloat(GlowId, 0f);
                renderer.SetPropertyBlock(block);
            }
            if (pops) transform.localScale = size;
            Destroy(this);
        }
    }
}
