/*
 * Builds every IMGUI style and generated texture the HUD draws with, and provides the small
 * drawing helpers that use them. CreateStyles fills the partial class's style and texture fields,
 * mostly by copying the root `text` style and then overriding size, weight, alignment and colour.
 * It also computes the arena title and shrinks its font to fit. Shadowed layers a label over two
 * dark copies whose markup is removed by Plain, which keeps a bounded static cache and a shared
 * StringBuilder. Icon rasterises 32×32 white masks for the arrow, flag and diamond, DrawRotated
 * spins a texture about its rect's centre through GUI.matrix, and Panel draws the framed box with
 * optional accent strips.
 */
using System.Globalization;
using Cyviro.Core;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Cyviro
{
    public sealed partial class PrototypeHud : MonoBehaviour
    {
        /// <summary>
        /// Order matters here: a style built with new GUIStyle(other) copies the other style as it
        /// is at that moment, so each base (text, heading, marker, button, menuRow, menuCaption,
        /// small) must be fully set up before its copies. It reads GUI.skin, so it has to run where
        /// GUI calls are allowed, i.e. from OnGUI.
        /// </summary>
        void CreateStyles()
        {
            // On the Windows player hudFont stays null, so text and button keep the skin's default
            // font. Elsewhere the Saira font is loaded from Resources, and a failed load falls
            // back the same way through the null checks.
            hudFont = Application.platform == RuntimePlatform.WindowsPlayer ? null : Resources.Load<Font>("UI/Fonts/Saira-SemiBold");
            // text is the root style. Nearly every label style below copies it or a copy of it,
            // inheriting its font, 16 px size, rich text and white colour. richText lets labels
            // carry tags such as <b> and <size>.
            text = new GUIStyle(GUI.skin.label) { fontSize = 16, richText = true };
            if (hudFont != null)
                text.font = hudFont;
            // All four states get the same colour so a label does not change colour when hovered,
            // pressed or focused.
            text.normal.textColor = text.hover.textColor = text.active.textColor = text.focused.textColor = Color.white;
            // panelTexture and panelHover are built first because button uses them as its normal
            // and hover/active/focused backgrounds further down.
            panelTexture = Rounded(32, 9f, MidnightDarkBg, MidnightPanelEdge);
            panelHover = Rounded(32, 9f, new Color(0.04f, 0.07f, 0.14f, 0.95f),
                new Color(NeonCyan.r, NeonCyan.g, NeonCyan.b, 0.85f));
            disc = Rounded(128, 64f, MidnightDarkBg, new Color(NeonCyan.r, NeonCyan.g, NeonCyan.b, 0.55f));
            pillTexture = Rounded(32, 14f, MapColours.Panel, MapColours.Frame);
            microPillTexture = Rounded(16, 6f, MapColours.Panel, MapColours.Frame);
            // A GUIStyle built without a base starts empty. The 10-pixel border makes GUI.Box
            // stretch only the middle of the 32-pixel texture, keeping a 10-pixel frame unscaled
            // at each edge; the pill and micro pill styles do the same with 14 and 6.
            panel = new GUIStyle
            {
                border = new RectOffset(10, 10, 10, 10)
            };
            panel.normal.background = panelTexture;
            pillStyle = new GUIStyle
            {
                border = new RectOffset(14, 14, 14, 14)
            };
            pillStyle.normal.background = pillTexture;
            microPillStyle = new GUIStyle
            {
                border = new RectOffset(6, 6, 6, 6)
            };
            microPillStyle.normal.background = microPillTexture;
            solidTexture = Rounded(32, 9f, new Color(0.015f, 0.02f, 0.04f, 0.96f), MidnightPanelEdge);
            // solidPanel copies panel's border and swaps only the background for the more opaque
            // solidTexture, so Panel(..., solid: true) draws the same frame shape, only denser.
            solidPanel = new GUIStyle(panel);
            solidPanel.normal.background = solidTexture;
            small = new GUIStyle(text) { fontSize = 13 };
            clock = new GUIStyle(text) { fontSize = 20, fontStyle = FontStyle.Bold };
            clock.normal.textColor = clock.hover.textColor = clock.active.textColor = clock.focused.textColor = Accent;
            heading = new GUIStyle(text) { fontSize = 26, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            // callout inherits heading's bold, centred look and changes only the size to 42.
            callout = new GUIStyle(heading) { fontSize = 42 };
            detail = new GUIStyle(text) { fontSize = 18, alignment = TextAnchor.MiddleCenter };
            banner = new GUIStyle(text) { fontSize = 22, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            bannerDetail = new GUIStyle(text) { fontSize = 15, alignment = TextAnchor.MiddleCenter };
            marker = new GUIStyle(text) { fontSize = 17, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            // smallMarker and the two popup styles copy marker, so they stay bold and centred and
            // differ only in size.
            smallMarker = new GUIStyle(marker) { fontSize = 13 };
            tagStyle = new GUIStyle(text) { fontSize = 13, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            popupBig = new GUIStyle(marker) { fontSize = 24 };
            popupSmall = new GUIStyle(marker) { fontSize = 18 };
            // button starts from the skin's button, not from text, so it needs its own font
            // assignment just below and its own 10-pixel border to match the panel texture.
            button = new GUIStyle(GUI.skin.button)
            {
                fontSize = 17, fontStyle = FontStyle.Bold, border = new RectOffset(10, 10, 10, 10)
            };
            if (hudFont != null)
                button.font = hudFont;
            button.normal.background = panelTexture;
            // Only normal, hover and focused text colours are set, so the pressed state keeps the
            // skin button's own text colour.
            button.hover.background = button.active.background = button.focused.background = panelHover;
            button.normal.textColor = Color.white;
            button.hover.textColor = button.focused.textColor = NeonCyanGlow;
            // menuRow copies button after its backgrounds and colours are in place. menuFocus then
            // copies menuRow and puts the hover background and glow colour into its normal state,
            // so a row drawn with it looks hovered even when the mouse is elsewhere.
            menuRow = new GUIStyle(button)
            {
                richText = true
            };
            menuFocus = new GUIStyle(menuRow);
            menuFocus.normal.background = panelHover;
            menuFocus.normal.textColor = menuFocus.hover.textColor =
                menuFocus.active.textColor = menuFocus.focused.textColor = NeonCyanGlow;
            menuName = new GUIStyle(small)
            {
                alignment = TextAnchor.MiddleLeft, fontStyle = FontStyle.Bold
            };
            menuName.normal.textColor = menuName.hover.textColor =
                menuName.active.textColor = menuName.focused.textColor = CyberMuted;
            menuValue = new GUIStyle(text)
            {
                fontSize = 17, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, richText = true
            };
            menuValue.normal.textColor = menuValue.hover.textColor =
                menuValue.active.textColor = menuValue.focused.textColor = Color.white;
            menuCaption = new GUIStyle(small)
            {
                fontSize = 12, fontStyle = FontStyle.Bold, alignment = TextAnchor.LowerLeft, clipping = TextClipping.Overflow
            };
            menuCaption.normal.textColor = menuCaption.hover.textColor =
                menuCaption.active.textColor = menuCaption.focused.textColor = NeonCyan;
            frontTitle = new GUIStyle(text)
            {
                fontSize = 54, fontStyle = FontStyle.BoldAndItalic, alignment = TextAnchor.MiddleLeft
            };
            frontTitle.normal.textColor = frontTitle.hover.textColor =
                frontTitle.active.textColor = frontTitle.focused.textColor = Color.white;
            frontSubtitle = new GUIStyle(text)
            {
                fontSize = 13, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft
            };
            frontSubtitle.normal.textColor = frontSubtitle.hover.textColor =
                frontSubtitle.active.textColor = frontSubtitle.focused.textColor = NeonCyan;
            // pickerHint copies menuCaption, so it keeps the 12 px size and overflow clipping, and
            // changes only alignment, weight and colour.
            pickerHint = new GUIStyle(menuCaption)
            {
                alignment = TextAnchor.LowerRight, fontStyle = FontStyle.Normal
            };
            pickerHint.normal.textColor = pickerHint.hover.textColor =
                pickerHint.active.textColor = pickerHint.focused.textColor = new Color(1, 1, 1, FlashSeconds);
            pickerName = new GUIStyle(text)
            {
                fontSize = 32, fontStyle = FontStyle.BoldAndItalic, alignment = TextAnchor.UpperLeft, wordWrap = true
            };
            pickerName.normal.textColor = pickerName.hover.textColor =
                pickerName.active.textColor = pickerName.focused.textColor = Color.white;
            pickerCity = new GUIStyle(text)
            {
                fontSize = 15, alignment = TextAnchor.UpperLeft, wordWrap = true
            };
            pickerCity.normal.textColor = pickerCity.hover.textColor =
                pickerCity.active.textColor = pickerCity.focused.textColor = new Color(1, 1, 1, 0.62f);
            pickerFacts = new GUIStyle(text)
            {
                fontSize = 15, alignment = TextAnchor.UpperLeft, wordWrap = true
            };
            pickerFacts.normal.textColor = pickerFacts.hover.textColor =
                pickerFacts.active.textColor = pickerFacts.focused.textColor = new Color(1, 1, 1, 0.88f);
            // Unlike menuCaption, pickerCard clips text that runs past its rect instead of letting
            // it overflow.
            pickerCard = new GUIStyle(small)
            {
                alignment = TextAnchor.UpperCenter, clipping = TextClipping.Clip, fontStyle = FontStyle.Bold
            };
            pickerCard.normal.textColor = pickerCard.hover.textColor =
                pickerCard.active.textColor = pickerCard.focused.textColor = Color.white;
            feed = new GUIStyle(text)
            {
                fontSize = 15, alignment = TextAnchor.MiddleRight
            };
            speed = new GUIStyle(text)
            {
                fontSize = 48, fontStyle = FontStyle.BoldAndItalic, alignment = TextAnchor.MiddleCenter
            };
            unit = new GUIStyle(small)
            {
                alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold
            };
            gearStyle = new GUIStyle(text)
            {
                fontSize = 17, fontStyle = FontStyle.BoldAndItalic, alignment = TextAnchor.MiddleCenter
            };
            badgeStyle = new GUIStyle(small)
            {
                alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold
            };
            streetTitle = new GUIStyle(text)
            {
                fontSize = 19, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft
            };
            streetTitle.normal.textColor = streetTitle.hover.textColor =
                streetTitle.active.textColor = streetTitle.focused.textColor = Color.white;
            streetSub = new GUIStyle(text)
            {
                fontSize = 12, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft
            };
            streetSub.normal.textColor = streetSub.hover.textColor =
                streetSub.active.textColor = streetSub.focused.textColor = new Color(1, 1, 1, 0.75f);
            streetCompass = new GUIStyle(text)
            {
                fontSize = 13, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter
            };
            streetCompass.normal.textColor = streetCompass.hover.textColor =
                streetCompass.active.textColor = streetCompass.focused.textColor = Accent;
            streetPill = new GUIStyle(text)
            {
                fontSize = 12, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft
            };
            streetPill.normal.textColor = streetPill.hover.textColor =
                streetPill.active.textColor = streetPill.focused.textColor = new Color(1, 1, 1, 0.92f);
            centred = new GUIStyle(text)
            {
                alignment = TextAnchor.MiddleCenter
            };
            centredSmall = new GUIStyle(small)
            {
                alignment = TextAnchor.MiddleCenter
            };
            countdown = new GUIStyle(heading)
            {
                fontSize = 96, alignment = TextAnchor.MiddleCenter
            };
            // Upper-casing uses Turkish rules only when the arena name ends with "Istanbul"
            // (ordinal, case-sensitive match). In tr-TR a lower-case i becomes İ instead of I;
            // every other arena uses the invariant culture.
            CultureInfo culture = arena.Arena != null &&
                arena.Arena.Name.EndsWith("Istanbul", System.StringComparison.Ordinal)
                ? CultureInfo.GetCultureInfo("tr-TR")
                : CultureInfo.InvariantCulture;
            // scoreStyle is a plain copy of text with no overrides.
            scoreStyle = new GUIStyle(text);
            // The title is the arena name up to its first comma, upper-cased, plus " · " and the
            // localised size for Medium or Large arenas. For example, "Kadikoy, Istanbul" at
            // Medium size gives "KADİKOY · " followed by Loc.T("MEDIUM"); a Small arena gets no
            // suffix, and no arena gives "FOUNDATION ARENA".
            title = arena.Arena == null
                ? "FOUNDATION ARENA"
                : arena.Arena.Name.Split(',')[0].ToUpper(culture) +
                (arena.Size == World.ArenaSize.Small ? "" : " · " + (arena.Size == World.ArenaSize.Medium ? Loc.T("MEDIUM") : Loc.T("LARGE")));
            titleStyle = new GUIStyle(text)
            {
                fontSize = 24, fontStyle = FontStyle.BoldAndItalic
            };
            titleStyle.normal.textColor = titleStyle.hover.textColor =
                titleStyle.active.textColor = titleStyle.focused.textColor = Accent;
            // The title font shrinks 1 px at a time from 24 until the measured width is at most
            // 300 px. It stops at 12 even if the title is still wider. The size is only recomputed
            // when CreateStyles runs again.
            while (titleStyle.fontSize > 12 && titleStyle.CalcSize(new GUIContent(title)).x > 300f)
                titleStyle.fontSize--;
            // These textures are generated in code on each call rather than loaded as assets.
            arrow = CreateArrow();
            flagIcon = CreateFlagIcon();
            diamond = CreateDiamond();
            needle = CreateNeedle();
            glowDot = CreateGlowDot();
            // Cyberpunk telemetry styles.
            telemetryLabel = new GUIStyle(small)
            {
                fontSize = 11, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft
            };
            telemetryLabel.normal.textColor = telemetryLabel.hover.textColor =
                telemetryLabel.active.textColor = telemetryLabel.focused.textColor = new Color(1, 1, 1, 0.65f);
            telemetryVal = new GUIStyle(text)
            {
                fontSize = 13, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleRight
            };
            telemetryVal.normal.textColor = telemetryVal.hover.textColor =
                telemetryVal.active.textColor = telemetryVal.focused.textColor = Color.white;
            telemetryBigVal = new GUIStyle(text)
            {
                fontSize = 32, fontStyle = FontStyle.BoldAndItalic, alignment = TextAnchor.MiddleCenter
            };
            telemetryBigVal.normal.textColor = telemetryBigVal.hover.textColor =
                telemetryBigVal.active.textColor = telemetryBigVal.focused.textColor = Color.white;
            telemetrySub = new GUIStyle(small)
            {
                fontSize = 10, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter
            };
            telemetrySub.normal.textColor = telemetrySub.hover.textColor =
                telemetrySub.active.textColor = telemetrySub.focused.textColor = CyberMuted;
            telemetryCardHeader = new GUIStyle(small)
            {
                fontSize = 11, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft
            };
            telemetryCardHeader.normal.textColor = telemetryCardHeader.hover.textColor =
                telemetryCardHeader.active.textColor = telemetryCardHeader.focused.textColor = NeonCyan;
            standingsRank = new GUIStyle(small)
            {
                fontSize = 12, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter
            };
            standingsRank.normal.textColor = standingsRank.hover.textColor =
                standingsRank.active.textColor = standingsRank.focused.textColor = NeonCyan;
            standingsName = new GUIStyle(text)
            {
                fontSize = 13, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft
            };
            standingsName.normal.textColor = standingsName.hover.textColor =
                standingsName.active.textColor = standingsName.focused.textColor = Color.white;
            standingsScore = new GUIStyle(small)
            {
                fontSize = 12, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleRight
            };
            standingsScore.normal.textColor = standingsScore.hover.textColor =
                standingsScore.active.textColor = standingsScore.focused.textColor = Color.white;
            assistOn = new GUIStyle(small)
            {
                fontSize = 11, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter
            };
            assistOn.normal.textColor = assistOn.hover.textColor =
                assistOn.active.textColor = assistOn.focused.textColor = NeonCyan;
            assistOff = new GUIStyle(small)
            {
                fontSize = 11, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter
            };
            assistOff.normal.textColor = assistOff.hover.textColor =
                assistOff.active.textColor = assistOff.focused.textColor = new Color(1, 1, 1, 0.35f);
            revSegment = CreateRevSegment();
            // Active row: glowing cyan pill.
            activeRowTexture = Rounded(32, 6f, new Color(0f, 0.94f, 1f, 0.20f), new Color(0f, 0.94f, 1f, 0.92f));
            // activeRowStyle shows the same cyan pill in normal, hover and active states. Only the
            // text changes, from the glow colour to white when hovered or pressed.
            activeRowStyle = new GUIStyle(small)
            {
                border = new RectOffset(6, 6, 6, 6), fontSize = 11, fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter
            };
            // The 6-pixel border keeps the pill's rounded ends unstretched however wide the row
            // is.
            activeRowStyle.normal.background = activeRowStyle.hover.background =
                activeRowStyle.active.background = activeRowTexture;
            activeRowStyle.normal.textColor = NeonCyanGlow;
            activeRowStyle.hover.textColor = activeRowStyle.active.textColor = Color.white;
            // The remaining cards, hexes and dial background are also generated textures. The two
            // menu card textures differ only in the flag passed to CreateMenuCard.
            arcTexture = CreateArcTexture();
            powerupHexCyan = CreatePowerupHex(NeonCyan);
            powerupHexMagenta = CreatePowerupHex(NeonMagenta);
            speedoBgTexture = CreateSpeedoBg();
            menuCardNormalTexture = CreateMenuCard(false);
            menuCardActiveTexture = CreateMenuCard(true);
            logoUnderlineTexture = CreateLogoUnderline();
            lightningIcon = CreateLightningIcon();
            logoTitleStyle = new GUIStyle(text)
            {
                fontSize = 52, fontStyle = FontStyle.BoldAndItalic, alignment = TextAnchor.MiddleLeft
            };
            logoTitleStyle.normal.textColor = Color.white;
            logoSubStyle = new GUIStyle(text)
            {
                fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft
            };
            logoSubStyle.normal.textColor = NeonMagentaGlow;
            menuCardTitleStyle = new GUIStyle(text)
            {
                fontSize = 21, fontStyle = FontStyle.BoldAndItalic, alignment = TextAnchor.MiddleLeft
            };
            menuCardTitleStyle.normal.textColor = Color.white;
            menuCardSubStyle = new GUIStyle(text)
            {
                fontSize = 11, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft
            };
            menuCardSubStyle.normal.textColor = NeonMagenta;
            clusterSpeedStyle = new GUIStyle(text)
            {
                fontSize = 56, fontStyle = FontStyle.BoldAndItalic, alignment = TextAnchor.MiddleRight
            };
            clusterSpeedStyle.normal.textColor = Color.white;
            clusterUnitStyle = new GUIStyle(small)
            {
                fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft
            };
            clusterUnitStyle.normal.textColor = NeonCyan;
            clusterGearStyle = new GUIStyle(text)
            {
                fontSize = 46, fontStyle = FontStyle.BoldAndItalic, alignment = TextAnchor.MiddleCenter
            };
            clusterGearStyle.normal.textColor = NeonCyanGlow;
            radarDistrictStyle = new GUIStyle(text)
            {
                fontSize = 16, fontStyle = FontStyle.BoldAndItalic, alignment = TextAnchor.MiddleCenter
            };
            radarDistrictStyle.normal.textColor = NeonCyan;
            matchPillStyle = new GUIStyle(text)
            {
                fontSize = 13, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter
            };
            matchPillStyle.normal.textColor = NeonCyanGlow;
            matchWarningStyle = new GUIStyle(text)
            {
                fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter
            };
            matchWarningStyle.normal.textColor = TokyoAmberGlow;
            // BuildNames runs last, after every style and the title above have been set.
            BuildNames(arena.Session);
        }

        /// <summary>
        ///     A heading drawn over two dark shadow copies of its plain
        ///     text: a soft one up-left and a hard one down-right.
        /// </summary>
        static void Shadowed(Rect rect, string content, GUIStyle style, Color color, float alpha = 1f,
            float offset = 1.5f)
        {
            // GUI.color is saved and restored at the end so the three passes leave the caller's
            // tint unchanged.
            Color previous = GUI.color;
            // The shadow passes draw the markup-free text because a rich-text colour tag inside
            // content would override the black GUI.color. Without stripping, the shadow would show
            // in the tag's colour.
            string plain = Plain(content);
            // With the default offset 1.5, the soft shadow sits 0.75 px up-left at 42% of alpha
            // and the hard shadow 1.5 px down-right at 85% of alpha.
            GUI.color = new Color(0f, 0f, 0f, 0.42f * alpha);
            GUI.Label(new Rect(rect.x - offset * 0.5f, rect.y - offset * 0.5f, rect.width, rect.height), plain, style);
            GUI.color = new Color(0f, 0f, 0f, 0.85f * alpha);
            GUI.Label(new Rect(rect.x + offset, rect.y + offset, rect.width, rect.height), plain, style);
            // The top pass keeps the markup and uses color's RGB with the alpha parameter in place
            // of color's own alpha.
            GUI.color = new Color(color.r, color.g, color.b, alpha);
            GUI.Label(rect, content, style);
            GUI.color = previous;
        }

        /// <summary>
        ///     Text with UnityEngine rich-text markup (&lt;size&gt;, &lt;b&gt;...)
        ///     removed, e.g. for a shadow copy that must not duplicate markup.
        /// </summary>
        public static string Plain(string content)
        {
            // Null and strings with no '<' come back unchanged without touching the cache, so
            // plain labels cost only one scan.
            if (content == null || content.IndexOf('<') < 0)
                return content;
            // Results are cached by input string, so a label redrawn every frame is stripped once.
            if (stripped.TryGetValue(content, out string cached))
                return cached;
            // strip is a single shared StringBuilder, reused to avoid allocating on each call;
            // because it is shared, calls must not overlap.
            strip.Clear();
            bool inTag = false;
            // Characters from '<' through the next '>' are skipped and all others are kept, e.g.
            // "<b>12</b> km" becomes "12 km".
            foreach (char c in content)
            {
                if (c == '<')
                    inTag = true;
                else if (c == '>')
                    inTag = false;
                else if (!inTag)
                    strip.Append(c);
            }

            // The cache is emptied once it holds more than 256 entries, so many distinct strings
            // cannot grow it without bound; it never holds more than 257.
            if (stripped.Count > 256)
                stripped.Clear();
            stripped[content] = cached = strip.ToString();
            return cached;
        }

        /// <summary>
        ///     An upward-pointing triangle.
        /// </summary>
        static Texture2D CreateArrow() => Icon((x, y, size) =>
        {
            // The half-width limit is widest at the bottom row and shrinks to zero at the top,
            // which makes the point face up. For example, at y = 2 the limit is 29 × 0.42 = 12.18,
            // which fills columns 4 to 27. Rows 0 and 1 stay empty.
            float half = size / 2f, limit = (size - 1 - y) * 0.42f;
            return Mathf.Abs(x + 0.5f - half) <= limit && y >= 2;
        });
        static Texture2D CreateFlagIcon() => Icon((x, y, size) =>
        {
            // The pole is three columns wide (x 7 to 9) and 28 rows tall.
            bool pole = x >= 7 && x <= 9 && y >= 2 && y <= 29;
            // The pennant lies to the right of the pole in the upper half, rows 14 to 29. Its
            // length grows by 2 px per row towards the middle from both ends, e.g. reaching x = 23
            // at row 21.
            bool flag = x > 9 && y >= 14 && y <= 29 && x - 9 <= (y - 14) * 2 && x - 9 <= (29 - y) * 2;
            return pole || flag;
        });
        /// <summary>
        /// The diamond fills pixels whose centre-to-centre Manhattan distance is at most 14,
        /// leaving a 2-pixel transparent margin at each tip.
        /// </summary>
        static Texture2D CreateDiamond() => Icon((x, y, size) =>
            Mathf.Abs(x + 0.5f - size / 2f) + Mathf.Abs(y + 0.5f - size / 2f) <= size / 2f - 2f);
        static Texture2D Icon(System.Func<int, int, int, bool> inside)
        {
            // Icons are 32×32 RGBA with bilinear filtering and clamped edges. inside receives
            // column x, row y and the size, and decides which pixels are filled.
            const int Size = 32;
            var texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            // The array starts all zero, i.e. transparent black, so only pixels the predicate
            // accepts become visible.
            var pixels = new Color32[MapPixels];
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                    if (inside(x, y, Size))
                        pixels[y * Size + x] = new Color32(255, 255, 255, 255);
            }

            texture.SetPixels32(pixels);
            // No mipmaps are built, and the CPU copy of the pixels is released, so the texture
            // cannot be read or written from script afterwards.
            texture.Apply(false, true);
            return texture;
        }

        static void DrawRotated(Rect rect, Texture texture, float degrees, Color color)
        {
            Matrix4x4 previous = GUI.matrix;
            Vector3 pivot = new Vector3(rect.center.x, rect.center.y);
            // Translating the pivot to the origin, rotating about Z and translating back turns the
            // texture about its rect's centre. Multiplying onto the previous matrix keeps any
            // existing GUI scaling.
            GUI.matrix = previous * Matrix4x4.Translate(pivot) *
                Matrix4x4.Rotate(Quaternion.Euler(0f, 0f, degrees)) * Matrix4x4.Translate(-pivot);
            // Only the matrix is restored afterwards; GUI.color is left set to color for whatever
            // is drawn next.
            GUI.color = color;
            GUI.DrawTexture(rect, texture);
            GUI.matrix = previous;
        }

        /// <summary>
        ///     The CyberHUD menu frame: a dark glass panel with a neon
        ///     top-edge glow.
        /// </summary>
        void Panel(Rect rect, Color? accent = null, float alpha = 1f, bool solid = false)
        {
            // alpha fades the whole box through GUI.color, which tints the panel texture.
            GUI.color = new Color(1f, 1f, 1f, alpha);
            GUI.Box(rect, GUIContent.none, solid ? solidPanel : panel);
            // The accent glow is two strips along the top edge. The first is inset 8 px on each
            // side at 90% of the accent's alpha × alpha, and the second sits directly below it,
            // inset 12 px, at 25%, so the glow narrows and fades downward.
            if (accent != null)
            {
                Color c = accent.Value;
                GUI.color = new Color(c.r, c.g, c.b, c.a * alpha * 0.9f);
                GUI.DrawTexture(new Rect(rect.x + 8f, rect.y, rect.width - 16f, MapEase), Texture2D.whiteTexture);
                GUI.color = new Color(c.r, c.g, c.b, c.a * alpha * 0.25f);
                GUI.DrawTexture(new Rect(rect.x + 12f, rect.y + MapEase, rect.width - 24f, MapEase), Texture2D.whiteTexture);
            }

            // GUI.color is reset to plain white rather than to the value it had before the call.
            GUI.color = Color.white;
        }
    }
}
