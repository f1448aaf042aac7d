/*
 * Draws the in-world HUD layer: name tags, health bars, objective markers and floating popups over
 * cars, plus the banner, callout and countdown plates. DrawHud drives the layer. World-space
 * elements are drawn only when a camera exists, the match has not ended and the game is not
 * paused. The IMGUI panels are drawn only when there is no UI Toolkit view controller. World
 * points reach GUI space through ToGui, and Marker turns points that are off screen or behind the
 * camera into edge arrows. Strings are cached in Cached holders and rebuilt only when an integer
 * key packed from the inputs changes, so formatting does not run every frame.
 */
using System;
using Cyviro.Core;
using Cyviro.Net;
using UnityEngine;

namespace Cyviro
{
    public sealed partial class PrototypeHud : MonoBehaviour
    {
        private bool Owned(PauseMenu.Item item) => PlayerProgress.Owns(StyleItem(item));

        /// <summary>
        /// Passes the worn choice of the first six style kinds to the menu in order, then reapplies
        /// the styling to the vehicle, so VehicleStyling.Kinds needs at least six entries.
        /// </summary>
        private void WearOwnStyling()
        {
            StyleKind[] kinds = VehicleStyling.Kinds;
            menu.ChooseStyling(
                kinds[0].Worn(), kinds[1].Worn(), kinds[2].Worn(),
                kinds[3].Worn(), kinds[4].Worn(), kinds[5].Worn());
            ApplyVehicleStyling();
        }

        private void DrawTags(MatchSession session)
        {
            // Range checks are measured from the local player's true position, not its seen one.
            Vector3 local = arena.Vehicles[LocalPlayer].transform.position;
            for (int index = 0; index < arena.Vehicles.Count; index++)
            {
                VehicleActor actor = arena.Vehicles[index];
                int id = actor.ParticipantId;
                // The carrier gets its own objective marker, so it is skipped here along with the
                // local player.
                if (id == LocalPlayer || id == session.CarrierId) continue;
                if (!actor.gameObject.activeInHierarchy) continue;

                bool ally = session.AreTeammates(LocalPlayer, id);
                // Allies and rivals each have their own range, so a teammate's tag can stay
                // visible at a different distance than a rival's.
                float limit = ally ? AllyTagRange : TagRange;
                // Allies are placed where they are; rivals where they are seen.
                Vector3 shown = ally ? actor.transform.position : arena.SeenTransform(actor).position;
                float gap = Vector3.Distance(shown, local);
                if (gap > limit) continue;
                if (!ToGui(shown + Vector3.up * 2.4f, out Vector2 point)) continue;
                // Custom tags from the dictionaries win; otherwise the label is the one-based
                // player number, so id 0 shows as P1.
                string label = ally
                    ? (Known(id, allyTags) ? allyTags[id] : Loc.F("{0} ALLY", $"P{id + 1}"))
                    : (Known(id, tags) ? tags[id] : $"P{id + 1}");
                // A wrecked car in a last-car match is labeled a ghost.
                if (arena.LastCar && arena.Wrecking.IsWrecked(id))
                    label = ghostTags[id] ??= Loc.F("{0} · GHOST", label);
                // Scale is 1 within 30 world units and moves linearly toward FlashSeconds as the
                // gap reaches the tag range limit; a gap halfway between 30 and the limit gives
                // the midpoint of the two.
                float scale = Mathf.Lerp(1f, FlashSeconds, Mathf.InverseLerp(30f, limit, gap));
                measure.text = label;
                Vector2 size = tagStyle.CalcSize(measure);
                // The plate is centered on the projected point with 8 px of padding on each side
                // and sits just above the point.
                Rect labelRect = new Rect(
                    point.x - size.x / 2f - 8f,
                    point.y - size.y - 1f,
                    size.x + 16f,
                    size.y + 4f);
                Color paint = arena.ColorOf(id);
                // Allies wear the teal plate.
                Color glow = ally ? new Color(0.25f, 0.85f, 1f) : paint;
                MicroPill(labelRect, glow, scale * 0.9f);
                // The text rect is shifted down 1 px inside the plate.
                Shadowed(new Rect(labelRect.x, labelRect.y + 1f, labelRect.width, labelRect.height),
                    label, tagStyle, paint, scale, 1f);
            }
            // GUI.color is reset so later IMGUI draws are not tinted.
            GUI.color = Color.white;
        }

