using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Cyviro.WorldMap
{
    // The part that actually draws the map: every tile the view needs, then the
    // coordinate grid on top of them.
    //
    // One quad per tile, all of them drawn in this element's own generateVisualContent.
    public sealed class MapSurface : VisualElement
    {
        // Pixels per tile at the displayed zoom.
        public const float TileSize = 256f;

        public WorldMapState State;
        public WorldMapTileService Tiles;

        // Where the centre of the map sits on this surface, in surface-local pixels.
        // Dragging and zooming are both just this moving, plus the map under it.
        public Vector2 Focus;

        private readonly List<Vector2Int> inView = new();

        public MapSurface()
        {
            pickingMode = PickingMode.Position;
            style.position = Position.Absolute;
            style.left = style.top = style.right = style.bottom = 0;
            generateVisualContent += Draw;
        }

        // Screen position of a place, given that the centre is on the focus point.
        // May be off the surface - the tiles cover what they cover and we clip.
        // Across the date line the place is taken the shorter way round.
        public Vector2 ToScreen(double latitude, double longitude)
        {
            // Both points are put on the same fractional tile grid at State.Zoom, so one tile unit
            // is TileSize pixels on screen.
            var centre = WorldMapProjection.LatLonToTile(State.CenterLat, State.CenterLon, State.Zoom);
            var point = WorldMapProjection.LatLonToTile(latitude, longitude, State.Zoom);
            double world = Math.Pow(2, State.Zoom);
            double dx = point.x - centre.x;
            // The world is 2^zoom tiles wide, so a gap of more than half of that is shorter the
            // other way round. At zoom 2 (4 tiles), dx = 3.5 becomes -0.5.
            if (dx > world / 2) dx -= world;
            else if (dx < -world / 2) dx += world;
            return Focus + new Vector2((float)(dx * TileSize),
                                       (float)((point.y - centre.y) * TileSize));
        }

        // Where on the map a point on this surface is. The opposite of ToScreen.
        public (double latitude, double longitude) ToMap(Vector2 point)
        {
            var centre = WorldMapProjection.LatLonToTile(State.CenterLat, State.CenterLon, State.Zoom);
            var (latitude, longitude) = WorldMapProjection.TileToLatLon(
                centre.x + (point.x - Focus.x) / TileSize,
                centre.y + (point.y - Focus.y) / TileSize,
                State.Zoom);
            // The surface can reach past the poles and round the date line, so the result is
            // pulled back into range before it is returned.
            return (WorldMapProjection.ClampLat(latitude), WorldMapProjection.WrapLon(longitude));
        }

        private void Draw(MeshGenerationContext context)
        {
            // Drawing can run before a state has been assigned, and every step below reads State.
            if (State == null) return;
            var size = contentRect.size;

            // The grid is still drawn when there is no tile source, so the map shows a frame
            // without tiles.
            if (Tiles != null && Tiles.Available)
                DrawTiles(context, size);

            DrawGrid(context.painter2D, size);
        }

        // --- tiles -----------------------------------------------------------------

        private void DrawTiles(MeshGenerationContext context, Vector2 size)
        {
            // The nearest whole zoom, no closer than 17.
            int zoom = Mathf.Clamp(Mathf.RoundToInt(State.Zoom), 0, 17);

            // One of those tiles covers this many map pixels.
            float pixels = (float)(TileSize * Math.Pow(2, State.Zoom - zoom));

            // Every tile whose rectangle could touch the surface.
            var centre = WorldMapProjection.LatLonToTile(State.CenterLat, State.CenterLon, zoom);
            // n is the number of tiles across one row at this zoom. Column numbers are wrapped
            // into 0..n-1 further down, and row numbers are clamped to it here.
            int n = 1 << zoom;
            // left and right are not clamped, because columns past either edge wrap round and
            // repeat the world.
            int left = (int)Math.Floor(centre.x - Focus.x / pixels);
            int right = (int)Math.Floor(centre.x + (size.x - Focus.x) / pixels);
            int top = Math.Max(0, (int)Math.Floor(centre.y - Focus.y / pixels));
            int bottom = Math.Min(n - 1, (int)Math.Floor(centre.y + (size.y - Focus.y) / pixels));

            // The list is reused from frame to frame so that a redraw allocates nothing new.
            inView.Clear();
            for (int y = top; y <= bottom; y++)
                for (int x = left; x <= right; x++)
                    inView.Add(new Vector2Int(x, y));

            // The middle first, outwards after.
            var middle = new Vector2((float)centre.x - 0.5f, (float)centre.y - 0.5f);
            // Tile (x, y) has its centre at (x + 0.5, y + 0.5), so distances are measured from
            // centre - 0.5. Tiles near the middle are therefore asked for first.
            inView.Sort((a, b) => ((Vector2)a - middle).sqrMagnitude
                .CompareTo(((Vector2)b - middle).sqrMagnitude));

            foreach (var t in inView)
            {
                int x = t.x;
                int y = t.y;

                // Only x wraps: the world is a cylinder you can pan round, while the
                // rows stop at the top and bottom of the map.
                int wrapped = ((x % n) + n) % n;

                // Each quad is half a pixel larger on every side, so neighbouring tiles overlap.
                // Without this, rounding would show hairline seams between them.
                var rect = new Rect(Focus.x + (float)((x - centre.x) * pixels) - 0.5f,
                                    Focus.y + (float)((y - centre.y) * pixels) - 0.5f,
                                    pixels + 1f, pixels + 1f);

                // A tile that is not there yet may be stood in for by the service's fallback.
                var tile = Tiles.GetTile(zoom, wrapped, y);
                // The full texture is used unless the fallback hands back a sub-rectangle of a
                // coarser tile.
                var uv = new Rect(0f, 0f, 1f, 1f);
                // When there is neither a tile nor a fallback, that cell is skipped and left
                // empty.
                if (tile != null || Tiles.TryGetFallback(zoom, wrapped, y, out tile, out uv))
                    Quad(context, rect, tile, uv);
            }
        }

        private static void Quad(MeshGenerationContext context, Rect rect, Texture2D texture, Rect uv)
        {
            // Four corners and two triangles of three indices each.
            var vertices = context.Allocate(4, 6, texture);
            var region = vertices.uvRegion;

            // uv is the part of the texture to show, in texture coordinates; uvRegion is
            // the texture's place in the atlas. Texture v runs upwards while the surface's
            // y runs downwards, so the top edge of the quad takes v = 1.
            Vector2 At(float u, float v) => new Vector2(
                region.x + (uv.x + u * uv.width) * region.width,
                region.y + (uv.y + v * uv.height) * region.height);

            var white = new Color32(255, 255, 255, 255);
            vertices.SetNextVertex(new Vertex { position = new Vector3(rect.xMin, rect.yMin, Vertex.nearZ),
                tint = white, uv = At(0f, 1f) });
            vertices.SetNextVertex(new Vertex { position = new Vector3(rect.xMax, rect.yMin, Vertex.nearZ),
                tint = white, uv = At(1f, 1f) });
            vertices.SetNextVertex(new Vertex { position = new Vector3(rect.xMax, rect.yMax, Vertex.nearZ),
                tint = white, uv = At(1f, 0f) });
            vertices.SetNextVertex(new Vertex { position = new Vector3(rect.xMin, rect.yMax, Vertex.nearZ),
                tint = white, uv = At(0f, 0f) });
            // The two triangles share the diagonal from corner 0 to corner 2.
            vertices.SetNextIndex(0); vertices.SetNextIndex(1); vertices.SetNextIndex(2);
            vertices.SetNextIndex(0); vertices.SetNextIndex(2); vertices.SetNextIndex(3);
        }

        // --- grid ------------------------------------------------------------------

        // The grid's colour.
        private static readonly Color GridColour = new Color(1.0f, 0.165f, 0.52f);

        // World lines (meridians and parallels) every 15 degrees, drawn over the tiles.
        // Fully visible out at zoom 4 and below, fading away until zoom 6.5.
        private void DrawGrid(Painter2D painter, Vector2 size)
        {
            // At zoom 4 the fade is 1. At zoom 5.25 it is 0.5. From zoom 6.5 upwards it is 0.
            float fade = Mathf.Clamp01((6.5f - State.Zoom) / 2.5f);
            if (fade <= 0f) return;

            painter.lineWidth = 1f;
            painter.strokeColor = new Color(GridColour.r, GridColour.g, GridColour.b, 0.20f * fade);
            painter.BeginPath();

            // Meridians, every 15 degrees of longitude, from 80 north to 80 south.
            for (int lon = -180; lon < 180; lon += 15)
            {
                var top = ToScreen(80, lon);
                var bottom = ToScreen(-80, lon);
                // A meridian more than 2 px off the sides is skipped, because its line would not
                // be seen.
                if (top.x < -2f || top.x > size.x + 2f) continue;
                painter.MoveTo(top);
                painter.LineTo(bottom);
            }

            // Parallels, every 15 degrees of latitude, across the whole width.
            for (int lat = -75; lat <= 75; lat += 15)
            {
                // A parallel is a horizontal line in this projection, so only its y matters, and
                // it is drawn across the full width.
                float y = ToScreen(lat, State.CenterLon).y;
                if (y < -2f || y > size.y + 2f) continue;
                painter.MoveTo(new Vector2(0f, y));
                painter.LineTo(new Vector2(size.x, y));
            }

            painter.Stroke();
        }
    }
}
