using System;
using System.Linq;
using Cyviro.Core;
using Cyviro.Net;
using Cyviro.World;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Cyviro
{
    public sealed partial class PrototypeHud : MonoBehaviour
    {
        /// <summary>
        /// Draws the radar: the streets, the objectives, the pickups, the
        /// horde and every car, with the local car marked on top.
        /// </summary>
        private void DrawMap()
        {
            if (arena == null || arena.Vehicles == null || arena.Vehicles.Count <= LocalPlayer || arena.Vehicles[LocalPlayer] == null)
            {
                return;
            }

            if (hudViewController != null && !hudViewController.IsVisible)
            {
                return;
            }

            Rect rect = new Rect(30f, 30f, MapSize, MapSize);
            Rect radarFrame = default;
            bool hasRadarFrame = hudViewController != null
                && hudViewController.IsVisible
                && hudViewController.TryGetScreenRect("radar-display-frame", out radarFrame);
            if (hasRadarFrame)
            {
                // The radar fills the largest square that fits the frame, in HUD points, less 16
                // on the side to sit inside the frame's border.
                float side = Mathf.Min(radarFrame.width, radarFrame.height) / hudScale - 16f;
                rect = new Rect(
                    radarFrame.center.x / hudScale - side / 2f,
                    radarFrame.center.y / hudScale - side / 2f,
                    side,
                    side);
            }

            MinimapColours colours = MapColours;
            if (!hasRadarFrame)
            {
                GUI.color = colours.Panel;
                GUI.DrawTexture(new Rect(rect.x - 8f, rect.y - 8f, rect.width + 16f, rect.height + 16f), Texture2D.whiteTexture);
            }

            Transform own = arena.Vehicles[LocalPlayer].transform;
            // The island's square outline is fixed, so the view uses the same
            // square - the play surface exactly fills it.
            Rect area = arena.MapBounds;
            // Heading-up range follows speed but never exceeds the island's longest side. North-up
            // always shows the whole island.
            MinimapView map = headingUp
                ? MinimapView.HeadingUp(
                    own.position,
                    arena.ChaseCamera != null ? arena.ChaseCamera.Heading : Vector3.forward,
                    Mathf.Min(AutoMetres(arena.Vehicles[LocalPlayer].Motor), Mathf.Max(area.width, area.height)))
                : MinimapView.NorthUp(area);
            DrawStreets(map, rect);

            if (!hasRadarFrame)
            {
                // The district's name, under the map.
                Shadowed(
                    new Rect(rect.x - 15f, rect.yMax + 8f + 6f, rect.width + 30f, 22f),
                    title,
                    radarDistrictStyle,
                    colours.Frame,
                    0.95f,
                    1.2f);
            }

            if (arena.Wrecking != null && arena.DestinationRevealed && arena.Session.InPlay)
            {
                // The crusher's closing edge, marked where it is.
                if (arena.LastCar || arena.Throwdown)
                {
                    // The ring is only drawn where its dots fall inside the view. Dots past the
                    // rim are dropped rather than pinned.
                    MapRing(map, rect, arena.Destination, arena.ClosingRadius, PrototypeArena.ClosingColor, 72, 2.5f);
                }

                // Wrecking's hot zone is a place you can be in - its rim shows where.
                if (!arena.Throwdown)
                {
                    MapRing(map, rect, arena.Destination, ControlsSeconds, HotZoneColor, 24, 2f);
                }
            }

            if (arena.DestinationRevealed && arena.Session.InPlay && !arena.Throwdown)
            {
                // The destination is pinned so it stays visible at the rim when it is out of
                // range. It is labelled "A" only when a second destination exists.
                Marker(Pin(map, arena.Destination, true), rect, arena.Wrecking != null ? HotZoneColor : arena.Racing != null ? PrototypeArena.RaceColor : ZoneColor, arena.HasSecondaryDestination ? "A" : null, 11f);
                if (arena.HasSecondaryDestination)
                {
                    Marker(Pin(map, arena.DestinationSecondary, true), rect, new Color(0.35f, 0.85f, 1f), "B", 11f);
                }
            }

            Nullable<int> carrier = arena.Session.CarrierId;
            // The loose flag, while nobody carries it and the mode is not a race.
            if (carrier == null && arena.Session.InPlay && arena.Wrecking == null && !arena.Session.Rules.Races)
            {
                float twinkle = 1f + 0.12f * Mathf.Sin(Time.unscaledTime * 6f);
                Marker(Pin(map, arena.FlagPosition, true), rect, FlagColor, null, 11f * twinkle, diamond);
            }

            if (arena.Pickups != null)
            {
                for (int i = 0; i < arena.Pickups.Pickups.Count; i++)
                {
                    Pickup pickup = arena.Pickups.Pickups[i];
                    // Pickups that are taken, or that lie beyond the rim, are hidden rather than
                    // pinned.
                    Nullable<Vector2> t = pickup.Available ? Pin(map, arena.NodePosition(pickup.Node), false) : null;
                    if (t != null)
                    {
                        Vector2 point = Place(t.Value, rect);
                        GUI.color = arena.EntryFor(pickup.PowerUp)?.Color ?? Color.white;
                        GUI.DrawTexture(new Rect(point.x - 2.5f, point.y - 2.5f, 5f, 5f), glowDot != null ? (Texture)glowDot : Texture2D.whiteTexture);
                    }
                }
            }

            // The horde: each walker in reach as a dot, and the boss pinned
            // to the map's edge when it is out of reach.
            if (arena.Hunting != null && arena.Horde != null)
            {
                foreach (Walker walker in arena.Horde.Walkers)
                {
                    if (walker.Alive && walker.State != WalkerState.Latched && walker.Kind != WalkerKind.Behemoth)
                    {
                        Nullable<Vector2> m = Pin(map, new Vector3(walker.X, walker.Height, walker.Z), false);
                        if (m != null)
                        {
                            Vector2 point = Place(m.Value, rect);
                            bool big = walker.Kind == WalkerKind.Brute || walker.Kind == WalkerKind.Bomber;
                            GUI.color = walker.Kind == WalkerKind.Bomber
                                ? new Color(1f, FlashSeconds, 0.08f)
                                : walker.State == WalkerState.Rushing
                                    ? new Color(1f, 0.2f, PopupStack)
                                : walker.Kind == WalkerKind.Brute
                                    ? new Color(1f, 0.72f, 0f)
                                    : new Color(FlashSeconds, 1f, 0.35f, 0.85f);
                            float size = big ? 4.5f : 3f;
                            GUI.DrawTexture(new Rect(point.x - size / 2f, point.y - size / 2f, size, size), Texture2D.whiteTexture);
                        }
                    }
                }

                int boss = arena.Horde.Boss;
                // A negative Boss index means there is no boss. Pinning in this case places the
                // boss at the edge even when it is far off.
                Nullable<Vector2> n = boss < 0
                    ? null
                    : Pin(map, new Vector3(arena.Horde.Walkers[boss].X, 0f, arena.Horde.Walkers[boss].Z), true);
                if (n != null)
                {
                    Vector2 point = Place(n.Value, rect);
                    float size = 13f * (1f + 0.15f * Mathf.Sin(Time.unscaledTime * 6f));
                    GUI.color = new Color(1f, 0.16f, 0.52f);
                    GUI.DrawTexture(new Rect(point.x - size / 2f, point.y - size / 2f, size, size), glowDot != null ? (Texture)glowDot : Texture2D.whiteTexture);
                }
            }

            // Every other active car.
            for (int i = 0; i < arena.Vehicles.Count; i++)
            {
                VehicleActor vehicle = arena.Vehicles[i];
                // The local car is skipped here and drawn last, so it sits on top of every other
                // marker.
                if (vehicle.ParticipantId != LocalPlayer && vehicle.gameObject.activeInHierarchy)
                {
                    // The carrier is read again for each car.
                    carrier = arena.Session.CarrierId;
                    bool holding = carrier == vehicle.ParticipantId;
                    bool teammate = arena.Session.AreTeammates(LocalPlayer, vehicle.ParticipantId);
                    // A teammate shows where it really is; a rival shows
                    // where it is seen.
                    Transform car = teammate ? vehicle.transform : arena.SeenTransform(vehicle);
                    // Only the flag carrier is pinned to the rim. Other cars out of range
                    // disappear.
                    Nullable<Vector2> p = Pin(map, car.position, holding);
                    if (p != null)
                    {
                        Color being = holding ? teammate ? new Color(0.2f, 0.95f, 1f) : FlagColor : arena.ColorOf(vehicle.ParticipantId);
                        Vector2 at = Place(p.Value, rect);
                        // Arrows turn relative to the map heading, so in heading-up mode the local
                        // car always points straight up.
                        Arrow(at, holding ? 14f * (1f + 0.1f * Mathf.Sin(Time.unscaledTime * 9f)) : 10f, MinimapView.HeadingOf(car.forward) - map.Heading, being);
                        // A teammate gets a white dot on its arrow.
                        if (teammate && glowDot != null)
                        {
                            GUI.color = Color.white;
                            GUI.DrawTexture(new Rect(at.x - 2.5f, at.y - 2.5f, 5f, 5f), glowDot);
                        }
                    }
                }
            }

            carrier = arena.Session.CarrierId;
            Color local = carrier == LocalPlayer ? FlagColor : colours.You;
            Vector2 self = Place(map.ToMap(own.position), rect);
            if (glowDot != null)
            {
                GUI.color = new Color(local.r, local.g, local.b, 0.32f);
                GUI.DrawTexture(new Rect(self.x - 17f, self.y - 17f, 34f, 34f), glowDot);
            }

            Arrow(self, 17f, MinimapView.HeadingOf(own.forward) - map.Heading, local);
            if (headingUp)
            {
                // The compass: with the map turning under you, north is
                // marked at the map's rim.
                Vector2 marker = Place(new Vector2(0.5f, 0.5f) + map.North * 0.46f, rect);
                Shadowed(
                    new Rect(marker.x - 9f, marker.y - 9f, 18f, 18f),
                    Loc.C("compass", "N"),
                    telemetrySub,
                    colours.Frame,
                    1f,
                    1f);
            }

            GUI.color = Color.white;
        }

        /// <summary>
        /// Auto radar awareness: the radar picks its own range from how
        /// fast you're going - close in when you're crawling, far out at
        /// top speed - easing between, never snapping.
        /// </summary>
        private float AutoMetres(VehicleMotor motor)
        {
            if (Event.current.type == EventType.Repaint)
            {
                // Speed is a fraction of top speed: reversing counts by its magnitude, and the
                // divisor is at least 1 so zero tuning cannot divide by zero.
                float ratio = Mathf.Clamp01(Mathf.Abs(motor.Speed) / Mathf.Max(1f, motor.Tuning.TopSpeed));
                // Smoothstep flattens both ends, so small speed changes near a standstill or near
                // top speed barely move the range. For example, a ratio of 0.5 gives 0.5, and 0.1
                // gives 0.028.
                float smooth = ratio * ratio * (3f - 2f * ratio);
                float wanted = Mathf.Lerp(AutoNear, AutoFar, smooth);
                // This is a frame-rate independent ease. Each second closes about 78% of the gap
                // (1 - e^-1.5). It runs only on the repaint pass, so the layout and input passes
                // of the same frame don't ease it again.
                autoMetres = Mathf.Lerp(autoMetres, wanted, 1f - Mathf.Exp(-1.5f * Time.unscaledDeltaTime));
            }

            return autoMetres;
        }

        /// <summary>The current district's radar palette.</summary>
        private MinimapColours MapColours => arena.Look != null ? arena.Look.Minimap : MinimapColours.Default;

        /// <summary>
        /// Where a world point sits on the radar: plain for things near
        /// enough to be real, or pinned to the radar's edge (pass
        /// pinned = false to hide things beyond reach instead).
        /// </summary>
        private static Nullable<Vector2> Pin(MinimapView view, Vector3 world, bool pinned)
        {
            Vector2 point = view.ToMap(world);
            // Points within 3% of the radar's border count as outside, so a marker never sits half
            // cut off by the rim.
            if (MinimapView.Inside(point, 0.03f))
            {
                return point;
            }

            return pinned ? view.ClampToEdge(point, 0.03f) : (Nullable<Vector2>)null;
        }

        /// <summary>
        /// A dotted circle around a world point, in the world's own reach.
        /// </summary>
        private static void MapRing(MinimapView map, Rect rect, Vector3 centre, float radius, Color color, int dots, float size)
        {
            GUI.color = color;
            for (int i = 0; i < dots; i++)
            {
                float angle = i * Mathf.PI * 2f / dots;
                Vector3 world = centre + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
                Nullable<Vector2> point = Pin(map, world, false);
                if (point != null)
                {
                    Vector2 at = Place(point.Value, rect);
                    GUI.DrawTexture(new Rect(at.x - size / 2f, at.y - size / 2f, size, size), Texture2D.whiteTexture);
                }
            }

            GUI.color = Color.white;
        }

        /// <summary>Where a map texel point lands on the radar widget.</summary>
        private static Vector2 Place(Vector2 mapPoint, Rect rect)
        {
            return new Vector2(rect.x + mapPoint.x * rect.width, rect.y + mapPoint.y * rect.height);
        }

        /// <summary>
        /// Draws the island's street lines into the streets layer from the
        /// walk graph - one rasteriser, no hand lists in two coordinate
        /// systems.
        /// </summary>
        private void BuildStreets()
        {
            Texture2D Make(string name)
            {
                Texture2D made = new Texture2D(MapPixels, MapPixels, TextureFormat.RGBA32, true)
                {
                    filterMode = FilterMode.Trilinear,
                    wrapMode = TextureWrapMode.Clamp,
                    anisoLevel = 2,
                    name = name,
                };
                return made;
            }

            // A rebuilt map (district switched) drops its two textures and
            // their material - they belong to the old grid.
            DestroyMap();
            mapLook = arena.Look;
            mapRace = arena.Racing?.Route;

            // The map is a CAMERA - the island's square, seen straight down -
            // and this is its photograph.
            Rect area = arena.MapBounds;
            // The photographed square is 4% larger than the island's longest side, so streets at
            // the rim keep a margin. For example, a 500 m side gives mapSide = 520 m, and each of
            // the 1024 texels covers about 0.51 m.
            mapSide = Mathf.Max(area.width, area.height) * 1.04f;
            mapCorner = area.center - Vector2.one * mapSide / 2f;
            mapStreets = Make("Minimap streets");
            mapRoute = Make("Minimap route");
            mapPixels = new Color32[1024 * 1024];
            Color32 colour = MapColours.Streets;
            System.Collections.ObjectModel.ReadOnlyCollection<RoadEdge> graphEdges = arena.Graph.Edges;
            for (int i = 0; i < graphEdges.Count; i++)
            {
                // Each street is stored once in each direction, so only one direction is drawn;
                // drawing both would cost twice the time for the same pixels.
                if (graphEdges[i].From < graphEdges[i].To)
                {
                    Line(Texel(arena.NodePosition(graphEdges[i].From)), Texel(arena.NodePosition(graphEdges[i].To)), colour, 1.2f);
                }
            }

            if (arena.Racing != null)
            {
                RaceRoute race = arena.Racing.Route;
                Color32 racing = new Color(PrototypeArena.RaceColor.r, PrototypeArena.RaceColor.g, PrototypeArena.RaceColor.b, 0.62f);
                for (int i = 1; i < race.Nodes.Length; i++)
                {
                    Line(Texel(arena.NodePosition(race.Nodes[i - 1])), Texel(arena.NodePosition(race.Nodes[i])), racing, 1.7f);
                }

                for (int i = 0; i < race.Checkpoints.Length; i++)
                {
                    Vector2 texel = Texel(arena.NodePosition(race.Nodes[race.Checkpoints[i]]));
                    bool finish = i == race.Checkpoints.Length - 1;
                    // A zero-length line stamps a round dot at the checkpoint. The last checkpoint
                    // is the finish and gets its own colour and a larger dot.
                    Line(texel, texel, finish ? (Color32)PrototypeArena.FinishColor : new Color32((byte)255, (byte)255, (byte)255, (byte)230), finish ? 4.5f : 3f);
                }
            }

            mapStreets.SetPixels32(mapPixels);
            mapStreets.Apply(true, false);
            // The streets are already uploaded, so the same buffer is wiped and reused as the
            // empty route layer; RefreshRoute later draws into this buffer with nothing else to
            // erase.
            Array.Clear(mapPixels, 0, mapPixels.Length);
            mapRoute.SetPixels32(mapPixels);
            mapRoute.Apply(true, false);
            Shader shader = Resources.Load<Shader>("Shaders/Minimap");
            if (shader != null)
            {
                mapMaterial = new Material(shader) { name = "Minimap" };
            }

            // Forces RefreshRoute to redraw on the next call, since the route layer was just
            // cleared whatever the current routeVersion is.
            drawnRouteVersion = -1;
        }

        /// <summary>Drops the captured layers.</summary>
        private void DestroyMap()
        {
            if (mapStreets != null)
            {
                Destroy(mapStreets);
            }

            if (mapRoute != null)
            {
                Destroy(mapRoute);
            }

            if (mapMaterial != null)
            {
                Destroy(mapMaterial);
            }
        }

        /// <summary>A world position as a pixel on the captured layers.</summary>
        private Vector2 Texel(Vector3 world)
        {
            // World x and z map straight to texels across mapSide. The island's own corner lands
            // about 2% in, at about 20 texels for a 1024 layer.
            return new Vector2((world.x - mapCorner.x) / mapSide * 1024f, (world.z - mapCorner.y) / mapSide * 1024f);
        }

        /// <summary>
        /// Redraws the route layer when the route has changed since it was
        /// last drawn.
        /// </summary>
        private void RefreshRoute()
        {
            if (routeVersion == drawnRouteVersion)
            {
                return;
            }

            using ProfilerMarker.AutoScope scope = MinimapMarker.Auto();
            drawnRouteVersion = routeVersion;

            // Clear just where the last route was drawn - the route is a thin
            // line, so its box is a few percent of the layer.
            for (int clear = routeBox.yMin; clear < routeBox.yMax; clear++)
            {
                // Each row of the route box is cleared in place: index = row * MapPixels + xMin,
                // for width texels. Only that box is wiped, so every other texel still holds
                // whatever the route layer last drew.
                Array.Clear(mapPixels, clear * MapPixels + routeBox.xMin, routeBox.width);
            }

            // An empty box means the next refresh clears nothing; it stays empty when the route
            // has fewer than two nodes.
            routeBox = new RectInt();
            if (route.Length > 1)
            {
                Color32 racing = routeColor;
                Vector2 lo = Vector2.one * 1024f;
                Vector2 hi = Vector2.zero;
                for (int i = 1; i < route.Length; i++)
                {
                    Vector2 from = Texel(arena.NodePosition(route[i - 1]));
                    Vector2 to = Texel(arena.NodePosition(route[i]));
                    Line(from, to, racing, 2.2f);
                    lo = Vector2.Min(lo, Vector2.Min(from, to));
                    hi = Vector2.Max(hi, Vector2.Max(from, to));
                }

                // The box is padded past the drawn line's reach (a 2.2 radius gives a three-texel
                // extent) and clamped to the layer, so width and height never go negative and the
                // clear loop never leaves the array.
                int x = Mathf.Clamp((int)lo.x - 4, 0, MapPixels);
                int y = Mathf.Clamp((int)lo.y - 4, 0, MapPixels);
                routeBox = new RectInt(x, y, Mathf.Clamp((int)hi.x + 5, 0, MapPixels) - x, Mathf.Clamp((int)hi.y + 5, 0, MapPixels) - y);
            }

            mapRoute.SetPixels32(mapPixels);
            mapRoute.Apply(true, false);
        }

        /// <summary>Draws map layers through the shader - the compass turn and the round corners.</summary>
        private void DrawStreets(MinimapView map, Rect rect)
        {
            // The layers are rebuilt when the district look or the race route object changes,
            // because both are baked into the streets texture.
            if (mapStreets == null || mapLook != arena.Look || mapRace != arena.Racing?.Route)
            {
                BuildStreets();
            }

            RefreshRoute();

            // Only in the repaint pass: the other events (layout, input)
            // would set up the material for nothing.
            if (mapMaterial == null || Event.current.type != EventType.Repaint)
            {
                return;
            }

            // The screen-to-map mapping (the matrix ToMap inverts, axes included).
            float turn = map.Heading * Mathf.Deg2Rad;
            float span = map.MetresAcross / mapSide;
            Vector2 xAxis = new Vector2(Mathf.Sin(turn), Mathf.Cos(turn)) * span;
            Vector2 yAxis = new Vector2(xAxis.y, -xAxis.x);
            Vector2 centre = (map.Centre - mapCorner) / mapSide;
            mapMaterial.SetTexture("_Route", mapRoute);
            mapMaterial.SetVector("_Centre", new Vector4(centre.x, centre.y, map.Anchor.x, map.Anchor.y));
            mapMaterial.SetVector("_Axes", new Vector4(yAxis.x, yAxis.y, xAxis.x, xAxis.y));
            mapMaterial.SetFloat("_Corner", CornerShare);
            Color frame = MapColours.Frame;
            mapMaterial.SetColor("_Glow", new Color(frame.r, frame.g, frame.b, 1f));
            mapMaterial.SetFloat("_Side", mapSide);

            // The HUD draws in points, the backbuffer in pixels.
            Matrix4x4 boost = GUI.matrix;
            // Graphics.DrawTexture is given backbuffer pixels, so the HUD's scaling matrix is set
            // aside and the rect is scaled by hand. The matrix is then restored so later GUI calls
            // keep their scale.
            GUI.matrix = Matrix4x4.identity;
            Graphics.DrawTexture(new Rect(rect.x * hudScale, rect.y * hudScale, rect.width * hudScale, rect.height * hudScale), mapStreets, mapMaterial);
            GUI.matrix = boost;
        }

        /// <summary>Draws a soft anti-aliased segment into the streets layer.</summary>
        private void Line(Vector2 a, Vector2 b, Color32 color, float radius)
        {
            int extent = Mathf.CeilToInt(radius + 0.5f);
            // Two steps per texel of length keep neighbouring stamps within half a texel, so a
            // long segment shows no gaps. The +1 keeps a zero-length line to a single dot at a.
            int steps = Mathf.CeilToInt(Vector2.Distance(a, b) * 2f) + 1;
            for (int s = 0; s <= steps; s++)
            {
                Vector2 point = Vector2.Lerp(a, b, (float)s / steps);
                int cx = (int)point.x;
                int cy = (int)point.y;
                for (int y = cy - extent; y <= cy + extent; y++)
                {
                    if (y < 0 || y >= MapPixels)
                    {
                        continue;
                    }

                    for (int x = cx - extent; x <= cx + extent; x++)
                    {
                        if (x < 0 || x >= MapPixels)
                        {
                            continue;
                        }

                        float dx = x + 0.5f - point.x;
                        float dy = y + 0.5f - point.y;
                        // Coverage falls from full at the disc's inner edge to zero half a texel
                        // beyond the radius. This gives a soft one-texel rim instead of a hard
                        // edge.
                        float coverage = radius + 0.5f - Mathf.Sqrt(dx * dx + dy * dy);
                        if (coverage <= 0f)
                        {
                            continue;
                        }

                        byte value = (byte)(color.a * Mathf.Min(1f, coverage));
                        int index = y * MapPixels + x;
                        // A texel only takes the new colour when it becomes more opaque.
                        // Overlapping stamps along a line, and crossing lines, therefore keep the
                        // strongest coverage instead of piling up alpha.
                        if (value > mapPixels[index].a)
                        {
                            mapPixels[index] = new Color32(color.r, color.g, color.b, value);
                        }
                    }
                }
            }
        }

        /// <summary>Draws a marker's shadow, then its dot, at a map point.</summary>
        private void Marker(Nullable<Vector2> mapPoint, Rect rect, Color color, string label, float size, Texture2D icon = null)
        {
            if (mapPoint == null)
            {
                return;
            }

            Vector2 point = Place(mapPoint.Value, rect);
            Texture2D dot = icon != null ? icon : glowDot != null ? glowDot : Texture2D.whiteTexture;
            GUI.color = new Color(0f, 0f, 0f, 0.7f);
            GUI.DrawTexture(new Rect(point.x - size / 2f - MapEase, point.y - size / 2f - MapEase, size + 3f, size + 3f), dot);
            GUI.color = color;
            GUI.DrawTexture(new Rect(point.x - size / 2f, point.y - size / 2f, size, size), dot);
            if (label != null)
            {
                Shadowed(new Rect(point.x + size / 2f + 1f, point.y - 9f, 20f, 18f), label, telemetrySub, color, 1f, 1f);
            }
        }

        /// <summary>
        /// Draws the little car-shape arrow at a map point, turned to a
        /// compass heading.
        /// </summary>
        private void Arrow(Vector2 at, float size, float heading, Color color)
        {
            DrawRotated(new Rect(at.x - size / 2f - MapEase, at.y - size / 2f - MapEase, size + 3f, size + 3f), arrow, heading, new Color(0f, 0f, 0f, 0.8f));
            DrawRotated(new Rect(at.x - size / 2f, at.y - size / 2f, size, size), arrow, heading, color);
        }

        /// <summary>True while the game-mode pick chooses what to play.</summary>
        internal bool ModePickOpen => modePickOpen;

        /// <summary>The open mode's rules card, or -1 while the cards show.</summary>
        internal int ModePickOpened => modePickOpened;
        private void OpenModePick()
        {
            modePickOpen = true;
            modePickOpened = -1;
            GameMode current = PrototypeArena.ModeOverride ?? arena.Settings.Mode;
            // Focus falls back to the first card when the current mode is not one of the pick
            // cards.
            modePickFocus = Math.Max(0, Array.IndexOf(PickModes, current));
        }

        /// <summary>Backs out of whichever mode view is showing.</summary>
        private void BackFromModes()
        {
            PlayUi(ProceduralSounds.UiBack, 0.5f);
            if (lobbyOpen)
            {
                LeaveLobby();
            }
            else if (modePickOpened >= 0)
            {
                modePickOpened = -1;
            }
            else
            {
                modePickOpen = false;
                frontCardFocus = 0;
            }
        }

        /// <summary>Backs out of the settings or the mode views - wired to the back arrow.</summary>
        internal void BackClicked()
        {
            if (settingsOpen)
            {
                CloseSettings();
            }
            else if (menu.Front)
            {
                if (modePickOpen || lobbyOpen)
                {
                    BackFromModes();
                }
            }
        }

        private void NavigateModePick(int horizontal, bool select)
        {
            if (horizontal != 0)
            {
                // Adding Length - 1 steps back by one without going negative, so focus wraps both
                // ways.
                modePickFocus = (modePickFocus + (horizontal > 0 ? 1 : PickModes.Length - 1)) % PickModes.Length;
                if (modePickOpened >= 0)
                {
                    // While a rules card is open, moving along the row opens the neighbouring card
                    // instead of just moving the focus.
                    modePickOpened = modePickFocus;
                }

                PlayUi(ProceduralSounds.UiMove, FlashSeconds);
            }

            if (select)
            {
                // The first select opens a card's rules; a second select on the same open card
                // plays it.
                if (modePickOpened == modePickFocus)
                {
                    PlayModeCard(modePickFocus);
                }
                else
                {
                    OpenModeCard(modePickFocus);
                }
            }
        }

        private void OpenModeCard(int card)
        {
            modePickFocus = card;
            modePickOpened = card;
            PlayUi(ProceduralSounds.UiSelect, PopupStack);
        }

        /// <summary>Plays the chosen mode.</summary>
        private void PlayModeCard(int card)
        {
            // Out-of-range cards are ignored, so a stray index from the view cannot pick a mode.
            if (card < 0 || card >= PickModes.Length)
            {
                return;
            }

            mainMenuViewController?.PressPick(card);
            PlayUi(ProceduralSounds.UiConfirm, 0.75f);
            OpenLobby(PickModes[card]);
        }

        /// <summary>The pointer came to a mode card.</summary>
        internal void FocusModeCard(int card)
        {
            if (!modePickOpen || card == modePickFocus || lobbyOpen)
            {
                return;
            }

            modePickFocus = card;
            PlayUi(ProceduralSounds.UiMove, 0.35f);
        }

        /// <summary>A mode card was clicked.</summary>
        internal void ModeCardClicked(int card)
        {
            if (!modePickOpen || lobbyOpen || card == modePickOpened)
            {
                return;
            }

            OpenModeCard(card);
        }

        /// <summary>Play was clicked on a mode card.</summary>
        internal void ModePlayClicked(int card)
        {
            if (!modePickOpen || lobbyOpen)
            {
                return;
            }

            modePickFocus = card;
            PlayModeCard(card);
        }

        /// <summary>True while the multiplayer list is on screen.</summary>
        private bool MultiplayerShown => paused && settingsOpen && listScreen == ListScreen.Multiplayer;

        /// <summary>
        /// The focused row's kind and index (sensible while none is focused,
        /// or the list has not been gathered yet - the caller refreshes first).
        /// </summary>
        private (MultiplayerRow Kind, int Index) FocusedMultiplayerRow =>
            multiplayerFocus >= 0 && multiplayerFocus < multiplayerRows.Count ? multiplayerRows[multiplayerFocus] : (MultiplayerRow.Host, 0);

        /// <summary>Opens multiplayer with the focus on the first row.</summary>
        private void OpenMultiplayer()
        {
            multiplayerFocus = 0;
            multiplayerFocusKey = null;
            NetCloud.Forget();
            CollectMultiplayerRows();
        }

        /// <summary>
        /// A stable identity for a row, so the focus ring survives the list
        /// being rebuilt (a new game appearing shifts every row's index).
        /// </summary>
        private string RowKey((MultiplayerRow Kind, int Index) row)
        {
            if (row.Kind == MultiplayerRow.Game)
            {
                // Game rows list the online games first, then the nearby hosts, so the index is
                // split across the two lists.
                if (row.Index < listed.Count)
                {
                    return "online " + listed[row.Index].Id;
                }

                return row.Index - listed.Count < hosts.Count ? "near " + hosts[row.Index - listed.Count].Id : null;
            }

            // Every other kind has at most one row, so its name is enough to identify it.
            return row.Kind.ToString();
        }

        /// <summary>Gathers the multiplayer list's rows from their sources.</summary>
        private void CollectMultiplayerRows()
        {
            multiplayerRows.Clear();
            multiplayerRows.Add((MultiplayerRow.Host, 0));
            for (int i = 0; i < listed.Count + hosts.Count; i++)
            {
                multiplayerRows.Add((MultiplayerRow.Game, i));
            }

            // An empty list still gets a "Looking" row, so there is always something between Host
            // and Quick.
            if (listed.Count + hosts.Count == 0)
            {
                multiplayerRows.Add((MultiplayerRow.Looking, 0));
            }

            multiplayerRows.Add((MultiplayerRow.Quick, 0));
            multiplayerRows.Add((MultiplayerRow.Private, 0));
            multiplayerRows.Add((MultiplayerRow.Code, 0));
            multiplayerRows.Add((MultiplayerRow.Network, 0));

            multiplayerRows.Add((MultiplayerRow.Name, 0));
            if (NetSession.Current != null)
            {
                multiplayerRows.Add((MultiplayerRow.Leave, 0));
            }

            // Keep your place - if the current game is still listed, focus
            // returns to it instead of the list top.
            int kept = multiplayerFocusKey == null ? -1 : multiplayerRows.FindIndex(row => RowKey(row) == multiplayerFocusKey);
            // When the remembered row has gone, the old index is clamped, so focus lands nearby
            // instead of resetting. The list always has at least Host and Name, so the clamp has a
            // valid range.
            multiplayerFocus = kept >= 0 ? kept : Mathf.Clamp(multiplayerFocus, 0, multiplayerRows.Count - 1);
            multiplayerFocusKey = RowKey(multiplayerRows[multiplayerFocus]);
        }

        private void FocusMultiplayer(int row)
        {
            // Focus is held while the name is being typed, so pointer movement cannot take it from
            // the field.
            if (row < 0 || row >= multiplayerRows.Count || TypingName)
            {
                return;
            }

            multiplayerFocus = row;
            multiplayerFocusKey = RowKey(multiplayerRows[row]);
        }
    }
}