        // A thin health bar over each car that is not wrecked and within tag range.
        private void DrawHealthBars()
        {
            WreckTally wrecking = arena.Wrecking;
            // Without a wreck tally there is no health to show, so no bars are drawn.
            if (wrecking == null) return;
            Vector3 local = arena.Vehicles[LocalPlayer].transform.position;
            for (int index = 0; index < arena.Vehicles.Count; index++)
            {
                VehicleActor actor = arena.Vehicles[index];
                int id = actor.ParticipantId;
                // Unlike tags, the local car gets a bar too, placed at its true position; every
                // other car uses its seen position.
                Vector3 shown = id == LocalPlayer
                    ? actor.transform.position : arena.SeenTransform(actor).position;
                if (wrecking.IsWrecked(id)) continue;
                if (Vector3.Distance(shown, local) > TagRange) continue;
                if (!ToGui(shown + Vector3.up * 2.4f, out Vector2 point)) continue;

                // Health is read on a 0 to 100 scale and clamped. For example, 75 gives a ratio of
                // 0.75, which is tinted 50% of the way from HealthMid to HealthFull; 20 gives 0.2,
                // which is tinted 40% of the way from HealthLow to HealthMid.
                float ratio = Mathf.Clamp01((float)(wrecking.HealthOf(id) / 100d));
                Rect bar = new Rect(point.x - 29f, point.y + 3f,
                    HealthBarWidth, 6f);
                // A dark translucent backing is drawn first so the empty part of the bar stays
                // visible.
                GUI.color = new Color(0f, 0f, 0f, 0.65f);
                GUI.DrawTexture(bar, Texture2D.whiteTexture);
                GUI.color = ratio > 0.5f
                    ? Color.Lerp(HealthMid, HealthFull, (ratio - 0.5f) * 2f)
                    : Color.Lerp(HealthLow, HealthMid, ratio * 2f);
                // The fill is inset 1 px on every side and its width scales with the ratio, so a
                // ratio of 0 draws nothing.
                GUI.DrawTexture(new Rect(bar.x + 1f, bar.y + 1f, (bar.width - 2f) * ratio, bar.height - 2f),
                    Texture2D.whiteTexture);
            }
            GUI.color = Color.white;
        }

