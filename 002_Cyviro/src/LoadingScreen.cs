using UnityEngine;
using UnityEngine.UIElements;

namespace Cyviro
{
    /// <summary>The cover over the play scene's rebuild — a real screen, lit up, instead of a second
    /// of a frozen last frame.</summary>
    public sealed class LoadingScreen : MonoBehaviour
    {
        /// <summary>True for as long as a loading screen is up.</summary>
        public static bool Up { get; private set; }

        private VisualElement root, map;
        private ProgressMeter meter;
        private StreetReveal reveal;
        private NeonCanvas frame;
        private NeonFlicker flicker;
        private Texture2D glow;
        private Label place, city;
        private string placeName, shownPlace;
        private StreetSketch sketch;

        private static readonly Color Cyan = new Color(0, 0.941f, 1);
        /// <summary>
        /// Negative means still up; Finish sets it to the time the fade began.
        /// </summary>
        private float leaving = -1;
        /// <summary>
        /// Start at -1 so the first flicker reading always differs and draws the frame.
        /// </summary>
        private float framedLevel = -1, framedUnrest = -1;

        /// <summary>The real name of where the streets come from — set from any thread, shown on the
        /// main one.</summary>
        public string Place { set { lock (this) placeName = value; } }

        /// <summary>The picture of the place being rebuilt — sometimes before there is anywhere definite to
        /// show.</summary>
        public StreetSketch Sketch { set { lock (this) sketch = value; } }

        /// <summary>Puts the screen up and starts the meter on the given step.</summary>
        public void Show(string step)
        {
            Up = true;
            var asset = Resources.Load<VisualTreeAsset>("UI/LoadingOverlay");
            var document = gameObject.AddComponent<UIDocument>();
            document.panelSettings = Resources.Load<PanelSettings>("UI/CyviroPanelSettings");
            document.sortingOrder = 1000;                         // over the HUD — a cruise lands on a running game
            document.visualTreeAsset = asset;
            root = document.rootVisualElement;
            // Clones the tree by hand only when the document has not already filled the root, so
            // the layout is never built twice.
            if (asset != null && root.childCount == 0) asset.CloneTree(root);
            UiText.Apply(root);
            TouchUi.Fit(root.Q("loading-root"), "loading-glow");     // the card no tighter than any other page's

            place = root.Q<Label>("loading-place");
            city = root.Q<Label>("loading-city");
            map = root.Q("loading-map");
            meter = new ProgressMeter();
            reveal = new StreetReveal
            {
                Stats = root.Q<Label>("loading-stats"),
                Progress = () => meter.Shown,
                Feed = root.Q("loading-feed"),
            };
            if (map != null)
            {
                // The map sits inside a neon frame that flickers on.
                frame = new NeonCanvas(NeonCanvas.Form.Card, 18f, 2.8f, 34f, 41) { Tint = Cyan, Body = false, Rest = 0.55f };
                map.Add(frame);
                map.Add(reveal);
                flicker = new NeonFlicker(1, 7);
                flicker.Ignite(Time.unscaledTime, 0.15f);
            }
            var bloom = root.Q("loading-glow");
            if (bloom != null) bloom.style.backgroundImage = glow = Glow();

            // The meter comes before the tip, and the tip between the place and the map — in the
            // order the thing happens. Anchored on the tip, not the panel's end, for whatever's under it.
            var panel = root.Q("loading-panel") ?? root;
            var tipLabel = root.Q<Label>("loading-tip");
            // The meter goes in just before the tip when the tip sits directly in the panel;
            // otherwise it is added at the panel's end.
            panel.Insert(tipLabel != null && tipLabel.parent == panel ? panel.IndexOf(tipLabel) : panel.childCount, meter);
            if (tipLabel != null)
            {
                var arena = GetComponentInParent<PrototypeArena>();
                var mode = PrototypeArena.ModeOverride ?? (arena != null ? arena.Settings.Mode : Cyviro.Core.GameMode.FreeForAll);
                // _tipsShown carries over from the last screen: the tips are a sequence, not a lottery.
                // One tip per thing the player handles, in the controls they hold.
                var tips = TouchUi.On ? TouchTips(Cyviro.Core.MatchRules.IsBall(mode))
                                      : Tips(Cyviro.Core.MatchRules.IsBall(mode), PlayerDevice.Pad);
                // The counter is static and survives between screens, so each screen shows the
                // next tip in turn, wrapping with the modulo.
                tipLabel.text = "<color=#FFB800>" + Cyviro.Core.Loc.T("TIP") + "</color>   " + tips[_tipsShown++ % tips.Length];
            }
            meter.Begin(Cyviro.Core.Loc.Upper(step));

            // Three shots over the live map, half a second apart, while the screen is still up.
            if (PrototypeHud.MenuShotsFolder != null) StartCoroutine(Shots());
        }

