using UnityEngine;
using UnityEngine.UIElements;

namespace Cyviro
{
    /// <summary>
    /// Keeps the HUD panel settings' match in step with the shape of what the panel draws to:
    /// halfway between width and height up to 16:9, full height beyond it.
    /// </summary>
    public static class PanelFit
    {
        static PanelSettings panel;

        /// <summary>The match value a target's pixel shape earns: 0.5 up to 16:9, 1 (height) when wider.</summary>
        public static float MatchFor(int width, int height) => (long)width * 9 <= (long)height * 16 ? 0.5f : 1f;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void AtLaunch() => Apply();

        /// <summary>
        /// Sets the match from the panel's target texture, or the screen when it has none, and
        /// writes it only when it changes, so a per-frame call costs a read and a compare.
        /// </summary>
        public static void Apply()
        {
            // The settings are loaded once; if they are missing, each call tries again and does
            // nothing.
            if (panel == null)
            {
                panel = Resources.Load<PanelSettings>("UI/CyviroPanelSettings");
                if (panel == null) return;
            }
            var target = panel.targetTexture;
            float match = target != null ? MatchFor(target.width, target.height) : MatchFor(Screen.width, Screen.height);
            // Writing only on change keeps the panel from being marked dirty every frame.
            if (panel.match != match) panel.match = match;
        }
    }
}