        // The goal's marker in the world: the flag to take, the drop zone, the carrier or the checkpoint.
        private void DrawObjectives(MatchSession session)
        {
            // distanceKey is the cache key for route-based labels, so their text is rebuilt only
            // when that key changes.
            string miles = RouteText();
            int distanceKey = DistanceKey(routeDistance);

            switch (goal)
            {
                case Goal.Flag:
                    if (flagMarker.Stale(distanceKey)) flagMarker.Set(Loc.F("FLAG {0}", miles));
                    Marker(goalPosition + Vector3.up * 7f, flagMarker.Text, FlagColor, flagIcon, true);
                    break;

                case Goal.Deliver:
                    if (zoneMarker.Stale(distanceKey))
                        zoneMarker.Set(arena.HasSecondaryDestination
                            ? Loc.F("DROP A {0}", miles) : Loc.F("DROP ZONE {0}", miles));
                    Marker(goalPosition + Vector3.up * 5f, zoneMarker.Text, ZoneColor, diamond, true);
                    // With two drop zones, the other one is marked as well.
                    if (arena.HasSecondaryDestination)
                    {
                        // The alternate drop is whichever destination is not the current goal.
                        Vector3 alternate = goalPosition == arena.Destination
                            ? arena.DestinationSecondary : arena.Destination;
                        Marker(alternate + Vector3.up * 5f, Loc.T("DROP B"), ZoneColor, diamond, false);
                    }
                    // Rivals closing in on the carrier get an edge arrow with their distance.
                    Rigidbody carrierBody = arena.Vehicles[LocalPlayer].Motor.Body;
                    for (int i = 0; i < arena.Vehicles.Count; i++)
                    {
                        VehicleActor enemy = arena.Vehicles[i];
                        if (enemy.ParticipantId == LocalPlayer) continue;
                        if (session.AreTeammates(LocalPlayer, enemy.ParticipantId)) continue;
                        Vector3 enemyPosition = arena.SeenTransform(enemy).position;
                        float distance = Vector3.Distance(enemyPosition, carrierBody.position);
                        // Each rival inside ThreatRange reuses its own cached label, keyed by the
                        // shown meter count.
                        if (distance >= ThreatRange) continue;
                        Cached threatLine = threatLabels[enemy.ParticipantId];
                        int threatMeters = Shown(distance);
                        if (threatLine.Stale(threatMeters))
                            threatLine.Set($"{Name(enemy.ParticipantId)} {threatMeters} m");
                        // edgeOnly is set, so a threat that is already on screen gets no marker
                        // and only off-screen rivals produce an arrow.
                        Marker(enemyPosition + Vector3.up * 2f, threatLine.Text, LossColor, arrow, false, true);
                    }
                    break;

                case Goal.Race:
                    if (zoneMarker.Stale(distanceKey))
                        zoneMarker.Set(arena.RaceAtFinish
                            ? Loc.F("FINISH {0}", miles) : Loc.F("CHECKPOINT {0}", miles));
                    Marker(goalPosition + Vector3.up * 5f, zoneMarker.Text,
                        arena.RaceAtFinish ? PrototypeArena.FinishColor : PrototypeArena.RaceColor, diamond, true);
                    break;

                case Goal.Hot:
                    if (zoneMarker.Stale(distanceKey))
                        zoneMarker.Set(Loc.F("HOT ZONE X{0:0} {1}", 2f, miles));
                    Marker(goalPosition + Vector3.up * 5f, zoneMarker.Text, HotZoneColor, diamond, true);
                    break;

                case Goal.Chase:
                case Goal.Protect:
                    // These goals read CarrierId.Value, so a carrier must be set while they are
                    // active.
                    int carrier = session.CarrierId.Value;
                    // Immunity is kept in tenths of a second, clamped to 0 to 600, and is -1 when
                    // the carrier is not immune, which selects the plain label.
                    int immunity = session.CarrierImmune
                        ? Mathf.Clamp(Shown((float)session.ImmunityRemaining * 10f), 0, 600) : -1;
                    // Packs carrier (low 4 bits), immunity + 1 (0 to 601, hence 602 slots per
                    // carrier) and the distance key. For example, carrier 3 with immunity 45 gives
                    // (3*602 + 46) * 131072 = 242,745,344, plus distanceKey. The largest prefix,
                    // (15*602 + 601) * 131072, is about 1.26 billion and still fits in an int.
                    if (carrierMarker.Stale((((carrier & 15) * 602 + immunity + 1) * 131072) + distanceKey))
                        carrierMarker.Set(immunity < 0
                            ? $"{Name(carrier)} {miles}"
                            : Loc.F("{0} {1} · IMMUNE {2:0.0}s", Name(carrier), miles, immunity / 10f));
                    Marker(goalPosition + Vector3.up * 4.5f, carrierMarker.Text, FlagColor, flagIcon, true);
                    // Drop zones are shown to chasers and protectors only once the destination is
                    // revealed, and they are drawn as secondary markers.
                    if (arena.DestinationRevealed)
                    {
                        Marker(arena.Destination + Vector3.up * 5f,
                            arena.HasSecondaryDestination ? Loc.T("DROP A") : Loc.T("DROP ZONE"), ZoneColor, diamond, false);
                        if (arena.HasSecondaryDestination)
                            Marker(arena.DestinationSecondary + Vector3.up * 5f, Loc.T("DROP B"), ZoneColor, diamond, false);
                    }
                    break;
            }
        }

