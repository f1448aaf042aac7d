/*
 * Builds the HUD's procedural textures by filling Color arrays pixel by pixel and uploading them,
 * and draws IMGUI pieces that use them: frosted pills, rotated gauge cells, the standings board,
 * the objective gauge, and the street pill and callout. Drawing goes through the shared GUI.color
 * and GUI.matrix. Most pieces reset the colour to white afterwards, and rotations restore the
 * previous matrix. Costly text is cached in line holders, and Set is called only when Stale
 * reports a new integer key. Settings steps wrap an index with modulo arithmetic and persist it
 * through Preferences. One StreetTracker per arena is fed the local vehicle's pose by
 * UpdateStreetTracker and read by the pill and the callout.
 */
using System;
using Cyviro.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace Cyviro
{
    public sealed partial class PrototypeHud : MonoBehaviour
    {
        /// <summary>Frosted pill: a translucent slab, a hairline, a soft drop shadow, and a pearl
        /// sheen across the top — negative space doing the work of a border.</summary>
        void Pill(Rect rect, Color? accent = null, float alpha = 1f)
        {
            // The alpha multiplies the pillStyle box, and GUI.color stays tinted until the reset
            // at the end, so every draw in between inherits it.
            GUI.color = new Color(1f, 1f, 1f, alpha);
            GUI.Box(rect, GUIContent.none, pillStyle);
            // With an accent, a strip MapEase tall runs along the top edge, inset 10 px each side,
            // at 90% of the combined alpha, then a 1 px line sits just below it, inset 14 px, at
            // 25%. A 200 px pill gets a 180 px strip and a 172 px line.
            if (accent is Color col)
            {
                GUI.color = new Color(col.r, col.g, col.b, col.a * alpha * 0.9f);
                GUI.DrawTexture(new Rect(rect.x + 10f, rect.y, rect.width - 20f, MapEase), Texture2D.whiteTexture);
                GUI.color = new Color(col.r, col.g, col.b, col.a * alpha * 0.25f);
                GUI.DrawTexture(new Rect(rect.x + 14f, rect.y + MapEase, rect.width - 28f, 1f), Texture2D.whiteTexture);
            }
            // Resetting to white keeps later GUI calls from inheriting this tint.
            GUI.color = Color.white;
        }

        /// <summary>
        /// Same layering as Pill, but with microPillStyle and tighter insets of 6 and 9 px, so an
        /// accent on a 60 px micro pill gives a 48 px strip and a 42 px line.
        /// </summary>
        void MicroPill(Rect rect, Color? accent = null, float alpha = 1f)
        {
            GUI.color = new Color(1f, 1f, 1f, alpha);
            GUI.Box(rect, GUIContent.none, microPillStyle);
            if (accent is Color col)
            {
                GUI.color = new Color(col.r, col.g, col.b, col.a * alpha * 0.9f);
                GUI.DrawTexture(new Rect(rect.x + 6f, rect.y, rect.width - 12f, MapEase), Texture2D.whiteTexture);
                GUI.color = new Color(col.r, col.g, col.b, col.a * alpha * 0.25f);
                GUI.DrawTexture(new Rect(rect.x + 9f, rect.y + MapEase, rect.width - 18f, 1f), Texture2D.whiteTexture);
            }
            GUI.color = Color.white;
        }

        /// <summary>
        /// Draws a solid rect rotated by degrees about pivot in GUI space; GUI.matrix is restored
        /// afterwards, but GUI.color is left set to color for the caller to change.
        /// </summary>
        static void RotatedAround(Rect rect, Vector2 pivot, float degrees, Color color)
        {
            Matrix4x4 previous = GUI.matrix;
            Vector3 pivot3 = new Vector3(pivot.x, pivot.y);
            // Translating to the pivot, rotating, then translating back, all appended to the
            // existing matrix, makes pivot the centre of rotation instead of the GUI origin.
            // Positive degrees turn clockwise on screen because GUI y grows downward.
            GUI.matrix = previous
                         * Matrix4x4.Translate(pivot3)
                         * Matrix4x4.Rotate(Quaternion.Euler(0f, 0f, degrees))
                         * Matrix4x4.Translate(-pivot3);
            GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.matrix = previous;
        }

        /// <summary>Antialiased rounded panel; <paramref name="fill"/> tints the glass, <paramref name="edge"/> the rim.</summary>
        static Texture2D Rounded(int size, float radius, Color fill, Color edge)
        {
            // Each pixel centre gets a signed-distance test against a rounded square. The dist
            // below is that distance plus 0.5, so alpha is full from about one pixel inside the
            // outline and zero on it.
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            var pixels = new Color[size * size];
            float centre = size / 2f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // dx and dy measure how far the pixel centre lies beyond an inner box shrunk
                    // by radius; with size 64 and radius 12, pixel (1, 32) gives dx = 10.5 and dy
                    // = -19.5.
                    float dx = Mathf.Abs(x + 0.5f - centre) - (centre - radius);
                    float dy = Mathf.Abs(y + 0.5f - centre) - (centre - radius);
                    // Rounded-box distance is the corner length when both axes overshoot,
                    // otherwise the larger negative axis term, then minus radius plus 0.5; the
                    // example pixel (1, 32) gets 10.5 - 12 + 0.5 = -1.
                    float dist = new Vector2(Mathf.Max(dx, 0f), Mathf.Max(dy, 0f)).magnitude + Mathf.Min(Mathf.Max(dx, dy), 0f) - radius + 0.5f;
                    // fillAlpha is 1 for dist at or below -0.5 and 0 at 0.5; pixel (1, 32) gets 1,
                    // and pixel (0, 32), at dist 0, gets 0.5.
                    float fillAlpha = Mathf.Clamp01(0.5f - dist);
                    // The rim peaks at dist -1 and fades to zero one unit either side, so pixel
                    // (1, 32) is pure rim and pixels two or more further in are pure fill.
                    float ring = Mathf.Clamp01(1f - Mathf.Abs(dist + 1f));
                    // The rim colour weight is scaled by edge alpha relative to the stronger
                    // alpha, so a faint edge over a denser fill tints less.
                    Color c = Color.Lerp(fill, edge, ring * edge.a / Mathf.Max(edge.a, fill.a));
                    // On the rim, alpha rises toward the stronger of the two alphas, and the outer
                    // antialias fade then multiplies it.
                    c.a = Mathf.Lerp(fill.a, Mathf.Max(fill.a, edge.a), ring) * fillAlpha;
                    pixels[y * size + x] = c;
                }
            }
            tex.SetPixels(pixels);
            // Apply uploads without mipmaps and, with makeNoLongerReadable true, drops the CPU
            // copy, so these textures cannot be read back with GetPixels afterwards.
            tex.Apply(false, true);
            return tex;
        }

        /// <summary>Speed tape: bright at the pivot root, tapers and fades out to the tip.</summary>
        static Texture2D CreateNeedle()
        {
            const int width = 12, height = 72;
            var tex = new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            var pixels = new Color[width * height];
            float centre = width / 2f;
            for (int y = 0; y < height; y++)
            {
                // SetPixels lays rows out bottom to top, so along is 0 at the bottom row, the
                // root, and approaches 1 at the top, the tip.
                float along = y / (float)height;
                // Half-width tapers from 5.4 px at row 0 to 0.8 px at the top; halfway up, at row
                // 36, it is 3.1 px.
                float halfWidth = Mathf.Lerp(centre * 0.9f, 0.8f, along);
                for (int x = 0; x < width; x++)
                {
                    float dist = Mathf.Abs(x + 0.5f - centre);
                    // Antialiased edge: alpha is full within halfWidth - 0.5 of the centre and
                    // zero beyond halfWidth + 0.5; at row 0 the outermost column, 5.5 px from
                    // centre, gets 0.4.
                    float alpha = Mathf.Clamp01(1f - (dist - halfWidth + 0.5f));
                    // glow is 1 at the centre line and 0 at the edge, and it steers the colour
                    // from orange toward white.
                    float glow = Mathf.Clamp01(1f - dist / Mathf.Max(0.5f, halfWidth));
                    Color c = Color.Lerp(new Color(1f, 0.35f, 0.15f), Color.white, glow * (0.4f + PopupStack * along));
                    // Alpha also ramps from 85% at the root to full at the tip.
                    c.a = alpha * Mathf.Lerp(0.85f, 1f, along);
                    pixels[y * width + x] = c;
                }
            }
            tex.SetPixels(pixels);
            tex.Apply(false, true);
            return tex;
        }

        /// <summary>Soft radial glow dot (white, blooms outward) for the road centreline.</summary>
        static Texture2D CreateGlowDot()
        {
            const int size = 24;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            var pixels = new Color[size * size];
            float centre = size / 2f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dist = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(centre, centre));
                    // Quadratic falloff is used: alpha = (1 - d/12) squared, so a pixel 6 px out
                    // gets 0.25, and anything 12 px or more out, including the corners, is
                    // transparent.
                    float alpha = Mathf.Clamp01(1f - dist / centre);
                    alpha *= alpha;
                    pixels[y * size + x] = new Color(1f, 1f, 1f, alpha);
                }
            }
            tex.SetPixels(pixels);
            tex.Apply(false, true);
            return tex;
        }

        /// <summary>Crisp bar (no inner glow) used as one RPM/tachometer tick.</summary>
        static Texture2D CreateRevSegment()
        {
            const int width = 14, height = 18;
            var tex = new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            var pixels = new Color[width * height];
            for (int y = 0; y < height; y++)
            {
                // The left edge shifts right by up to 4 px as y climbs, giving a slanted bar with
                // hard white-or-clear pixels; row 9 shifts 2 px and is filled for x 3 to 11.
                float radius = (y / (float)height) * 4f;
                for (int x = 0; x < width; x++)
                {
                    float edge = x - radius;
                    // Rows 0 and 17 stay clear, leaving a one-pixel transparent margin top and
                    // bottom.
                    bool inside = edge >= 0.8f && edge <= 9.2f && y >= 1 && y <= height - 2;
                    pixels[y * width + x] = inside ? Color.white : Color.clear;
                }
            }
            tex.SetPixels(pixels);
            tex.Apply(false, true);
            return tex;
        }

        /// <summary>Soft white ring arc, drawn procedurally so it has no font dependency.</summary>
        static Texture2D CreateArcTexture()
        {
            const int size = 64;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            var pixels = new Color[size * size];
            float centre = size / 2f, radius = ControlsSeconds, band = 2f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // dist is the distance from the circle of radius ControlsSeconds around the
                    // centre.
                    float dist = Mathf.Abs(Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(centre, centre)) - radius);
                    // Alpha is full within band (2 px) of the circle and falls linearly to zero at
                    // band + MapEase; the final colour caps it at 90%.
                    float alpha = Mathf.Clamp01(1f - (dist - band) / MapEase);
                    pixels[y * size + x] = new Color(1f, 1f, 1f, alpha * 0.9f);
                }
            }
            tex.SetPixels(pixels);
            tex.Apply(false, true);
            return tex;
        }

        /// <summary>Pointed-top hexagon — the power-up cell, in the style's own
        /// hexagon vocabulary. Dark glass with a lit rim; the two-frame spin comes
        /// from rotating the caller's draw call.</summary>
        static Texture2D CreatePowerupHex(Color edgeCol)
        {
            const int size = 80;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            var pixels = new Color[size * size];
            float centre = size / 2f, radius = 36f, band = 2f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = Mathf.Abs(x + 0.5f - centre), dy = Mathf.Abs(y + 0.5f - centre);
                    // dx and dy are limited to radius 36, and dist is how far dx + dy exceeds 44,
                    // limited to 16, so the corners are cut along dx + dy = 60.
                    float dist = Mathf.Max(0f, dx - 22f + (dy - 22f));
                    bool inside = dx <= radius && dy <= radius && dist <= 16f;
                    if (inside)
                    {
                        // edge is the distance to the nearest of those three limits: under 2 px
                        // gives rim colour, otherwise dark glass. Pixel (75, 40) has dx 35.5 and
                        // dy 0.5, so edge is 0.5 and it is rim.
                        float edge = Mathf.Min(radius - dx, radius - dy, 16f - dist);
                        pixels[y * size + x] = edge < band
                            ? new Color(edgeCol.r, edgeCol.g, edgeCol.b, 0.95f)
                            : new Color(0.015f, 0.02f, 0.04f, 0.9f);
                    }
                    else
                    {
                        // Outside, glow is the largest overshoot past any limit, and a 2.5 px halo
                        // fades from 35% rim-coloured alpha to clear.
                        float glow = Mathf.Max(dx - radius, dy - radius, dist - 16f);
                        if (glow < 2.5f)
                            pixels[y * size + x] = new Color(edgeCol.r, edgeCol.g, edgeCol.b, Mathf.Clamp01(1f - glow / 2.5f) * 0.35f);
                        else
                            pixels[y * size + x] = Color.clear;
                    }
                }
            }
            tex.SetPixels(pixels);
            tex.Apply(false, true);
            return tex;
        }

        /// <summary>Speedometer glass: a soft translucent panel with an unmissable dawn outline plus a fading bloom halo and a faint night backsheen.</summary>
        static Texture2D CreateSpeedoBg()
        {
            const int w = 256, h = 128;
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            var pixels = new Color[w * h];
            for (int y = 0; y < h; y++)
            {
                // Each row shifts the panel right by 24*y/128 px, up to about 24 px at the top
                // row, slanting its sides.
                float r = 24f * (y / (float)h);
                for (int x = 0; x < w; x++)
                {
                    float dx = x - r;
                    // The outlined region spans dx 4 to 248 and rows 4 to 122.
                    bool inside = dx >= 4f && dx <= w - 8f && y >= 4 && y <= h - 4 - 2;
                    if (inside)
                    {
                        float band = Mathf.Min(Mathf.Abs(dx - 4f), Mathf.Abs(dx - (w - 8f)), Mathf.Abs(y - 4), Mathf.Abs(y - (h - 6)));
                        // Inside, only pixels within 2.5 px of one of the four edges get the
                        // fading cyan line; the interior is left clear.
                        pixels[y * w + x] = band < 2.5f
                            ? new Color(NeonCyan.r, NeonCyan.g, NeonCyan.b, Mathf.Clamp01(1f - band / 2.5f) * 0.35f)
                            : Color.clear;
                    }
                    else if (y >= h - 10)
                    {
                        // Rows from 118 up, outside the outline, blend from MidnightDarkBg toward
                        // NeonCyanGlow. Color.Lerp clamps its factor, so from row 123 (t 1.25,
                        // factor 1.125) they are fully NeonCyanGlow.
                        float t = (y - (h - 10)) / 4f;
                        pixels[y * w + x] = Color.Lerp(MidnightDarkBg, NeonCyanGlow, t * 0.9f);
                    }
                    else
                    {
                        // All other outside pixels are solid MidnightDarkBg.
                        pixels[y * w + x] = MidnightDarkBg;
                    }
                }
            }
            tex.SetPixels(pixels);
            tex.Apply(false, true);
            return tex;
        }

        /// <summary>Tokyo Night Storm card: glassy panel + 1px rim — active rows get the dawn
        /// blue (unambiguous You marker); inactive rows share the night violet rim.</summary>
        static Texture2D CreateMenuCard(bool active)
        {
            // Active and inactive cards differ only in fill density and rim colour; both are 64 px
            // squares with 12 px corners built by Rounded.
            Color fill = active ? new Color(0.02f, 0.04f, 0.08f, 0.94f) : new Color(0.012f, 0.016f, 0.03f, 0.88f);
            Color edge = active ? NeonCyanGlow : new Color(NeonViolet.r, NeonViolet.g, NeonViolet.b, 0.55f);
            float radius = 12f;
            return Rounded(64, radius, fill, edge);
        }

        /// <summary>Magenta→cyan neon underline for the menu logo (negative space, no border).</summary>
        static Texture2D CreateLogoUnderline()
        {
            var tex = new Texture2D(256, 4, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            var pixels = new Color[MapPixels];
            for (int y = 0; y < 4; y++)
            {
                for (int x = 0; x < 256; x++)
                {
                    float t = x / 256f;
                    // Alpha falls with the square of x: 0.95 at the left end, about 0.71 at x 128
                    // and near zero at the right end; all four rows are identical.
                    float fade = Mathf.Clamp01(1f - t * t) * 0.95f;
                    Color c = Color.Lerp(NeonCyanGlow, NeonMagenta, t * PopupStack);
                    c.a = fade;
                    pixels[y * 256 + x] = c;
                }
            }
            tex.SetPixels(pixels);
            tex.Apply(false, true);
            return tex;
        }

        /// <summary>White lightning-bolt glyph mask — generated rather than typed, so it never
        /// depends on the GUI font.</summary>
        static Texture2D CreateLightningIcon()
        {
            // The predicate passed to Icon returns true inside two slanted 8 px bands. With size
            // 32, row 15 covers x 16.5 to 24.5 and row 16 jumps to x 11 to 19, which gives the
            // bolt its zigzag at the midline.
            return Icon((x, y, size) =>
            {
                float half = size * 0.5f;
                if (y >= half)
                {
                    float edge = (y - half) * 0.7f + 14f; // bottom bolt arm swings right
                    return x >= edge - 3f && x <= edge + 5f;
                }
                float edge2 = y * 0.7f + 8f; // top bolt arm swings left
                return x >= edge2 - 2f && x <= edge2 + 6f;
            });
        }

        /// <summary>
        /// Copies up to 16 participants into standingsBuffer, sorts them by score, finds the local
        /// player's rank, then draws a board of the top four rows in the bottom-right corner.
        /// </summary>
        void DrawStandings(MatchSession session)
        {
            // The cap of 16 bounds both the buffer writes and the loops below; participants past
            // index 15 are not ranked.
            int count = Mathf.Min(session.Participants.Count, 16);
            if (count == 0) return;
            // -1 stands for no carrier, so no entry is marked unless a participant id equals it.
            int carrier = session.CarrierId ?? -1;
            for (int i = 0; i < count; i++)
            {
                Participant p = session.Participants[i];
                standingsBuffer[i] = new StandingEntry
                {
                    Id = p.ParticipantId,
                    TeamId = p.TeamId,
                    Score = session.ScoreFor(p.ParticipantId),
                    IsCarrier = p.ParticipantId == carrier
                };
            }
            // Selection sort, descending — allocation-free.
            for (int i = 0; i < count - 1; i++)
                for (int j = i + 1; j < count; j++)
                    if (standingsBuffer[j].Score > standingsBuffer[i].Score)
                    {
                        StandingEntry swap = standingsBuffer[i];
                        standingsBuffer[i] = standingsBuffer[j];
                        standingsBuffer[j] = swap;
                    }

            // rank stays 1 when the local player is not among the ranked entries.
            int rank = 1;
            for (int i = 0; i < count; i++)
            {
                if (standingsBuffer[i].Id != LocalPlayer) continue;
                rank = i + 1;
                break;
            }

            const int rows = 4; // top 4, or fewer
            int shown = Mathf.Min(count, rows);
            const float RowHeight = 26f;
            // Board height grows 24 px per shown row above a 36 px header; the board sits 24 px
            // from the right edge and 180 px above the bottom.
            float height = 36f + shown * 24f;
            float width = 260f;
            float x = screenWidth - width - 24f;
            float y = screenHeight - height - 180f;
            Rect board = new Rect(x, y, width, height);
            Panel(board, session.Phase == MatchPhase.SuddenDeath ? NeonMagenta : NeonCyan, 0.9f, true);

            bool team = session.Rules.TeamPlay;
            // The key packs every input of the header text. rank*100 + count stays below 1,700
            // with both at most 16, so the 50,000 and 100,000 flags never collide: rank 3 of 8 in
            // team sudden death gives 150,308.
            int standingsKey = rank * 100 + count + (session.Phase == MatchPhase.SuddenDeath ? 50000 : 0) + (team ? 100000 : 0);
            // The localized header is formatted again only when Stale reports a new key; otherwise
            // the cached Text is reused.
            if (standingsHeaderLine.Stale(standingsKey))
            {
                standingsHeaderLine.Set(session.Phase == MatchPhase.SuddenDeath
                    ? Loc.T("RACE POSITIONS · OVERTIME")
                    : team
                        ? Loc.F("TEAM STANDINGS   P{0} / {1}", rank, count)
                        : Loc.F("RACE POSITIONS   P{0} / {1}", rank, count));
            }
            Shadowed(new Rect(x + 14f, y + 8f, 232f, 16f), standingsHeaderLine.Text, telemetryCardHeader,
                session.Phase == MatchPhase.SuddenDeath ? NeonMagenta : NeonCyan, 1f, 1f);

            float rowTop = y + 28f;
            // The buffer is sorted, so index 0 holds the highest score, and count is at least 1
            // here because of the early return.
            int leaderScore = standingsBuffer[0].Score;
            for (int i = 0; i < shown; i++)
            {
                StandingEntry entry = standingsBuffer[i];
                bool mine = entry.Id == LocalPlayer;
                Rect row = new Rect(x + 8f, rowTop, MapSize, 23f);
                // Only the local player's row is highlighted; if they rank below fourth, only the
                // header shows their position.
                if (mine) GUI.Box(row, GUIContent.none, activeRowStyle);

                string posStr = (i + 1).ToString();
                Shadowed(new Rect(row.x + 6f, row.y + 3f, 20f, 16f), posStr, standingsRank, mine ? NeonCyanGlow : SoftColor, 0.95f, 1f);

                string rowName = Name(entry.Id);
                string teamTag = team ? " [" + TeamLetter(entry.TeamId) + "]" : "";
                Color nameCol = mine ? Color.white : arena.ColorOf(entry.Id);
                // Carrier entries are prefixed with a flag wrapped in rich-text colour markup.
                string carrierMark = entry.IsCarrier ? "<color=#00F0FF>⚑ </color>" : "";
                Shadowed(new Rect(row.x + 30f, row.y + 3f, 130f, 16f), carrierMark + rowName + teamTag, standingsName, nameCol, 1f, 1f);

                // The lead row shows its caps; rows below show their deficit, or their own
                // caps when level with the leader.
                string winCol;
                if (i == 0)
                    winCol = Loc.F("{0} CAPS", entry.Score);
                else
                {
                    // A leader on 5 and this row on 3 give gap 2, which the plural pattern renders
                    // as -2 CAPS.
                    int gap = leaderScore - entry.Score;
                    winCol = gap > 0 ? Loc.F("-{0, plural, one {# CAP} other {# CAPS}}", gap) : Loc.F("{0} CAPS", entry.Score);
                }
                Shadowed(new Rect(row.xMax - 74f, row.y + 3f, 66f, 16f), winCol, standingsScore, mine ? NeonCyanGlow : SoftColor, 0.95f, 1f);

                rowTop += RowHeight;
            }
        }

        /// <summary>
        /// Draws a 220x120 panel in the top-right corner: the objective label, a 16-cell arc filled
        /// by nearness to the target, the goal glyph, a pointer toward the target, the distance
        /// text and a status line.
        /// </summary>
        void DrawTopRightDropZoneGauge(MatchSession session)
        {
            float x = screenWidth - 220f - 20f;
            Rect board = new Rect(x, 16f, 220f, 120f);
            Panel(board, NeonCyan, 0.9f, true);

            // With two drop zones, the label names A when goalPosition equals arena.Destination
            // and B otherwise.
            string label = goal == Goal.Deliver
                ? (arena.HasSecondaryDestination
                    ? (goalPosition == arena.Destination ? Loc.T("DROP ZONE A") : Loc.T("DROP ZONE B"))
                    : Loc.T("DISTANCE TO DROP ZONE"))
                : goal == Goal.Flag
                    ? Loc.T("DISTANCE TO FLAG")
                    : goal == Goal.Chase
                        ? Loc.T("DISTANCE TO CARRIER")
                        : Loc.T("OBJECTIVE TARGET");
            Shadowed(new Rect(x + 12f, 24f, 196f, 16f), label, telemetryCardHeader, NeonCyan, 1f, 1f);

            // Speedometer over an arc centered inside the panel.
            Vector2 speedPivot = new Vector2(x + 44f, 78f);

            // Nearness fill is 1 at distance 0 and 0 at 1200 or more, and also 0 when
            // routeDistance is negative; 300 gives 0.75.
            float fill = routeDistance >= 0f ? 1f - Mathf.Clamp01(routeDistance / 1200f) : 0f;
            for (int i = 0; i < 16; i++)
            {
                float t = i / 16f;
                // A cell is lit when its start fraction i/16 is at most fill, so 0.75 lights cells
                // 0 to 12, and cell 0 stays lit even at fill 0.
                bool on = t <= fill;
                // Cells sweep from -120 to 105 degrees around speedPivot. Each is a 4x6 rect 26 px
                // above the pivot before rotation, so 0 degrees is straight up.
                float degrees = Mathf.Lerp(-120f, 120f, t);
                Color cell = on ? NeonCyan : new Color(NeonCyan.r, NeonCyan.g, NeonCyan.b, 0.12f);
                RotatedAround(new Rect(speedPivot.x - 2f, speedPivot.y - 26f, 4f, 6f), speedPivot, degrees, cell);
            }

            // Goal glyph inside the speed circle.
            Texture2D icon = goal == Goal.Deliver ? diamond : flagIcon;
            // RotatedAround left GUI.color at the last cell's colour; it is overwritten here and
            // reset to white after the icon.
            GUI.color = GoalColor(goal);
            if (icon != null) GUI.DrawTexture(new Rect(speedPivot.x - 10f, speedPivot.y - 10f, 20f, 20f), icon);
            GUI.color = Color.white;

            // The pointer needs a live local vehicle at index LocalPlayer and an objective other
            // than None.
            if (arena.Vehicles != null && arena.Vehicles.Count > LocalPlayer && arena.Vehicles[LocalPlayer] != null && goal != Goal.None)
            {
                // A zero goalPosition counts as no target and draws no pointer.
                if (goalPosition != default)
                {
                    Transform me = arena.Vehicles[LocalPlayer].transform;
                    Vector3 toTarget = goalPosition - me.position;
                    // Flattening to the ground plane makes the angle a pure heading, and the
                    // sqrMagnitude test skips targets within 2 units horizontally.
                    toTarget.y = 0f;
                    if (toTarget.sqrMagnitude > 4f)
                    {
                        // SignedAngle about up is positive to the right of forward. Sin and cos
                        // place the tip 34 px from the pivot, so 90 degrees lands directly right
                        // and 0 directly up, matching the cell sweep.
                        float angle = Vector3.SignedAngle(me.forward, toTarget, Vector3.up);
                        float rad = angle * Mathf.Deg2Rad;
                        Vector2 tip = new Vector2(speedPivot.x + Mathf.Sin(rad) * 34f, speedPivot.y - Mathf.Cos(rad) * 34f);
                        if (arrow != null)
                            DrawRotated(new Rect(tip.x - 5f, tip.y - 5f, 10f, 10f), arrow, angle, NeonCyanGlow);
                    }
                }
            }

            string route = RouteText();
            if (string.IsNullOrEmpty(route)) route = "—";
            // The distance line is set only when DistanceKey yields a new key, and it is stored
            // upper-cased.
            int distKey = DistanceKey(routeDistance);
            if (distValLine.Stale(distKey)) distValLine.Set(route.ToUpperInvariant());
            Shadowed(new Rect(x + 78f, 54f, 136f, 34f), distValLine.Text, telemetryBigVal, Color.white, 1f, 2f);

            string status;
            Color statusColour = SoftColor;
            if (goal == Goal.Deliver)
            {
                // Arming countdown while delivery isn't armed yet, "ARMED" once it is.
                if (!session.DeliveryArmed)
                {
                    status = ArmingLine(session);
                    statusColour = TokyoAmber;
                }
                else
                {
                    status = Loc.T("DELIVERY ARMED");
                    statusColour = ZoneColor;
                }
            }
            else if (goal == Goal.Flag)
            {
                status = session.Flag == FlagPhase.Dropped ? Loc.T("FLAG DROPPED") : Loc.T("RACE TO FLAG");
                statusColour = FlagColor;
            }
            else if (goal == Goal.Chase)
            {
                status = Loc.T("INTERCEPT CARRIER");
                statusColour = LossColor;
            }
            else if (goal == Goal.Protect)
            {
                status = Loc.T("PROTECT CARRIER");
                statusColour = ZoneColor;
            }
            else
            {
                status = session.Phase == MatchPhase.SuddenDeath ? Loc.T("NEXT SCORE WINS") : Loc.T("STAND BY");
            }
            // The status line is keyed by the string's hash, so Set is called only when that hash
            // changes.
            int subKey = status.GetHashCode();
            if (distSubLine.Stale(subKey)) distSubLine.Set(status);
            Shadowed(new Rect(x + 12f, 114f, 196f, 16f), distSubLine.Text, telemetrySub, statusColour, 0.95f, 1f);
        }

        // --- Pause menu (a calm tab: resume, rules, settings) ---

        static bool IsLevel(PauseMenu.Item item)
        {
            return item == PauseMenu.Item.Sound || item == PauseMenu.Item.EffectsLevel
                || item == PauseMenu.Item.MusicLevel || item == PauseMenu.Item.AmbientLevel;
        }

        /// <summary>Changes the three sound bands; the chime confirms the change.</summary>
        static void StepLevel(string key, int step)
        {
            // Reads the stored level with a default of 4, steps it with VolumeStep, stores it
            // back, then calls ApplyVolume so the new value is applied.
            Preferences.Set(key, VolumeStep(Preferences.Number(key, 4), step));
            ApplyVolume();
        }

        void StepMusic(int step)
        {
            // Music has its own on flag; while it is off the step starts from 0, so stepping from
            // off gives VolumeStep(0, step).
            int before = musicOn ? Preferences.Number("Cyviro.MusicVolume", 3) : 0;
            int now = VolumeStep(before, step);
            // A result of 0 turns music off but leaves the stored MusicVolume as it was; only a
            // positive result is written.
            musicOn = now > 0;
            Preferences.Set("Cyviro.Music", musicOn);
            if (musicOn) Preferences.Set("Cyviro.MusicVolume", now);
        }

        /// <summary>
        /// Each level is 25%, so the default level 3 shows as 75%.
        /// </summary>
        string MusicLevel => musicOn ? $"{Preferences.Number("Cyviro.MusicVolume", 3) * 25}%" : Loc.T("off");

        /// <summary>
        /// Other bands default to level 4 and show 100%; zero or below shows off.
        /// </summary>
        static string LevelOf(string key) => Preferences.Number(key, 4) <= 0 ? Loc.T("off") : $"{Preferences.Number(key, 4) * 25}%";

        /// <summary>Cycles high → mid → low every palette-bearing element, then repaints the pieces coded outside UI Toolkit.</summary>
        void StepContrast(int direction)
        {
            // Adding 3 before the modulo keeps the index in 0..2 for directions down to -3;
            // stepping -1 from 0 gives 2.
            ContrastLevel.Now = (ContrastLevel.Now + direction + 3) % 3;
            // Every registered themed element is repainted, then the arena applies the same level
            // to what it draws itself.
            foreach (VisualElement element in themed)
                ContrastOn(element);
            arena.ApplyContrast();
        }

        /// <summary>Cycles ambient occlusion through its three settings.</summary>
        static void StepOcclusion(int direction)
        {
            int levels = 3;
            // Same wrap over three values through the enum's integer value: from 0 with direction
            // -1 the result is 2.
            ScreenEffects.AmbientOcclusion = (ScreenEffects.Occlusion)(((int)ScreenEffects.AmbientOcclusion + direction + levels) % levels);
        }

        void StepDifficulty(int direction)
        {
            // Wraps over BotDriver.Levels and persists the new index under Cyviro.Difficulty.
            int next = ((int)BotDriver.Difficulty + direction + BotDriver.Levels) % BotDriver.Levels;
            BotDriver.Difficulty = (BotDriver.Level)next;
            Preferences.Set("Cyviro.Difficulty", next);
        }

        /// <summary>Off → Low → Med → High. The on/off switch and the level are separate
        /// settings so Off remembers the level before it.</summary>
        void StepTraffic(int direction)
        {
            // Traffic maps to 0 for off and 1 to 3 for levels; while off, the stored level is kept
            // but choice starts from 0.
            int choice = PrototypeArena.TrafficOn ? PrototypeArena.TrafficLevel : 0;
            // Adding 3 + 1 is adding 4, which keeps the sum non-negative before modulo 4: from
            // off, +1 gives 1 and -1 gives 3.
            choice = (choice + direction + 3 + 1) % 4;
            // Turning off leaves TrafficLevel and its preference untouched, so the stored level
            // stays as it was while traffic is off.
            PrototypeArena.TrafficOn = choice > 0;
            if (choice > 0)
            {
                PrototypeArena.TrafficLevel = choice;
                Preferences.Set("Cyviro.TrafficLevel", choice);
            }

            // A live traffic system is switched and given the vehicle limit for the current level,
            // and the menu is then refreshed to show the new choice.
            if (arena.Traffic != null)
            {
                arena.Traffic.SetOn(PrototypeArena.TrafficOn);
                arena.Traffic.SetLimit(arena.TrafficCount(PrototypeArena.TrafficLevel));
            }

            menu.Refresh();
        }

        // --- Street awareness ---

        void InitializeStreets()
        {
            if (arena != null)
            {
                // A new tracker is built when none exists or the arena data object has changed,
                // and the callout's width cache key is cleared with it.
                if (streetTracker == null || arena.Arena != currentArenaData)
                {
                    currentArenaData = arena.Arena;
                    streetTracker = new StreetTracker(arena.Arena, arena.MapBounds);
                    cachedEntranceStreet = "";
                }
            }
        }

        void UpdateStreetTracker()
        {
            // Rebuilds first if the arena data changed since the tracker was made.
            if (streetTracker == null || (arena != null && arena.Arena != currentArenaData))
                InitializeStreets();
            // Returns early when there is no tracker or when the local vehicle index is out of
            // range, or when the vehicle entry at that index is null or destroyed.
            if (streetTracker == null || arena.Vehicles == null || arena.Vehicles.Count <= LocalPlayer
                || arena.Vehicles[LocalPlayer] == null)
                return;
            Transform me = arena.Vehicles[LocalPlayer].transform;
            // Passes position, heading, scaled frame time and unscaled time; the callout's timing
            // below reads the same unscaled clock.
            streetTracker.Update(me.position, me.forward, Time.deltaTime, Time.unscaledTime);
        }

        void DrawMinimapStreetPill()
        {
            if (streetTracker == null) return;
            // A fixed 252x24 pill holds the compass heading in its first 28 px and the tracker's
            // nav line in the rest.
            Rect rect = new Rect(16f, 329f, 252f, 24f);
            Pill(rect, NeonCyan, 0.88f);
            Shadowed(new Rect(rect.x + 8f, rect.y + 2f, 28f, 20f), streetTracker.CompassHeading, streetCompass, NeonCyan, 0.95f, 1f);
            Shadowed(new Rect(rect.x + 38f, rect.y + 3f, rect.width - 44f, 18f), streetTracker.NavLine, streetPill, Color.white, 0.92f, 1f);
        }

        void DrawStreetEntranceCallout()
        {
            // The callout shows for 2.8 s after a street entrance and is hidden while paused.
            if (streetTracker == null || !streetTracker.JustEntered(Time.unscaledTime, 2.8f) || paused) return;
            float age = streetTracker.EntranceAge(Time.unscaledTime);
            // Fades in over the first 0.25 s, holds, then fades out over the last 0.55 s; age 0.1
            // gives 0.4 and age 2.5 gives about 0.55.
            float life = age < 0.25f ? age / 0.25f : (age > 2.8f - 0.55f ? (2.8f - age) / 0.55f : 1f);
            life = Mathf.Clamp01(life);
            // The box starts 10 px lower and slides up into place by 0.22 s; at age 0.11 it is 5
            // px low.
            float slide = age < 0.22f ? (1f - age / 0.22f) * 10f : 0f;

            // Text is measured only when the street changes, and the wider of title and subtitle
            // sets the content width.
            if (cachedEntranceStreet != streetTracker.UpperStreet)
            {
                cachedEntranceStreet = streetTracker.UpperStreet;
                measure.text = streetTracker.UpperStreet;
                float cTitle = streetTitle.CalcSize(measure).x;
                measure.text = streetTracker.UpperSubtitle;
                float cSub = streetSub.CalcSize(measure).x;
                cachedBoxContentWidth = Mathf.Max(cTitle, cSub);
            }

            // The 84 px adds room for the icon column and margins. The box is at least 380 px wide
            // and at most 40 px narrower than the screen, centred horizontally and 84 px above the
            // bottom.
            float boxW = Mathf.Clamp(cachedBoxContentWidth + 84f, 380f, screenWidth - 40f);
            float boxX = (screenWidth - boxW) * 0.5f;
            float boxY = screenHeight - 84f + slide;
            Rect rect = new Rect(boxX, boxY, boxW, 52f);
            Pill(rect, null, life * 0.94f);
            Rect ico = new Rect(rect.x + 12f, rect.y + 11f, 44f, 30f);
            // A faint square at 12% of the fade sits behind the compass heading, and GUI.color is
            // reset right after.
            GUI.color = new Color(1f, 1f, 1f, life * 0.12f);
            GUI.DrawTexture(ico, Texture2D.whiteTexture);
            GUI.color = Color.white;
            Shadowed(ico, streetTracker.CompassHeading, streetCompass, MapColours.You, life, 1f);
            Shadowed(new Rect(rect.x + 64f, rect.y + 6f, rect.width - 74f, 22f), streetTracker.UpperStreet, streetTitle, Color.white, life, MapEase);
            // The subtitle fades to 85% of the title's strength.
            Shadowed(new Rect(rect.x + 64f, rect.y + 28f, rect.width - 74f, 18f), streetTracker.UpperSubtitle, streetSub, CyberMuted, life * 0.85f, 1f);
        }
    }
}
