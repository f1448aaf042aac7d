/*
 * Puts a full-screen black overlay carrying a polygon logo on a persistent object, started
 * automatically after the first scene load when the launch conditions hold. Update derives the
 * logo's brightness and the overlay's opacity from real time since Awake. The logo fades in for
 * 0.8 s, holds 1 s and fades out for 0.8 s. The overlay then clears for 0.45 s, and the object
 * destroys itself at 3.05 s.
 */
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace Cyviro
{
    /// <summary>
    /// The publisher's own introduction, shown once per launch: the logo brightens,
    /// holds and fades out, then the black curtain lifts over the scene.
    /// </summary>
    public sealed class PublisherSplash : MonoBehaviour
    {
        public const float FadeIn = 0.8f;
        public const float Hold = 1f;
        public const float FadeOut = 0.8f;
        public const float Reveal = 0.45f;

        /// <summary>
        /// Set by Play; OnLaunch skips starting the splash once it is set.
        /// </summary>
        static bool shown;
        VisualElement black;
        ZenbevanLogo logo;
        float started;

        /// <summary>
        /// Unity calls this after the first scene loads; the splash is skipped when MenuShotsFolder
        /// is set or PlayerLaunch is false.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void OnLaunch()
        {
            if (!shown && PrototypeArena.PlayerLaunch && PrototypeHud.MenuShotsFolder == null)
            {
                Play();
            }
        }

        /// <summary>Start the splash on its own object, kept across scene loads.</summary>
        public static PublisherSplash Play()
        {
            shown = true;
            GameObject host = new GameObject("Publisher Splash");
            // Keeps the host alive through scene loads so the fade is not cut short; Update
            // destroys it when the reveal ends.
            DontDestroyOnLoad(host);
            return host.AddComponent<PublisherSplash>();
        }

        void Awake()
        {
            UIDocument doc = gameObject.AddComponent<UIDocument>();
            doc.panelSettings = Resources.Load<PanelSettings>("UI/CyviroPanelSettings");
            // The high sorting order puts this document in front of UI documents with a lower
            // order.
            doc.sortingOrder = 2000f;

            // Ignored picking lets clicks pass through the overlay and logo to the UI underneath.
            black = new VisualElement { pickingMode = PickingMode.Ignore };
            black.style.position = Position.Absolute;
            VisualElement fill = black;
            VisualElement fill2 = black;
            StyleLength length;
            // fill and fill2 are the same element as black, so these chained assignments set
            // right, bottom, top and left to zero, stretching the overlay over the whole panel.
            black.style.right = length = black.style.bottom = 0f;
            fill2.style.top = length = 0f;
            fill.style.left = length;
            black.style.backgroundColor = Color.black;
            black.style.alignItems = Align.Center;
            black.style.justifyContent = Justify.Center;

            logo = new ZenbevanLogo { pickingMode = PickingMode.Ignore };
            logo.style.width = 380f;
            logo.style.height = 320f;
            black.Add(logo);
            doc.rootVisualElement.Add(black);

            // Real time is used so the timing ignores Time.timeScale.
            started = Time.realtimeSinceStartup;
        }

        void Update()
        {
            float t = Time.realtimeSinceStartup - started;
            // SmoothStep clamps its argument, so the second factor stays 1 until t = 1.8 and
            // reaches 0 at t = 2.6; at t = 0.4 the brightness is 0.5.
            logo.Light = Mathf.SmoothStep(0f, 1f, t / FadeIn)
                * (1f - Mathf.SmoothStep(0f, 1f, (t - FadeIn - Hold) / FadeOut));
            // Negative until t = 2.6; after that the logo is hidden and the overlay's opacity
            // falls from 1 to 0 by t = 3.05.
            float reveal = t - FadeIn - Hold - FadeOut;
            logo.visible = reveal < 0f;
            black.style.opacity = 1f - Mathf.SmoothStep(0f, 1f, reveal / Reveal);
            if (reveal >= Reveal)
            {
                Destroy(gameObject);
            }
        }

        sealed class ZenbevanLogo : VisualElement
        {
            /// <summary>
            /// Bounds of every Pieces coordinate, used to fit the drawing into the element.
            /// </summary>
            const float Top = 359f;
            const float Bottom = 1878f;
            const float Left = 120f;
            const float Right = 1928f;

            /// <summary>
            /// Each inner array is one filled polygon, its vertices in drawing order, in the same
            /// coordinate space as the bounds.
            /// </summary>
            static readonly Vector2[][] Pieces =
            {
                new[]
                {
                    new Vector2(120f, 359f), new Vector2(1655f, 359f), new Vector2(1928f, 631f),
                    new Vector2(1928f, 768f), new Vector2(120f, 768f),
                },
                new[]
                {
                    new Vector2(461f, 740f), new Vector2(870f, 740f),
                    new Vector2(870f, 1878f), new Vector2(461f, 1878f),
                },
                new[]
                {
                    new Vector2(842f, 740f), new Vector2(999.7f, 740f),
                    new Vector2(870f, 871f), new Vector2(842f, 871f),
                },
                new[]
                {
                    new Vector2(1048f, 740f), new Vector2(1207f, 740f),
                    new Vector2(1207f, 871f), new Vector2(1179f, 871f),
                },
                new[]
                {
                    new Vector2(1179f, 740f), new Vector2(1586f, 740f),
                    new Vector2(1586f, 1876f), new Vector2(1179f, 1876f),
                },
            };

            float light;

            public ZenbevanLogo()
            {
                // Draw runs whenever UI Toolkit regenerates this element's content, which
                // MarkDirtyRepaint requests.
                generateVisualContent += Draw;
            }

            public float Light
            {
                set
                {
                    // Skipping near-equal values avoids a repaint every frame while brightness is
                    // steady, as during the hold.
                    if (Mathf.Approximately(value, light))
                    {
                        return;
                    }
                    light = value;
                    MarkDirtyRepaint();
                }
            }

            void Draw(MeshGenerationContext context)
            {
                Vector2 size = contentRect.size;
                // Before layout the content size can be zero, and nothing is drawn.
                if (size.x <= 0f || size.y <= 0f)
                {
                    return;
                }

                // Uniform fit and centring: in the 380 by 320 box, scale = min(380/1808, 320/1519)
                // ≈ 0.2102, giving offset ≈ (-25.2, -75.1).
                float scale = Mathf.Min(size.x / (Right - Left), size.y / (Bottom - Top));
                Vector2 offset = new Vector2(
                    (size.x - (Right - Left) * scale) / 2f - Left * scale,
                    (size.y - (Bottom - Top) * scale) / 2f - Top * scale);
                Painter2D painter = context.painter2D;
                // Brightness 0 draws black on the black backdrop, and 1 draws white.
                painter.fillColor = Color.Lerp(Color.black, Color.white, light);

                foreach (Vector2[] cutout in Pieces)
                {
                    painter.BeginPath();
                    painter.MoveTo(offset + cutout[0] * scale);
                    for (int point = 1; point < cutout.Length; point++)
                    {
                        painter.LineTo(offset + cutout[point] * scale);
                    }
                    // Closing joins the last vertex back to the first, and each piece is filled on
                    // its own.
                    painter.ClosePath();
                    painter.Fill();
                }
            }
        }
    }
}