        // Off screen, a marker becomes an arrow pinned to the screen edge, still labeled.
        private void Marker(Vector3 world, string label, Color color, Texture icon,
            bool primary, bool edgeOnly = false)
        {
            // ToGui reports only whether the point is in front of the camera; on-screen bounds are
            // checked below.
            bool visible = ToGui(world, out Vector2 point);
            Vector2 center = new Vector2(screenWidth / 2f, screenHeight / 2f);
            // Behind the camera the projection comes out flipped, so reflecting the point through
            // the screen center puts the arrow on the side the target actually lies.
            if (!visible) point = center - (point - center); // behind the camera: mirror through the middle

            float size = primary ? 30f : 22f;
            GUIStyle style = primary ? marker : smallMarker;
            float margin = MarkerMargin;
            // Off-screen arrows stay clear of the bottom banners.
            float bottomLimit = screenHeight - MarkerMargin - PressureRange;

            // A marker under one of the HUD panels is moved sideways, clear of it.
            if (visible) point = ClearOfPanels(point);

            // The on-screen branch applies only inside the margins and above bottomLimit; points
            // outside this box fall through to the edge arrow.
            if (visible && point.x > margin && point.x < screenWidth - margin
                && point.y > margin && point.y < bottomLimit)
            {
                if (edgeOnly) return;
                measure.text = Plain(label);
                // The plate is at least MarkerMargin wide and otherwise fits the label, which is
                // measured without markup via Plain, plus 20 px.
                float width = Mathf.Max(style.CalcSize(measure).x + 20f, MarkerMargin);
                float plate = primary ? 24f : 20f;
                Rect plateRect = new Rect(point.x - width * 0.5f,
                    point.y - size / 2f - plate - 3f, width, plate);
                MicroPill(plateRect, color, 0.92f);
                GUI.color = color;
                GUI.DrawTexture(new Rect(point.x - size / 2f, point.y - size / 2f, size, size), icon);
                Shadowed(new Rect(plateRect.x, plateRect.y + 1f, plateRect.width, plateRect.height),
                    label, style, color, 1f, 1.2f);
                GUI.color = Color.white;
                return;
            }

            Vector2 arrowCenter = point - center;
            // Targets behind the camera are pushed at least PressureRange below center, so their
            // arrow points downward.
            if (!visible) arrowCenter.y = Mathf.Max(arrowCenter.y, PressureRange); // behind us sits low
            // A zero offset would give no direction, so it defaults to (0,1), which in GUI
            // coordinates (y grows downward) points at the bottom edge.
            if (arrowCenter.sqrMagnitude < 1f) arrowCenter = Vector2.up;
            // Takes the smaller of the horizontal and vertical scale factors so the offset stops
            // at the first edge it meets. For example, with center (960,540), margin 40, offset
            // (1200,300) and 400 px down to bottomLimit, the factors are 920/1200 ≈ 0.77 and
            // 400/300 ≈ 1.33, so the arrow lands at about (1880,770) on the right edge. The 0.001
            // floor avoids division by zero.
            float scaleToEdge = Mathf.Min(
                (screenWidth / 2f - margin) / Mathf.Max(Mathf.Abs(arrowCenter.x), 0.001f),
                (arrowCenter.y > 0f ? bottomLimit - center.y : center.y - margin) / Mathf.Max(Mathf.Abs(arrowCenter.y), 0.001f));
            Vector2 edge = center + arrowCenter * scaleToEdge;
            DrawRotated(new Rect(edge.x - size / 2f, edge.y - size / 2f, size, size), arrow,
                Mathf.Atan2(arrowCenter.x, -arrowCenter.y) * Mathf.Rad2Deg, color);
            measure.text = Plain(label);
            Vector2 text = style.CalcSize(measure);
            Vector2 dir = arrowCenter.normalized;
            // The label is pulled inward by half its extent along the arrow direction, so a purely
            // horizontal arrow moves it by half the text width and the text does not overlap the
            // icon.
            float inset = Mathf.Abs(dir.x) * text.x / 2f + Mathf.Abs(dir.y) * text.y / 2f;
            Vector2 labelAt = edge - dir * (size / 2f + 6f + inset);
            Shadowed(new Rect(labelAt.x - text.x / 2f - 4f, labelAt.y - text.y / 2f, text.x + 8f, text.y), label, style, color, 1f, MapEase);
            GUI.color = Color.white;
        }

        // Panels outrank markers: if a screen point lands under a HUD plate, the marker
        // moves clear of the plate, toward the side the plate is not on.
        private Vector2 ClearOfPanels(Vector2 point)
        {
            // With a visible UI Toolkit HUD, every listed panel is checked. Its rect is divided by
            // hudScale to match the GUI space that ToGui produces.
            if (hudViewController != null && hudViewController.IsVisible)
            {
                foreach (string id in HudPanels)
                {
                    if (!hudViewController.TryGetScreenRect(id, out Rect r)) continue;
                    Rect h = new Rect(r.x / hudScale, r.y / hudScale, r.width / hudScale, r.height / hudScale);
                    if (!h.Contains(point)) continue;
                    // The point jumps 20 px past the panel's far side: to its right if the panel
                    // sits in the left half of the screen, otherwise to its left. Because the loop
                    // continues, a later panel can move the point again.
                    point.x = h.center.x < screenWidth / 2f ? h.xMax + 20f : h.xMin - 20f;
                }
                return point;
            }

            // Otherwise the only obstacle is a fixed rect anchored from FeedWidth near the top
            // right, and points inside it are moved to 20 px left of it.
            Rect feedRect = new Rect(screenWidth - FeedWidth - 30f, 0f, 340f, 430f);
            if (feedRect.Contains(point)) point.x = feedRect.xMin - 20f;
            return point;
        }