        private System.Collections.IEnumerator Shots()
        {
            // Stops early once the screen is leaving or torn down, so a shot is never taken of a
            // fading or missing overlay; at most three shots, named loading-1 to loading-3.
            for (var shot = 1; shot <= 3 && root != null && leaving < 0; shot++)
            {
                // Waits on real time, not scaled time, so a paused or slowed game still spaces the
                // shots half a second apart.
                var until = Time.realtimeSinceStartup + 0.5f;
                while (Time.realtimeSinceStartup < until) yield return null;
                // Captures only after the frame has finished drawing, so the still holds the
                // overlay as rendered.
                yield return new WaitForEndOfFrame();
                PrototypeHud.Still("loading-" + shot);
            }
        }

        private static int _tipsShown;
        private static string[] Tips(bool ball, bool pad) => ball
            ? new[]
            {
                pad ? Cyviro.Core.Loc.F("{0} OR {1} POWERSLIDES, AND IN THE AIR ROLLS THE CAR", Key("X"), Key("RB"))
                    : Cyviro.Core.Loc.F("{0} POWERSLIDES, AND IN THE AIR ROLLS THE CAR", Key("SPACE")),
                Cyviro.Core.Loc.F("{0} BOOSTS, IN THE AIR TOO", Key(pad ? "B" : "SHIFT")),
            }
            : new[]
            {
                pad ? Cyviro.Core.Loc.F("IN THE AIR, HOLD {0} TO BALANCE THE CAR; THE STICK TIPS AND ROLLS IT", Key("RB"))
                    : Cyviro.Core.Loc.F("IN THE AIR, HOLD {0} TO BALANCE THE CAR; THE ARROWS TIP AND ROLL IT", Key("SPACE")),
                pad ? Cyviro.Core.Loc.F("{0} BOOSTS", Key("A"))
                    : Cyviro.Core.Loc.F("{0} BOOSTS; {1} IS THE HANDBRAKE", Key("SHIFT"), Key("SPACE")),
            };
        private static string Key(string key) => "<color=#00F0FF>" + key + "</color>";

        // The same two tips, the control named as the button it is — "A TO ROLL RIGHT" would be
        // advice about a keyboard on a phone.
        private static string[] TouchTips(bool ball) => ball
            ? new[]
            {
                Cyviro.Core.Loc.F("THE {0} POWERSLIDES, AND IN THE AIR ROLLS THE CAR", Key(Cyviro.Core.Loc.T("HANDBRAKE"))),
                Cyviro.Core.Loc.F("{0} BOOSTS, IN THE AIR TOO", Key("NOS")),
            }
            : new[]
            {
                Cyviro.Core.Loc.F("IN THE AIR, HOLD THE {0} TO BALANCE THE CAR; THE ARROWS TIP AND ROLL IT", Key(Cyviro.Core.Loc.T("HANDBRAKE"))),
                Cyviro.Core.Loc.F("{0} BOOSTS; THE {1} DRIFTS", Key("NOS"), Key(Cyviro.Core.Loc.T("HANDBRAKE"))),
            };

        public void Report(float value, string step, float next) => meter?.Report(value, Cyviro.Core.Loc.Upper(step), next);

