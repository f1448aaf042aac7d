using System;
using System.Collections.Generic;
using UnityEngine;

namespace Cyviro.WorldMap
{
    /// <summary>
    /// Pure state + projection/zoom logic for the HUD world map (no UGUI, no
    /// service). Center is geographic (lat/lon, WGS84); zoom is continuous float.
    /// <para>
    /// Zoom model: 256-px web-mercator tiles, so one screen pixel is 1/256 of a
    /// tile at the current zoom. Center and zoom ease toward their targets; zoom
    /// is clamped to MinZoom..MaxZoom.
    /// </para>
    /// </summary>
    public sealed class WorldMapState
    {
        public const float MinZoom = 2.5f;   // widest view
        public const float MaxZoom = 16.5f;  // most detailed view

        // ── Center ──────────────────────────────────────────────────────────────────────
        public double CenterLat { get; set; } = 41.0362;
        public double CenterLon { get; set; } = 28.9773;

        public float Zoom { get; set; } = 14.5f;

        // ── Animation targets ────────────────────────────────────────────────────────
        private double targetLat = 41.0362;
        private double targetLon = 28.9773;
        private float targetZoom = 14.5f;

        // ── Interaction ──────────────────────────────────────────────────────────────
        public readonly List<HotspotPin> Pins = new List<HotspotPin>();
        public int HoveredPinIndex { get; set; } = -1;
        public int SelectedPinIndex { get; set; } = -1;

        public bool IsSearching { get; set; }
        public bool ShowSearchDropdown { get; set; }
        public string SearchText { get; set; } = "";
        public List<GeocodeResult> SearchResults { get; set; } = new List<GeocodeResult>();

        // Drag tracking
        public bool IsDragging { get; set; }
        public Vector2 DragStartMouse { get; set; }
        public Vector2d DragStartTile { get; set; }

        // ─────────────────────────────────────────────────────────────────────────────

        public void PopulatePinsFromCatalog(ArenaCatalog catalog)
        {
            Pins.Clear();
            if (catalog == null || catalog.Arenas == null) return;
            for (int i = 0; i < catalog.Arenas.Length; i++)
            {
                var a = catalog.Arenas[i];
                if (a == null) continue;
                Vector2 o = a.Origin; // (lat, lon)
                // A near-zero origin marks an arena with no real location; pinning it would put a
                // pin off the coast of Africa at 0,0.
                if (Math.Abs(o.x) <= 1e-3f && Math.Abs(o.y) <= 1e-3f) continue;
                // The pin keeps the catalog index i, not its position in Pins, so skipped arenas
                // leave gaps between the two.
                Pins.Add(new HotspotPin(a.Title,
                                        a.City.Length > 0 ? a.City : a.Label,
                                        o.x, o.y, i));
            }
        }

        // ── Navigation API ───────────────────────────────────────────────────────────────

        public void FlyTo(double lat, double lon, float zoom = 14.5f, int pinIndex = -1)
        {
            // FlyTo only moves the targets; Update then eases the center and zoom toward them over
            // the following frames.
            targetLat = WorldMapProjection.ClampLat(lat);
            targetLon = WorldMapProjection.WrapLon(lon);
            targetZoom = Mathf.Clamp(zoom, MinZoom, MaxZoom);
            SelectedPinIndex = pinIndex;
        }

        public void SnapTo(double lat, double lon, float zoom = 14.5f, int pinIndex = -1)
        {
            // Setting both the center and the target leaves Update nothing to ease, so the view
            // jumps at once.
            CenterLat = targetLat = WorldMapProjection.ClampLat(lat);
            CenterLon = targetLon = WorldMapProjection.WrapLon(lon);
            Zoom      = targetZoom = Mathf.Clamp(zoom, MinZoom, MaxZoom);
            SelectedPinIndex = pinIndex;
        }