        // Floating words over the cars, drifting up as they fade.
        private void DrawPopups()
        {
            // Iterates backward so RemoveAt does not skip the entry that slides into the removed
            // slot.
            for (int index = popups.Count - 1; index >= 0; index--)
            {
                Popup popup = popups[index];
                float age = Time.unscaledTime - popup.Born;
                // Expired popups are removed here, so this method also owns the cleanup of the
                // list.
                if (age > PopupSeconds) { popups.RemoveAt(index); continue; }
                // The world anchor starts MapEase above the point and rises 2.5 units per second
                // of age. Popups behind the camera are skipped for this frame but kept.
                if (!ToGui(popup.Point + Vector3.up * (MapEase + 2.5f * age), out Vector2 point)) continue;
                // Alpha stays 1 until the last 0.4 s of life, then falls linearly to 0.
                float alpha = Mathf.Clamp01((PopupSeconds - age) / 0.4f);
                // Lanes are 30 px apart.
                point.y -= popup.Lane * 30;                    // simultaneous ones stack upward
                GUIStyle style = popup.Big ? popupBig : popupSmall;
                measure.text = Plain(popup.Text);
                Vector2 ink = style.CalcSize(measure);
                Rect plateRect = new Rect(point.x - ink.x * 0.5f - 10f, point.y - 14f,
                    ink.x + 20f, ink.y + 4f);
                MicroPill(plateRect, popup.Color, alpha * 0.9f);
                Shadowed(new Rect(plateRect.x, plateRect.y + 2f, plateRect.width, plateRect.height),
                    popup.Text, style, popup.Color, alpha, MapEase);
            }
        }

        private bool ToGui(Vector3 world, out Vector2 point)
        {
            // Screen coordinates have their origin at the bottom left and GUI coordinates at the
            // top left, so y is flipped against Screen.height; both axes are then divided by
            // hudScale.
            Vector3 screen = view.WorldToScreenPoint(world);
            point = new Vector2(screen.x / hudScale, (Screen.height - screen.y) / hudScale);
            // A point with z ≤ 0 lies behind the camera, and its x and y are not trustworthy as a
            // position.
            return screen.z > 0f;
        }