        public void Done()
        {
            // Picks up any last place or sketch before the reveal is told to finish.
            Take();
            reveal?.Done();
        }

        public void Finish()
        {
            meter?.Finish();
            // Leaving at or above zero marks the fade as started; at -1 Update does nothing past
            // the flicker.
            leaving = Time.unscaledTime;
            // A cruise has no screen of its own — the resume behind it reveals.
            if (!PrototypeArena.Cruising) ScreenFx.Reveal();
        }

        // Picks up the place, keeps the frame's flicker going, and fades out once finished.
        private void Update()
        {
            Take();
            var now = Time.unscaledTime;
            if (frame != null)
            {
                var level = flicker.Level(0, now, false);
                var unrest = flicker.Unrest(now);
                // Redraws the frame only when the flicker moves by more than a hundredth or its
                // unrest changes, so a steady frame is not rendered again every frame.
                if (Mathf.Abs(level - framedLevel) > 0.01f || !Mathf.Approximately(unrest, framedUnrest))
                {
                    frame.SetLevel(0, framedLevel = level);
                    frame.Unrest = framedUnrest = unrest;
                    frame.Render(now);
                }
            }
            if (leaving < 0 || root == null) return;
            // The fade holds for 0.15 s after Finish, then runs over 0.25 s: at 0.275 s after
            // leaving, t is 0.5 and the opacity is 0.5; from 0.4 s on it stays at 0.
            var t = Mathf.Clamp01((now - leaving - 0.15f) / 0.25f);
            root.style.opacity = 1 - t;
            if (map != null) map.style.scale = new Scale(Vector3.one * (1 + 0.04f * t));
        }

        private void Take()
        {
            string name;
            StreetSketch drawing;
            // Place and Sketch are set from any thread, so both are read under the same lock as
            // the setters, giving a matching pair.
            lock (this)
            {
                name = placeName;
                drawing = sketch;
            }
            if (reveal != null && drawing != null && reveal.Sketch != drawing) reveal.Sketch = drawing;
            // A sketch's own name wins over the plain place name; the labels change only when the
            // shown name changes, and a null name leaves them as they are.
            var shown = drawing != null ? drawing.Name : name;
            if (place == null || shown == null || shown == shownPlace) return;
            place.text = Caps(shownPlace = shown, drawing);
            // Without a sketch there is no city to show, so the city line is cleared rather than
            // left stale.
            if (city != null) city.text = drawing != null ? Caps(drawing.City, drawing) : "";
        }

        // The streets list's own caps for a place in Turkey, the world map's upper case for any other.
        private static string Caps(string text, StreetSketch sketch) => sketch is { InTurkey: true }
            ? StreetTracker.Caps(text ?? "", turkish: true) : WorldMap.WorldMapViewController.Upper(text);

        private void OnDestroy()
        {
            // Clears the flag only if Show ran, since only Show sets it.
            if (root != null) Up = false;
            // The glow texture is made here and not kept by the asset database, so it is destroyed
            // with the screen.
            if (glow != null) Destroy(glow);
        }

        private static Texture2D Glow()
        {
            var t = new Texture2D(64, 64, TextureFormat.RGBA32, false)
            {
                name = "Loading glow",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.DontSave,
            };
            var pixels = new Color32[64 * 64];
            for (var y = 0; y < 64; y++)
                for (var x = 0; x < 64; x++)
                {
                    // Distance from the texture centre in units of its half width: 0 at the
                    // centre, 1 at the edge.
                    var d = new Vector2(x + .5f - 32, y + .5f - 32).magnitude / 32;
                    var a = Mathf.SmoothStep(1, 0, d);
                    // Squaring the eased alpha makes the glow fall off faster towards the rim;
                    // past distance 1 it is fully clear.
                    pixels[y * 64 + x] = new Color32(18, 11, 44, (byte)(255 * a * a));
                }
            t.SetPixels32(pixels);
            // Uploads without mipmaps and makes the texture no longer readable once the pixels are
            // on the GPU.
            t.Apply(false, true);
            return t;
        }
    }
}