        public void PanByPixels(float deltaX, float deltaY, float screenWidth, float screenHeight)
        {
            SelectedPinIndex = -1;
            // Delta is already in screen pixels (the caller passes current mouse -
            // drag start), so it is not multiplied by any display scale.
            Vector2d centerTile = WorldMapProjection.LatLonToTile(CenterLat, CenterLon, Zoom);
            // One screen pixel is 1/256 of a tile at the current zoom: dragging 256 px right moves
            // the center one tile left, which keeps the map under the cursor.
            double newTileX = centerTile.x - deltaX / 256.0;
            double newTileY = centerTile.y - deltaY / 256.0;
            var (newLat, newLon) = WorldMapProjection.TileToLatLon(newTileX, newTileY, Zoom);
            // Writing the targets too keeps Update from pulling the center back toward a stale
            // target during a drag.
            CenterLat = targetLat = newLat;
            CenterLon = targetLon = newLon;
        }

        public void ZoomAtPoint(float zoomDelta, Vector2 focalScreenPoint,
                                float screenWidth, float screenHeight)
        {
            // The step is measured from targetZoom rather than Zoom, so fast wheel steps add up
            // even while an earlier zoom is still easing.
            float newZoom = Mathf.Clamp(targetZoom + zoomDelta, MinZoom, MaxZoom);
            // At a clamp limit the step shrinks to nothing; returning here leaves the center where
            // it is.
            if (Mathf.Abs(newZoom - targetZoom) < 0.01f) return;
            // Keep the focal point fixed under the cursor while zooming.
            float dx = focalScreenPoint.x - screenWidth * 0.5f;
            float dy = focalScreenPoint.y - screenHeight * 0.5f;
            Vector2d center = WorldMapProjection.LatLonToTile(CenterLat, CenterLon, Zoom);
            double focalTileX = center.x + dx / 256.0;
            double focalTileY = center.y + dy / 256.0;
            // The cursor's geographic point is found at the old zoom, before Zoom changes, and the
            // center is then rebuilt around it at the new zoom. Example: a cursor 128 px right of
            // the center, zooming in by one level, moves the center a quarter tile of the new zoom
            // toward the cursor.
            var (focalLat, focalLon) = WorldMapProjection.TileToLatLon(focalTileX, focalTileY, Zoom);
            targetZoom = newZoom;
            // Zoom snaps rather than eases here, since the rebuilt center is only right for the
            // zoom it was computed at.
            Zoom = newZoom; // snap zoom, keep center continuous
            Vector2d focalNewTile = WorldMapProjection.LatLonToTile(focalLat, focalLon, Zoom);
            double newCenterX = focalNewTile.x - dx / 256.0;
            double newCenterY = focalNewTile.y - dy / 256.0;
            var (cLat, cLon) = WorldMapProjection.TileToLatLon(newCenterX, newCenterY, Zoom);
            CenterLat = targetLat = cLat;
            CenterLon = targetLon = cLon;
        }

        /// <summary>True once the smooth move has settled.</summary>
        public bool Settled =>
            Mathf.Abs(Zoom - targetZoom) < 0.02f &&
            Math.Abs(CenterLat - targetLat) < 1e-6 &&
            Math.Abs(CenterLon - targetLon) < 1e-6;

        /// <summary>Ease center + zoom toward targets (frame-rate independent).</summary>
        public void Update(float deltaTime)
        {
            // 1 - e^(-k·dt) gives the same easing at any frame rate: at 60 fps the center covers
            // about 11% of the remaining gap each frame, and two 1/120 s frames cover exactly what
            // one 1/60 s frame does.
            double follow = 1.0 - Math.Exp(-deltaTime * 7f); // center
            double zFollow = 1.0 - Math.Exp(-deltaTime * 5f); // zoom
            // A gap under 0.002 is snapped shut so the exponential approach actually ends and
            // Settled can become true.
            Zoom = Mathf.Abs(targetZoom - Zoom) < 0.002f
                ? targetZoom
                : (float)(Zoom + (targetZoom - Zoom) * zFollow);
            // The longitude gap is taken the short way round the antimeridian: from 179 to -179 it
            // is +2°, not -358°.
            double dLon = targetLon - CenterLon;
            if (dLon > 180.0) dLon -= 360.0;
            else if (dLon < -180.0) dLon += 360.0;
            CenterLat = Math.Abs(targetLat - CenterLat) < 1e-7 ? targetLat : CenterLat + (targetLat - CenterLat) * follow;
            // CenterLon may pass ±180 mid-ease, so it is wrapped back into range.
            CenterLon = Math.Abs(dLon) < 1e-7 ? targetLon : WorldMapProjection.WrapLon(CenterLon + dLon * follow);
        }
    }
}