        /// <summary>
        /// Star counts of 0 or below map to an empty badge, and counts above 5 share the 5-star
        /// text.
        /// </summary>
        private static string HeatBadge(int stars) => stars switch
        {
            1 => Loc.T("★ WANTED"),
            2 => Loc.T("★★ PRIORITY TARGET"),
            3 => Loc.T("★★★ APEX FUGITIVE"),
            4 => Loc.T("★★★★ CODE RED"),
            >= 5 => Loc.T("★★★★★ MOST WANTED"),
            _ => ""
        };
        private void DrawHud(MatchSession session)
        {
            // The camera is looked up lazily from the chase camera, so world elements start
            // drawing once it exists.
            if (view == null && arena.ChaseCamera != null)
                view = arena.ChaseCamera.GetComponent<Camera>();
            // IMGUI draws in call order, so everything after this block is painted over the world
            // markers.
            if (view != null && session.Phase != MatchPhase.MatchEnded && !paused)
            {
                DrawTags(session);
                DrawHealthBars();
                DrawObjectives(session);
                DrawPopups();
            }
            DrawGrabbed();

            // The full-screen flash fades linearly: its alpha is flashStrength times the time left
            // over FlashSeconds, so halfway through it is at half strength.
            if (Time.unscaledTime < flashUntil)
            {
                GUI.color = new Color(flashColor.r, flashColor.g, flashColor.b,
                    flashStrength * (flashUntil - Time.unscaledTime) / FlashSeconds);
                GUI.DrawTexture(new Rect(0f, 0f, screenWidth, screenHeight), Texture2D.whiteTexture);
                GUI.color = Color.white;
            }

            // The map is drawn after the flash, so the flash does not cover it.
            DrawMap();

            // Without the UI Toolkit HUD, the IMGUI panels are drawn here.
            if (hudViewController == null)
            {
                // The top-center speed readout and the banner are hidden while paused; the
                // remaining panels stay up.
                if (!paused)
                {
                    DrawTopCenterRevAndSpeed(session);
                    DrawBanner(session);
                }
                DrawTopRightDropZoneGauge(session);
                DrawFeed();
                DrawStandings(session);
                DrawPowerUpStack(session);
                DrawTelemetry(session);
            }

            // The IMGUI callout is drawn only in the fallback mode with no view controller, and
            // only until calloutUntil.
            if (!paused && calloutText != null && Time.unscaledTime < calloutUntil
                && hudViewController == null)
            {
                float top = screenHeight * 0.27f;
                GUIStyle style = calloutBig ? callout : heading;
                // Pops in with a short scale (0.85 → 1.08 → 1.0), then fades at the very end.
                float life = Time.unscaledTime - calloutBorn;
                // Alpha is 1 until the last 0.35 s, then fades to 0.
                float alpha = Mathf.Clamp01((calloutUntil - Time.unscaledTime) / 0.35f);
                // For example, at life 0.06 s the scale is Lerp(0.85, 1.08, 0.5) = 0.965, and at
                // 0.17 s it is halfway back from 1.08 to 1.0, which is 1.04.
                float scale = life < 0.12f ? Mathf.Lerp(0.85f, 1.08f, life / 0.12f)
                            : life < 0.22f ? Mathf.Lerp(1.08f, 1f, (life - 0.12f) / 0.1f) : 1f;
                Matrix4x4 saved = GUI.matrix;
                // The matrix is changed only while scaling and is always restored after the text,
                // so later GUI calls are unaffected. The translate-scale-translate keeps the pivot
                // fixed.
                if (Mathf.Abs(scale - 1f) > 0.001f)
                {
                    Vector3 pivot = new Vector3(screenWidth * 0.5f, top + 30f);
                    GUI.matrix = saved * Matrix4x4.Translate(pivot) * Matrix4x4.Scale(new Vector3(scale, scale, 1f))
                        * Matrix4x4.Translate(-pivot);
                }
                measure.text = Plain(calloutText);
                float callWidth = style.CalcSize(measure).x;
                if (calloutDetail != null) { measure.text = Plain(calloutDetail); callWidth = Mathf.Max(callWidth, detail.CalcSize(measure).x); }
                // The plate fits the wider of the two lines plus MarkerMargin, clamped between 280
                // px and the screen width minus 40 px.
                float plateWidth = Mathf.Clamp(callWidth + MarkerMargin, 280f, screenWidth - 40f);
                float plateHeight = calloutDetail != null ? (calloutBig ? 96f : 78f) : (calloutBig ? 62f : 48f);
                Rect plate = new Rect((screenWidth - plateWidth) * 0.5f, top - (calloutBig ? 4f : 2f), plateWidth, plateHeight);
                Pill(plate, calloutColor, alpha * 0.94f);
                Shadowed(new Rect(0f, top, screenWidth, PressureRange), calloutText, style, calloutColor, alpha, 2f);
                if (calloutDetail != null)
                    Shadowed(new Rect(0f, top + (calloutBig ? 54 : 38), screenWidth, 30f), calloutDetail, detail, Color.white, alpha, MapEase);
                GUI.matrix = saved;
            }

            // Street entrance callout.
            if (!paused)
                DrawStreetEntranceCallout();

            if (!paused && hudViewController == null)
            {
                // Counting also covers the first second of Playing, so "GO!" lingers briefly after
                // the countdown ends.
                bool counting = session.Phase == MatchPhase.Countdown
                    || (session.Phase == MatchPhase.Playing && session.Elapsed < 1d);
                if (counting)
                {
                    bool inCountdown = session.Phase == MatchPhase.Countdown;
                    // CeilToInt shows 2.3 s left as 3, so each number appears for its full second.
                    int whole = Mathf.CeilToInt((float)session.CountdownRemaining);
                    // -1 serves as the key for "GO!" so it is cached separately from the digits.
                    if (countdownLine.Stale(inCountdown ? whole : -1))
                        countdownLine.Set(inCountdown ? whole.ToString() : Loc.T("GO!"));
                    // Ink depends on the shown number: 2 is amber, 1 is the cyan glow, any other
                    // number is magenta, and "GO!" is cyan.
                    Color ink = inCountdown ? (whole == 2 ? TokyoAmber : whole == 1 ? NeonCyanGlow : NeonMagenta) : NeonCyan;
                    string beat = inCountdown
                        ? (whole == 2
                            ? Loc.T("SYSTEMS ENGAGED // PRIMED")
                            : whole == 1 ? Loc.T("CLUTCH READY // FINAL COUNT")
                            : Loc.T("ENGINES PRIMED // STANDBY"))
                        : Loc.T("ALL CLEAR // GREEN LIGHT");

                    float baseline = screenHeight / 2f - 140f;
                    Shadowed(new Rect(0f, baseline, screenWidth, 100f),
                        countdownLine.Text, countdown, ink, 1f, 3f);
                    float plateW = 220f;
                    Rect label = new Rect((screenWidth - plateW) * 0.5f, baseline + 98f, plateW, 22f);
                    MicroPill(label, ink, 0.9f);
                    Shadowed(new Rect(label.x, label.y + 2f, label.width, label.height),
                        beat, telemetrySub, ink, 1f, 1f);
                }
            }

            // Results, rules and controls are drawn last and so sit on top of everything else.
            if (session.Phase == MatchPhase.MatchEnded) DrawResults(session);
            DrawRules(session);
            if (hudViewController == null)
                DrawControls(session);
        }

        private void DrawBanner(MatchSession session)
        {
            // Leading line: what this run is about, and where it stands.
            string extra = null;
            Color plateColor = GoalColor(goal);
            string route = RouteText();
            int? carrier = session.CarrierId;
            // The headline key packs goal, phase, flag state and carrier (a null carrier counts as
            // 15) above a 131072 multiplier, then adds the distance key. For example, goal 2,
            // phase 1, flag 0 and carrier 3 give ((2*8 + 1)*4 + 0)*16 + 3 = 1091, times 131072.
            int headlineKey = (((((((int)goal * 8) + (int)session.Phase) * 4
                + (int)session.Flag) * 16) + ((carrier ?? 15) & 15)) * 131072) + DistanceKey(routeDistance);
            if (headline.Stale(headlineKey))
            {
                switch (goal)
                {
                    case Goal.Flag:
                        headline.Set(session.Flag == FlagPhase.Dropped
                            ? Loc.F("GRAB THE DROPPED FLAG · {0}", route) : Loc.F("RACE TO THE FLAG · {0}", route));
                        break;
                    case Goal.Deliver:
                        headline.Set(arena.HasSecondaryDestination
                            ? Loc.F("DELIVER TO DROP {0} · {1}",
                                goalPosition == arena.Destination ? "A" : "B", route)
                            : Loc.F("DELIVER THE FLAG · {0}", route));
                        break;
                    case Goal.Chase:
                        headline.Set(Loc.F("CHASE {0} · {1}", Name(session.CarrierId), route));
                        break;
                    case Goal.Protect:
                        headline.Set(Loc.F("PROTECT {0} · {1}", Name(session.CarrierId), route));
                        break;
                    case Goal.Hot:
                        headline.Set(Loc.F("HOT ZONE · POINTS X{0:0} · {1}",
                            2f, route));
                        break;
                    case Goal.Race:
                        headline.Set(arena.RaceAtFinish ? Loc.F("THE FINISH · {0}", route) : Loc.F("NEXT CHECKPOINT · {0}", route));
                        break;
                    // Any other goal uses a phase-driven headline, and an empty string suppresses
                    // the banner entirely.
                    default:
                        headline.Set(session.Phase == MatchPhase.Countdown
                            ? (arena.Racing != null ? Loc.T("GET READY")
                                : arena.Hunting != null ? Loc.T("GET READY · THE DEAD ARE OUT")
                                : Loc.T("GET READY · RACE TO THE FLAG"))
                            : session.Phase == MatchPhase.Playing && arena.Hunting != null
                            ? Loc.T("RUN DOWN THE DEAD · CHAIN THEM FOR MORE")
                            : session.Phase == MatchPhase.CapturePause ? Loc.T("FLAG DELIVERED · NEXT FLAG SOON")
                            : session.Phase == MatchPhase.SuddenDeath ? Loc.T("SUDDEN DEATH · NEXT SCORE WINS")
                            : session.Phase == MatchPhase.MatchEnded ? Loc.T("MATCH OVER") : "");
                        break;
                }
            }

            // The second line is chosen per goal on every frame and is not cached here; the helper
            // methods do their own caching.
            switch (goal)
            {
                case Goal.Flag:
                    extra = Loc.T("Drive through the yellow flag to take it");
                    break;
                case Goal.Deliver:
                    // Delivery shows the arming progress first; once armed it shows the carrier's
                    // immunity time while immune, and the threat line after that.
                    extra = !session.DeliveryArmed ? ArmingLine(session)
                        : session.CarrierImmune ? ImmuneLine(immuneLine, session, null)
                        : ThreatLine();
                    break;
                case Goal.Chase:
                    // A chaser under a steal lock sees the lock time; otherwise it sees the steal
                    // prompt, which reads carrier.Value.
                    extra = session.StealLockFor(LocalPlayer) > 0.0
                        ? ImmuneLine(chaseImmune, session, Name(carrier), chaser: LocalPlayer)
                        : StealLine(carrier.Value);
                    break;
                case Goal.Protect:
                    extra = ProtectLine(carrier);
                    break;
                case Goal.Hot:
                    extra = Loc.T("Damage you deal inside the zone scores double");
                    break;
                case Goal.Race:
                    extra = arena.RaceHint;
                    break;
                default:
                    plateColor = Color.white;
                    break;
            }

            // Phase states override the per-goal line and color. Sudden death and a live flag both
            // pulse the plate between cyan and magenta at 8 rad/s.
            if (session.Phase == MatchPhase.CapturePause)
            {
                extra = Loc.T("Flag secured · Next deployment commencing");
                plateColor = ZoneColor;
            }
            else if (session.Phase == MatchPhase.SuddenDeath)
            {
                extra = Loc.T("Tied match at the horn · First capture wins!");
                plateColor = Color.Lerp(NeonCyan, NeonMagenta, Mathf.Sin(Time.time * 8f) * 0.5f + 0.5f);
            }
            else if (session.LiveFlag)
            {
                extra = Loc.T("Time is up · This flag can still tie the match");
                plateColor = Color.Lerp(NeonCyan, NeonMagenta, Mathf.Sin(Time.time * 8f) * 0.5f + 0.5f);
            }
            // The extra line is worked out even when this early return then skips drawing the
            // banner.
            if (headline.Text.Length == 0) return;

            const float plateWidth = 420f;
            // The plate is one line tall without extra text and two lines tall with it.
            Rect plateRect = new Rect((screenWidth - plateWidth) * 0.5f, PressureRange,
                plateWidth, extra == null ? 26f : 40f);
            Pill(plateRect, plateColor, 0.92f);
            // Side caps are drawn only when the Caps color has some opacity.
            if (Caps.a > 0f)
            {
                GUI.color = Caps;
                GUI.DrawTexture(new Rect(plateRect.x + 1f, plateRect.y + 5f, 4f, plateRect.height - 10f),
                    Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(plateRect.xMax - 5f, plateRect.y + 5f, 4f, plateRect.height - 10f),
                    Texture2D.whiteTexture);
            }
            // An underline tinted with the goal color.
            GUI.color = plateColor;
            GUI.DrawTexture(new Rect(plateRect.x + 10f, plateRect.yMax - 2f, plateRect.width - 20f, 2f),
                Texture2D.whiteTexture);
            GUI.color = Color.white;
            
            Shadowed(new Rect(plateRect.x, plateRect.y + 2f, plateWidth, 20f),
                headline.Text, bannerDetail, plateColor, 1f, MapEase);
            if (extra != null)
                Shadowed(new Rect(plateRect.x, plateRect.y + 20f, plateWidth, 18f),
                    extra, small, Color.white, 1f, MapEase);

            // Heat badge: visible in deliver / chase / protect, nowhere else.
            if (arena.Heat != null && arena.Heat.HeatStars > 0 &&
                (goal == Goal.Deliver || goal == Goal.Chase || goal == Goal.Protect))
            {
                int stars = arena.Heat.HeatStars;
                Color badgeColor = stars >= 5 ? NeonMagenta : stars >= 3 ? TokyoAmber : NeonCyan;
                Rect badgeRect = new Rect((screenWidth - 180f) * 0.5f, plateRect.yMax + 4f, 180f, 18f);
                MicroPill(badgeRect, badgeColor, 0.95f);
                Shadowed(badgeRect, HeatBadge(stars), telemetrySub, badgeColor, 1f, MapEase);
            }
        }

        // While arming, the banner counts what delivery still needs: carry first, then the clock.
        private string ArmingLine(MatchSession session)
        {
            // While any carry distance remains it takes priority over the arming clock.
            int meters = Mathf.CeilToInt((float)session.DeliveryCarryRemaining);
            if (meters > 0)
            {
                // Meter counts are negated in the key so a carry value never shares a key with the
                // same number of tenths.
                if (armingLine.Stale(-meters)) armingLine.Set(Loc.F("CARRY THE FLAG {0} m MORE TO DELIVER", meters));
                return armingLine.Text;
            }
            // The clock is kept in tenths, so for example 23 tenths is shown as 2.3 s.
            int tenths = Shown((float)session.DeliveryArmingRemaining * 10f);
            if (armingLine.Stale(tenths)) armingLine.Set(Loc.F("DELIVERY ARMING in {0:0.0}s", tenths / 10f));
            return armingLine.Text;
        }

        /// <summary>
        /// The caller passes its own Cached holder, so the delivery immunity and the chase steal
        /// lock keep separate texts. With a chaser, the chaser's steal lock time is shown;
        /// otherwise the carrier's immunity time is. A null carrier name selects the shorter
        /// wording.
        /// </summary>
        private static string ImmuneLine(Cached line, MatchSession session, string carrier,
            int? chaser = null)
        {
            int tenths = Shown((float)(chaser.HasValue
                ? session.StealLockFor(chaser.Value) : session.ImmunityRemaining) * 10f);
            if (line.Stale(tenths))
                line.Set(carrier == null ? Loc.F("IMMUNE for {0:0.0}s", tenths / 10f)
                    : Loc.F("{0} is immune for {1:0.0}s", carrier, tenths / 10f));
            return line.Text;
        }

        private string ProtectLine(int? carrier)
        {
            // A negative carrierToZone yields the short hint without touching the cache.
            if (carrierToZone < 0f) return Loc.T("Block their chasers");
            // The key puts the carrier in the 131072 slots above the distance key, so the text is
            // rebuilt when either the carrier or the distance changes.
            if (protectLine.Stale((((carrier ?? 15) & 15) * 131072)
                + DistanceKey(carrierToZone)))
                protectLine.Set(Loc.F("Block their chasers · {0} is {1} from the drop zone",
                    Name(carrier), ZoneText()));
            return protectLine.Text;
        }
    }
}
