/*
 * Runs one overlay in two modes: choosing where a race happens and editing a race course on a
 * place's streets. In destination mode, Update advances the shared WorldMapState each frame and
 * derives everything else from its zoom through LevelNow: marks, reticle, rows, trail and readout.
 * Rows carry closures that fly the camera, search, build an arena or answer through Answered. In
 * route mode, OpenRoute projects the arena's street graph to latitude and longitude for a
 * RouteLayer, and points laid by pointer, cross or rows are routed into a RaceRoute that
 * RouteAnswered hands back. Initialize must run before Open or OpenRoute; Navigate is not called
 * from Update and polls keys and pad.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Cyviro.Core;
using Cyviro.Net;
using Cyviro.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UIElements;

namespace Cyviro.WorldMap
{
    /// <summary>
    /// The world map overlay. It picks where a race happens by zooming from the
    /// whole Earth down to one square of streets, and it draws a race's course on
    /// the streets of a place.
    ///
    /// There are three levels, and zoom alone decides which one is shown:
    ///
    ///   WORLD   — the whole Earth, with the cities the catalogue knows.
    ///
    ///   CITY    — the places of the nearest city, and any street by zooming in.
    ///
    ///   STREETS — the box in the middle is the square that becomes the arena.
    ///
    /// The level can never disagree with the zoom.
    /// </summary>
    public sealed class WorldMapViewController : OverlayView
    {
        /// <summary>
        /// Ordered by zoom. A cast of -1 to this type serves as a "nothing shown yet" sentinel in
        /// shownLevel, so the first RefreshRows after opening always resets focus to the top row.
        /// </summary>
        public enum Level { World, City, Streets }

        /// <summary>Below this zoom the map shows the world.</summary>
        public const float CityZoom = 5.5f;
        /// <summary>Where streets begin to be worth choosing.</summary>
        public const float StreetZoom = 12.5f;

        // ---- Tour ---------------------------------------------------------
        //
        // The zoom the map flies to for each level.

        public const float WorldView = 2.8f;
        /// <summary>
        /// Each fly-to target sits inside its own band: 2.8 is below CityZoom, 11.2 lies between
        /// CityZoom and StreetZoom, and 15 is above StreetZoom. A flight therefore always ends on
        /// the level it names. StreetView is also reused as a plain number for the shade fade and
        /// the row glows.
        /// </summary>
        public const float CityView = 11.2f;
        /// <summary>
        /// Besides being the street zoom, this value divides the strip index in the shade fade in
        /// Initialize and is passed into each row's NeonCanvas.
        /// </summary>
        public const float StreetView = 15f;

        /// <summary>
        /// Width in pixels of the left panel. Focus is the middle of the space to its right, so a
        /// 1920×1080 root gives Focus (1317, 540). The route editor also treats a pointer left of
        /// this as being over the panel.
        /// </summary>
        const float PanelRight = 714f;
        /// <summary>
        /// Pixels per second at full key or stick deflection.
        /// </summary>
        const float PanSpeed = 900f;
        /// <summary>
        /// Zoom levels per second for held keys or triggers: holding E for one second zooms in by
        /// 2.4.
        /// </summary>
        const float ZoomSpeed = 2.4f;
        /// <summary>
        /// Zoom levels per unit of wheel delta, clamped to ±1 per event.
        /// </summary>
        const float WheelStep = 0.12f;
        /// <summary>
        /// Stick magnitude below which the left stick does not pan.
        /// </summary>
        const float Deadzone = 0.18f;
        /// <summary>
        /// Measured in kilometres (CityNear multiplies it by 1000), unlike PinReach, which is in
        /// metres.
        /// </summary>
        const double CityReach = 120.0;
        /// <summary>
        /// In metres. Beyond this a selected pin is dropped, a search result stops naming the
        /// trail, and the result stops naming a built arena.
        /// </summary>
        const double PinReach = 700.0;

        /// <summary>
        /// Radius in surface pixels for snapping to the nearest street node.
        /// </summary>
        const float SnapReach = 28f;
        /// <summary>
        /// Pixels of pointer travel that turn a press into a drag, so it no longer counts as a
        /// click.
        /// </summary>
        const float ClickSlop = 6f;
        /// <summary>
        /// Pixel radius for grabbing a route point or the drag strip's start.
        /// </summary>
        const float PointReach = 16f;
        /// <summary>
        /// Pixel radius for grabbing the course line between points.
        /// </summary>
        const float LineReach = 11f;

        static readonly Color DragGold = new Color(1f, 0.72f, 0f);
        static readonly Color SprintPink = new Color(1f, 0.16f, 0.52f);
        static readonly Color Cyan = new Color(0.36f, 0.94f, 1f);

        /// <summary>Answers a catalogue place for a spot on the map, or -1.</summary>
        public Func<double, double, int> CatalogAt;

        /// <summary>The catalogue place chosen, -1 for leaving, -2 for a built arena.</summary>
        public Action<int> Answered;

        /// <summary>The course chosen, or null when the route editor was left.</summary>
        public Action<RaceRoute> RouteAnswered;

        /// <summary>
        /// Created lazily by Open or OpenRoute and then shared by both modes. OnDestroy disposes
        /// it.
        /// </summary>
        WorldMapTileService tiles;
        bool typing;
        bool searching;
        bool dragging;
        /// <summary>
        /// The text being typed now. lastQuery holds the trimmed text of the last search sent,
        /// which SearchRows shows once typing stops.
        /// </summary>
        string query = "";
        string lastQuery = "";
        List<GeocodeResult> results = new List<GeocodeResult>();
        /// <summary>
        /// The geocode result last flown to. It places the found mark, names the trail and names a
        /// built arena while the box is within PinReach of it.
        /// </summary>
        GeocodeResult? found;
        /// <summary>
        /// The keyboard whose onTextInput was subscribed, kept so StopTyping unsubscribes from the
        /// same device even if Keyboard.current has changed since.
        /// </summary>
        Keyboard typingKeyboard;
        Vector2 dragFrom;
        /// <summary>
        /// Pixels moved since the last press. A click fires only while this stays at or below
        /// ClickSlop; a pinch sets it to 100 so lifting the fingers never clicks.
        /// </summary>
        float travelled;
        (double, double) clickedAt;

        /// <summary>
        /// True from StartBuilding until the build answers or is cancelled. While set, Choose,
        /// Confirm and most of Navigate do nothing, and Back cancels the build.
        /// </summary>
        bool building;
        (double, double)? cachedCell;
        /// <summary>
        /// The cached-arena check for cachedCell, refreshed by CachedHere at most once a second
        /// while the grid cell stays the same.
        /// </summary>
        bool cachedHere;
        float cachedAt;
        /// <summary>
        /// Message from the last failed build. Enter retries it, and ResetInput or a new build
        /// clears it.
        /// </summary>
        string buildError;
        /// <summary>
        /// Owned here: each new build cancels and disposes the previous source, and CancelBuilding
        /// nulls it.
        /// </summary>
        CancellationTokenSource buildCancel;

        MapSurface surface;
        VisualElement pinsBox;
        VisualElement reticle;
        VisualElement header;
        VisualElement rowsBox;
        VisualElement keysBox;
        /// <summary>
        /// Frame on which the map last opened. Navigate ignores input on this frame and the one
        /// after.
        /// </summary>
        int openedFrame = -1;
        /// <summary>
        /// Positions of the pointers currently down, by pointer id. Two or more entries mean a
        /// pinch.
        /// </summary>
        readonly Dictionary<int, Vector2> fingers = new Dictionary<int, Vector2>();
        (bool, bool, int, bool, bool, int, int) keysShown = (false, false, -1, false, false, -1, -1);
        bool keysTouch;
        Label kicker;
        Label title;
        Label trail;
        Label hint;
        Label readout;
        ProgressMeter buildMeter;
        NeonCanvas headerTube;
        /// <summary>
        /// The header's neon flicker, ignited on each Open and OpenRoute.
        /// </summary>
        readonly NeonFlicker headerFlicker = new NeonFlicker(1, 41, false, true);
        /// <summary>
        /// Finger distance and midpoint at the previous pinch event. Each move zooms by the change
        /// in distance and pans by the change in midpoint.
        /// </summary>
        float pinchSpan;
        Vector2 pinchMiddle;

        VisualElement foundMark;

        /// <summary>
        /// Index-aligned with cityMarks, and both are rebuilt together by BuildCities and
        /// BuildMarks.
        /// </summary>
        readonly List<City> cities = new List<City>();
        readonly List<VisualElement> cityMarks = new List<VisualElement>();
        /// <summary>
        /// Index-aligned with State.Pins, which lets PlaceMarks use the pin index as the mark
        /// index.
        /// </summary>
        readonly List<VisualElement> placeMarks = new List<VisualElement>();
        /// <summary>
        /// The rows wanted this frame, rebuilt every frame. The widget lists below are a pool that
        /// only grows, so rows, names, values, glows and flickers share the same indices.
        /// </summary>
        readonly List<Row> rowsNow = new List<Row>();
        readonly List<string> rowNames = new List<string>();
        readonly List<Button> rows = new List<Button>();
        readonly List<Label> names = new List<Label>();
        readonly List<Label> values = new List<Label>();
        readonly List<NeonCanvas> glows = new List<NeonCanvas>();
        readonly List<NeonFlicker> flickers = new List<NeonFlicker>();
        /// <summary>
        /// Seeded from the tick count, so each run draws different flicker seeds for new rows.
        /// </summary>
        readonly System.Random random = new System.Random(Environment.TickCount);
        /// <summary>
        /// Index into rowsNow of the highlighted row. focusShown is the row whose tube was last
        /// lit, and -1 forces a relight.
        /// </summary>
        int focus = 0;
        int focusShown = -1;
        Level shownLevel = (Level)(-1);

        /// <summary>Boxes already on screen this frame, so a city name and a
        /// venue beside it are not asked to occupy the same space.</summary>
        readonly List<Rect> taken = new List<Rect>();
        /// <summary>
        /// Screen position recorded by Put for each mark this frame. Hang reads it to place the
        /// words.
        /// </summary>
        readonly Dictionary<VisualElement, Vector2> marked = new Dictionary<VisualElement, Vector2>();

        /// <summary>True when this is the world picking a home, rather than a
        /// match where we just want to see where we are.</summary>
        public bool PickingHome { get; private set; }

        /// <summary>
        /// Where the place chosen last time was built, on the arena grid, not
        /// merely where the window was centred around it.
        /// </summary>
        public double BuiltLatitude { get; private set; }
        /// <summary>
        /// Set in StartBuilding from the grid-snapped centre, before the build finishes.
        /// </summary>
        public double BuiltLongitude { get; private set; }

        /// <summary>
        /// Shared with the MapSurface, which draws from the same camera.
        /// </summary>
        public WorldMapState State { get; } = new WorldMapState();

        /// <summary>Whether the map may be left without an answer.</summary>
        public bool CanLeave { get; private set; } = true;

        /// <summary>
        /// What the camera says, which is also what arrows and Enter
        /// operate on.
        /// </summary>
        public Level LevelNow => State.Zoom < CityZoom ? Level.World
            : State.Zoom < StreetZoom ? Level.City : Level.Streets;

        /// <summary>
        /// Upper-cased names of the rows currently shown, refreshed in ShowRows.
        /// </summary>
        public IReadOnlyList<string> RowNames => rowNames;

        /// <summary>
        /// Wires the overlay's named elements and the pointer callbacks. It must run once before
        /// Open or OpenRoute, because both use surface, pinsBox and the labels found here.
        /// </summary>
        public void Initialize(PrototypeHud hud)
        {
            Load(hud, "WorldMapOverlay", 97);

            var root = Root.Q("map-root");
            // Inserted at index 0 so the map is drawn beneath the pins, reticle and shade that
            // come after it.
            surface = new MapSurface { State = State };
            root.Insert(0, surface);
            Safe("map-root", new[] { "", "map-pins", "map-reticle", "map-shade" });
            pinsBox = Root.Q("map-pins");
            reticle = Root.Q("map-reticle");
            header = Root.Q("map-header");
            rowsBox = Root.Q("map-rows");
            kicker = Root.Q<Label>("map-kicker");
            title = Root.Q<Label>("map-title");
            trail = Root.Q<Label>("map-trail");
            hint = Root.Q<Label>("map-hint");
            buildMeter = new ProgressMeter();
            // Placed just before the hint in the hint's parent, hidden until a build starts.
            hint.parent.Insert(hint.parent.IndexOf(hint), buildMeter);
            buildMeter.style.display = DisplayStyle.None;
            readout = Root.Q<Label>("map-readout");
            Root.Q<Label>("map-credit").text = "© OpenStreetMap contributors (ODbL) · Natural Earth · Protomaps";

            // The terrain is washed out behind the panel, fading towards the
            // open map.
            var shade = Root.Q("map-shade");
            // Strip -1 is a solid 760-pixel block at 0.9 opacity. Strips 0 to 13 are 22 pixels
            // wide from x=760 and fade out with a smoothstep of (strip+1)/15. Strip 0 keeps about
            // 0.889 and strip 13 about 0.012, so the shade ends near x=1068.
            for (var strip = -1; strip < 14; strip++)
            {
                var part = new VisualElement { pickingMode = PickingMode.Ignore };
                part.AddToClassList("map-shade-strip");
                part.style.left = strip < 0 ? 0 : 760 + strip * 22;
                part.style.width = strip < 0 ? 760 : 22;
                var keep = strip < 0 ? 0.9f : 0.9f * (1f - Mathf.SmoothStep(0f, 1f, (strip + 1) / StreetView));
                part.style.backgroundColor = new Color(0.024f, 0.016f, 0.047f, keep);
                shade.Add(part);
            }

            // The header's glow is inserted first so it sits behind the header's text.
            headerTube = new NeonCanvas(NeonCanvas.Form.Card, 22f, 3.1f, 70, 29, 0.8f) { Tint = Cyan };
            header.Insert(0, headerTube);

            // Registered once here; the same handlers serve both destination picking and route
            // editing.
            HookPointer();
        }

        /// <summary>
        /// Enters destination mode. It rebuilds pins, cities and marks from the catalogue, frames
        /// the given spot (or a default world view), clears all input and search state, and resets
        /// the focus sentinels. The next Update then rebuilds the rows from scratch.
        /// </summary>
        public void Open(bool home, bool canLeave, ArenaCatalog catalog, double? latitude = null, double? longitude = null, float zoom = WorldView, int pin = -1)
        {
            // Leaving route mode first hides the course layer, so a line from an earlier edit is
            // not drawn over the destination map.
            EditingRoute = false;
            if (layer != null) layer.style.display = DisplayStyle.None;
            PickingHome = home;
            CanLeave = canLeave;
            tiles ??= new WorldMapTileService(null, 64, null, null);
            surface.Tiles = tiles;

            // The order matters: pins must exist before BuildCities groups them, and the cities
            // must exist before BuildMarks makes one mark per city.
            State.PopulatePinsFromCatalog(catalog);
            BuildCities();
            BuildMarks();

            // A caller that knows where to start says so; otherwise the whole
            // Earth is framed.
            if (latitude.HasValue && longitude.HasValue)
                State.SnapTo(latitude.Value, longitude.Value, zoom, pin);
            else
                State.SnapTo(34.0, -45.0, WorldView);

            // Clears typing, any build and any search, and records this frame so the keypress that
            // opened the map is ignored.
            ResetInput();
            focus = 0;
            // Setting focusShown and shownLevel to "none" makes the first RefreshRows reset focus
            // to row 0 and relight its tube.
            focusShown = -1;
            shownLevel = (Level)(-1);

            kicker.text = home ? Loc.T("YOUR GARAGE") : Loc.T("NEXT MATCH");
            title.text = home ? Loc.T("WHERE IS YOUR GARAGE?") : Loc.T("SELECT LOCATION");
            headerFlicker.Ignite(Time.unscaledTime, 0.05f);
            SetVisible(true);
        }

        /// <summary>
        /// Also stops typing and cancels any build, silently, before hiding.
        /// </summary>
        public void Close()
        {
            ResetInput();
            SetVisible(false);
        }

        /// <summary>
        /// Shared by Open, Close and OpenRoute. The build is cancelled without a sound, and results
        /// get a new list rather than being cleared in place.
        /// </summary>
        void ResetInput()
        {
            StopTyping();
            CancelBuilding(false);
            searching = dragging = false;
            query = lastQuery = "";
            results = new List<GeocodeResult>();
            found = null;
            buildError = null;
            // Navigate skips input while Time.frameCount is at most this plus one.
            openedFrame = Time.frameCount;
        }

        /// <summary>
        /// Cancels an unfinished build so its callbacks do nothing, then releases the tile service.
        /// </summary>
        void OnDestroy()
        {
            CancelBuilding(false);
            tiles?.Dispose();
        }

        // ---- Places ------------------------------------------------------

        void BuildCities()
        {
            // Groups pins into cities by an exact match on pin.City, storing pin indices. Each
            // city is then placed at the mean position of its pins: two pins at latitude 51.50 and
            // 51.52 give 51.51.
            cities.Clear();
            for (var i = 0; i < State.Pins.Count; i++)
            {
                var pin = State.Pins[i];
                // A linear search per pin, so the cost grows with pins times cities.
                var city = cities.Find(c => c.Name == pin.City);
                if (city == null) cities.Add(city = new City { Name = pin.City });
                city.Places.Add(i);
            }
            foreach (var city in cities)
            {
                foreach (var i in city.Places) { city.Lat += State.Pins[i].Lat; city.Lon += State.Pins[i].Lon; }
                // Never divides by zero, because a city is only created when its first place is
                // added.
                city.Lat /= city.Places.Count;
                city.Lon /= city.Places.Count;
            }
        }

        /// <summary>
        /// Recreates every mark: one per city and one per pin, in the same order as cities and
        /// State.Pins, plus the found mark. Clicking a mark plays a sound and flies to that city or
        /// place.
        /// </summary>
        void BuildMarks()
        {
            pinsBox.Clear();
            cityMarks.Clear(); placeMarks.Clear();

            foreach (var city in cities)
            {
                var mark = Mark("map-city", Upper(city.Name), Loc.F("{0, plural, one {# PLACE} other {# PLACES}}", city.Places.Count));
                mark.RegisterCallback<ClickEvent>(_ => { PrototypeHud.PlayUi(ProceduralSounds.UiSelect, 0.5f); FlyToCity(city); });
                cityMarks.Add(mark);
            }
            for (var i = 0; i < State.Pins.Count; i++)
            {
                // A for loop's variable is shared by all closures in the loop. Without this copy,
                // every click handler would see i equal to State.Pins.Count.
                var index = i;
                var mark = Mark("map-place", Upper(District(State.Pins[i])), null);
                mark.RegisterCallback<ClickEvent>(_ => { PrototypeHud.PlayUi(ProceduralSounds.UiSelect, 0.5f); FlyToPlace(index); });
                placeMarks.Add(mark);
            }

            // Where the last search landed.
            foundMark = Mark("map-found", "", null);
            // The found mark only shows where a search landed and does not react to pointer
            // events.
            foundMark.pickingMode = PickingMode.Ignore;
        }

        /// <summary>
        /// Builds a dot and a label block, with a second line only when one is given. It tags the
        /// element with map-mark plus the kind, and adds it to pinsBox.
        /// </summary>
        VisualElement Mark(string kind, string name, string line)
        {
            var mark = new VisualElement();
            mark.AddToClassList("map-mark");
            mark.AddToClassList(kind);

            var dot = new VisualElement();
            dot.AddToClassList("map-mark-dot");
            mark.Add(dot);

            var words = new VisualElement();
            words.AddToClassList("map-mark-words");
            var label = new Label(name) { pickingMode = PickingMode.Ignore };
            label.AddToClassList("map-mark-name");
            label.AddToClassList("f-b");
            words.Add(label);
            if (line != null)
            {
                var stats = new Label(line) { pickingMode = PickingMode.Ignore };
                stats.AddToClassList("map-mark-line");
                stats.AddToClassList("f-b");
                words.Add(stats);
            }
            mark.Add(words);
            pinsBox.Add(mark);
            return mark;
        }

        // ---- Per frame ------------------------------------------------------

        void Update()
        {
            // Does nothing while hidden or before Initialize has made the surface.
            if (!IsVisible || surface == null) return;
            var at = Time.unscaledTime;
            // The step is capped at 0.1 s, so one long frame does not jump the camera animation.
            State.Update(Mathf.Min(Time.unscaledDeltaTime, 0.1f));

            var size = Root.layout.size;
            // Before the first layout pass the root has no size, and Focus would be meaningless.
            if (size.x <= 10 || size.y <= 10) return;
            // The focus point is the centre of the area right of the panel. The surface, reticle,
            // cross and keyboard zoom all treat it as the middle of the view.
            surface.Focus = new Vector2((PanelRight + size.x) / 2f, size.y / 2f);
            surface.MarkDirtyRepaint();

            // Editing a route takes the place of the destination rows: the
            // reticle, the rows and the search all belong to picking a
            // destination, and none of them mean anything on a course.
            if (EditingRoute)
            {
                reticle.style.display = DisplayStyle.None;
                UpdateRoute(size);
                RouteRows();
                trail.text = RouteTrail();
                readout.text = RouteReadout();
            }
            else
            {
                // Runs before PlaceMarks, so a selection dropped this frame is already unstyled
                // when the marks are placed.
                DropDriftedPin();
                PlaceMarks(size);
                PlaceReticle();
                RefreshRows();
                trail.text = Trail();
                readout.text = Readout();
            }

            // Runs in both modes; ShowKeys itself skips the rebuild when nothing relevant has
            // changed.
            ShowKeys();
            headerTube.Focus = 1f;
            headerTube.SetLevel(0, headerFlicker.Level(0, at, true));
            headerTube.Render(at);

            // Only rows in use are rendered. Pooled rows beyond rowsNow.Count stay hidden and
            // unrendered.
            for (var i = 0; i < glows.Count && i < rowsNow.Count; i++)
            {
                var focused = i == focus;
                glows[i].Focus = focused ? 1 : 0;
                glows[i].SetLevel(0, flickers[i].Level(0, at, focused));
                glows[i].Render(at);
            }
        }

        /// <summary>
        /// A place the player has moved away from is no longer the place in
        /// the box, so its selection is dropped once the map has settled far
        /// enough from it.
        /// </summary>
        void DropDriftedPin()
        {
            // Settled waits for any flight to finish, so a selection is not dropped while the
            // camera is still flying to it.
            var i = State.SelectedPinIndex;
            if (i < 0 || i >= State.Pins.Count || !State.Settled) return;
            // With PinReach at 700 m, panning about 0.007° of latitude away from the pin (roughly
            // 770 m) drops it.
            if (Metres(State.CenterLat, State.CenterLon, State.Pins[i].Lat, State.Pins[i].Lon) > PinReach)
                State.SelectedPinIndex = -1;
        }

        /// <summary>
        /// Cities fade out and places fade in as the zoom grows. Boxes are
        /// tested against what is already hung before theirs is drawn.
        /// </summary>
        void PlaceMarks(Vector2 size)
        {
            // Alphas cross-fade over 1.2 zoom levels each. At zoom 8, cities show at (8.6−8)/1.2 =
            // 0.5 and places at (8−7.8)/1.2 ≈ 0.17. Cities are gone by 8.6 and places reach full
            // strength at 9.0.
            var zoom = State.Zoom;
            var cityAlpha = Mathf.Clamp01((8.6f - zoom) / 1.2f);
            var placeAlpha = Mathf.Clamp01((zoom - 7.8f) / 1.2f);
            // Cleared each frame. Cities are hung before places, so city names win any overlap
            // with place names.
            taken.Clear();

            // Hang is only called for marks that Put actually showed, since it reads the position
            // Put recorded.
            for (var i = 0; i < cities.Count; i++)
                if (Put(cityMarks[i], cities[i].Lat, cities[i].Lon, cityAlpha, size))
                    Hang(cityMarks[i], Upper(cities[i].Name), 14f, 20f, 40f);

            // The chosen place first, so where two are too close its words
            // are the ones that keep their full place.
            for (var pass = 0; pass < 2; pass++)
                for (var i = 0; i < placeMarks.Count; i++)
                {
                    // Parsed as (i == selected) != (pass == 0). Pass 0 handles only the selected
                    // pin and pass 1 handles the rest.
                    if (i == State.SelectedPinIndex != (pass == 0)) continue;
                    var pin = State.Pins[i];
                    placeMarks[i].EnableInClassList("map-mark-chosen", i == State.SelectedPinIndex);
                    // A mark off screen or fully faded is skipped before any words are hung.
                    if (!Put(placeMarks[i], pin.Lat, pin.Lon, placeAlpha, size)) continue;
                    // While a place is still only a dot, it takes no room and
                    // shows no words.
                    if (zoom >= 9.4f)
                        Hang(placeMarks[i], Upper(District(pin)), 12f, 13f, 26f);
                    else
                        placeMarks[i].AddToClassList("map-mark-quiet");
                }

            // Drawn at full opacity whenever a search result exists, regardless of zoom.
            if (found.HasValue) Put(foundMark, found.Value.Lat, found.Value.Lon, 1f, size);
            else foundMark.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// Projects the position, and shows the mark only when its alpha exceeds 0.01 and its dot
        /// lies within 200 px beyond the sides or 60 px beyond the top and bottom, so words can
        /// reach into view. When shown, it records the position for Hang and returns true.
        /// </summary>
        bool Put(VisualElement mark, double lat, double lon, float alpha, Vector2 size)
        {
            var at = surface.ToScreen(lat, lon);
            // The wider horizontal margin leaves room for words that run sideways from a dot just
            // off screen.
            var seen = alpha > 0.01f && at.x > -200 && at.x < size.x + 200 && at.y > -60 && at.y < size.y + 60;
            mark.style.display = seen ? DisplayStyle.Flex : DisplayStyle.None;
            if (!seen) return false;
            mark.style.translate = new Translate(at.x, at.y);
            mark.style.opacity = alpha;
            marked[mark] = at;
            return true;
        }

        /// <summary>
        /// Words go to the side with room; failing that, they are not drawn.
        /// `above` and `tall` place the box against the dot.
        /// </summary>
        void Hang(VisualElement mark, string words, float perLetter, float above, float tall)
        {
            // Width is estimated from the letter count: "PARIS" as a city gives 24 + 5×14 = 94 px
            // wide and 40 px tall, starting 20 px above the dot. The right side is preferred. The
            // left side is used only when the right overlaps something and the left does not. If
            // both overlap, the words are hidden and reserve nothing.
            var at = marked[mark];
            var width = 24f + words.Length * perLetter;
            var right = new Rect(at.x + 14, at.y - above, width, tall);
            var left = new Rect(at.x - 14 - width, at.y - above, width, tall);
            // Right is also used when both sides are free, so leftSide holds only when the right
            // is taken.
            var leftSide = Overlaps(right) && !Overlaps(left);
            var hidden = Overlaps(right) && Overlaps(left);
            mark.EnableInClassList("map-mark-left", leftSide);
            // Hidden words leave the dot where it is.
            mark.EnableInClassList("map-mark-quiet", hidden);
            // Only the side actually used is reserved for the marks that come after.
            if (!hidden) taken.Add(leftSide ? left : right);
        }

        /// <summary>
        /// A linear check against every box reserved so far this frame.
        /// </summary>
        bool Overlaps(Rect rect)
        {
            foreach (var box in taken) if (box.Overlaps(rect)) return true;
            return false;
        }

        /// <summary>
        /// Shown only at street level. It is sized from the centre latitude and zoom, centred on
        /// Focus, and lit as ready when the box is a catalogue place or a square built before.
        /// </summary>
        void PlaceReticle()
        {
            var streets = LevelNow == Level.Streets;
            reticle.style.display = streets ? DisplayStyle.Flex : DisplayStyle.None;
            if (!streets) return;

            // The box is the footprint of the arena that would be built here.
            var side = WorldMapProjection.ArenaFootprintPixels(State.CenterLat, State.Zoom, 1100f, 1000f, 256);
            // The footprint in pixels depends on latitude and zoom, so it changes size while
            // zooming.
            reticle.style.width = side.x;
            reticle.style.height = side.y;
            // Translated by half its size so its centre sits exactly on Focus.
            reticle.style.translate = new Translate(surface.Focus.x - side.x / 2f, surface.Focus.y - side.y / 2f);

            // Ready when this square is a known place or already built.
            reticle.EnableInClassList("map-reticle-ready", SpotPlace() >= 0 || CachedHere());
        }

        // ---- Rows --------------------------------------------------------

        void RefreshRows()
        {
            // Rebuilt from nothing every frame. The contents depend only on the level, nearby
            // city, search state and build state, so the rows follow the camera without separate
            // bookkeeping.
            rowsNow.Clear();
            var level = LevelNow;
            // Not looked up at world level, where it is not used.
            var here = level == Level.World ? null : CityNear();

            // World lists cities, search and an optional way out. City lists its places, any
            // street, search and zoom out. Streets puts the drive or park row first, then places,
            // search and zoom out.
            switch (level)
            {
                case Level.World:
                    foreach (var city in cities)
                    {
                        var target = city;
                        Add(city.Name, Loc.F("{0, plural, one {# PLACE} other {# PLACES}}", city.Places.Count), () => FlyToCity(target));
                    }
                    SearchRows();
                    // Only offered when the caller allowed leaving. Otherwise the world level has
                    // no way back.
                    if (CanLeave) Add(Loc.T("BACK"), PickingHome ? Loc.T("KEEP MY GARAGE") : Loc.T("TO THE MENU"), Leave);
                    break;

                case Level.City:
                    if (here != null) PlaceRows(here);
                    // Flies deeper over the current centre rather than to any particular place.
                    Add(Loc.T("ANY STREET"), Loc.T("ZOOM IN ON THE MAP"), () => State.FlyTo(State.CenterLat, State.CenterLon, StreetView));
                    SearchRows();
                    Add(Loc.T("THE WORLD"), Loc.T("ZOOM OUT"), () => State.FlyTo(State.CenterLat, State.CenterLon, WorldView));
                    break;

                case Level.Streets:
                    // The confirm row comes first, so focus lands on it whenever the zoom crosses
                    // into street level.
                    Add(PickingHome ? Loc.T("PARK MY GARAGE HERE") : Loc.T("DRIVE HERE"), SpotLine(), Confirm);
                    if (here != null) PlaceRows(here);
                    SearchRows();
                    Add(Loc.T("ZOOM OUT"), here != null ? here.Name : Loc.T("THE CITY"), () => State.FlyTo(State.CenterLat, State.CenterLon, CityView));
                    break;
            }

            // A level change puts the cursor back at the top. For example, zooming past 12.5 lands
            // on the drive row.
            if (level != shownLevel) { shownLevel = level; focus = 0; }
            // The row count changes as results arrive or places come into range, so focus is kept
            // in range. With no rows it stays 0.
            focus = Mathf.Clamp(focus, 0, Mathf.Max(0, rowsNow.Count - 1));
            ShowRows();
            hint.text = Hint();
            // Only visible while building; SpotLine shows the percentage in the first row.
            buildMeter.style.display = building ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>
        /// Both texts are upper-cased; Upper turns null or empty into "".
        /// </summary>
        void Add(string name, string value, Action act)
        {
            rowsNow.Add(new Row { Name = Upper(name), Value = Upper(value), Act = act });
        }

        /// <summary>
        /// Lists each place in the city. The line says "YOU ARE HERE" at street level for the
        /// selected pin, or, when none is selected, for the catalogue place under the box.
        /// Otherwise it shows the part of the title before the comma, or "READY TO DRIVE".
        /// </summary>
        void PlaceRows(City city)
        {
            foreach (var index in city.Places)
            {
                var pin = State.Pins[index];
                // The catalogue fallback applies only when no pin is selected, so two places
                // cannot both claim to be here.
                var built = index == State.SelectedPinIndex
                    || (State.SelectedPinIndex < 0 && SpotPlace() == pin.CatalogIndex);
                var area = Area(pin);
                // The "YOU ARE HERE" line is limited to street level, since at city level the box
                // is not shown.
                var line = built && LevelNow == Level.Streets ? Loc.T("YOU ARE HERE") : area.Length > 0 ? area : Loc.T("READY TO DRIVE");
                var placeIndex = index;
                Add(District(pin), line, () => FlyToPlace(placeIndex));
            }
        }

        /// <summary>
        /// The search row comes first, and each geocode result follows as a row that flies there.
        /// Names are shortened to 18 characters and descriptions to 30.
        /// </summary>
        void SearchRows()
        {
            // Priority: the text being typed with a cursor, then "SEARCHING…", then the last
            // query, then the prompt.
            var prompt = typing ? query + "_" : searching ? Loc.T("SEARCHING…") : lastQuery.Length > 0 ? lastQuery : Loc.T("TYPE ANY PLACE ON EARTH");
            Add(Loc.T("SEARCH"), prompt, StartTyping);
            foreach (var result in results)
            {
                var picked = result;
                Add(Shorten(result.ShortName, 18), Shorten(result.DisplayName, 30), () => FlyToResult(picked));
            }
        }

        /// <summary>
        /// What ENTER on the box will do: take a known place, build the
        /// streets, or report the build in progress or its failure.
        /// </summary>
        string SpotLine()
        {
            // The build in progress wins, then a failed build, then a catalogue place, then
            // whether the square was built before. A meter showing 0.437 reads as 43%.
            if (building) return Loc.F("BUILDING THE STREETS · {0}%", Mathf.FloorToInt(buildMeter.Shown * 100f));
            if (buildError != null) return Loc.F("COULD NOT BUILD · {0} TRIES AGAIN", "ENTER");
            var built = SpotPlace();
            // A catalogue place under the box is answered directly by Confirm, with no build.
            if (built >= 0) return Loc.F("{0} · READY", PinTitle(built));
            if (!CachedHere()) return Loc.T("BUILT FROM ITS REAL STREETS");
            return Loc.T("BUILT BEFORE · READY");
        }

        /// <summary>
        /// Whether the square under the box has been built before. The answer
        /// is asked again when the square changes, at most once a second
        /// while it stays, and every time during a build.
        /// </summary>
        bool CachedHere()
        {
            // Snaps the centre to the arena grid, so every centre within one cell shares one
            // answer.
            var cell = RuntimeArenaBuilder.OnGrid(State.CenterLat, State.CenterLon);
            // Asked again when the cell changes, when more than a second has passed, or on every
            // call while building, since a build may write this cell.
            if (building || cachedCell != cell || Time.unscaledTime > cachedAt + 1f)
            {
                cachedHere = RuntimeArenaBuilder.IsCached(cell.Item1, cell.Item2);
                cachedAt = Time.unscaledTime;
            }
            // Forgetting the cell during a build means the first check after the build ends asks
            // again, rather than trusting a stale answer.
            cachedCell = building ? default((double, double)?) : cell;
            return cachedHere;
        }

        /// <summary>
        /// A selected catalogue pin wins. Otherwise CatalogAt is asked about the centre, and a
        /// missing delegate gives -1.
        /// </summary>
        int SpotPlace() => State.SelectedPinIndex is int pin && pin >= 0 && pin < State.Pins.Count && State.Pins[pin].IsCatalog
            ? State.Pins[pin].CatalogIndex : CatalogAt?.Invoke(State.CenterLat, State.CenterLon) ?? -1;

        /// <summary>
        /// Looks the pin up by catalogue index rather than pin index; with no match it falls back
        /// to "THIS PLACE".
        /// </summary>
        string PinTitle(int catalogIndex)
        {
            var pin = State.Pins.Find(p => p.CatalogIndex == catalogIndex);
            return pin == null ? Loc.T("THIS PLACE") : Upper(District(pin));
        }

        /// <summary>
        /// Grows the row pool to fit, hides unused rows, and assigns text only where it changed.
        /// When focus moves, it powers down the old row's tube, ignites the new one and moves the
        /// active class.
        /// </summary>
        void ShowRows()
        {
            while (rows.Count < rowsNow.Count) AddRow();
            // Rebuilt on every call, so RowNames always matches what is on screen.
            rowNames.Clear();
            for (var i = 0; i < rows.Count; i++)
            {
                var used = i < rowsNow.Count;
                rows[i].style.display = used ? DisplayStyle.Flex : DisplayStyle.None;
                if (!used) continue;
                rowNames.Add(rowsNow[i].Name);
                // Unchanged rows are left untouched even though this runs every frame.
                if (names[i].text != rowsNow[i].Name) names[i].text = rowsNow[i].Name;
                if (values[i].text != rowsNow[i].Value) values[i].text = rowsNow[i].Value;
            }

            // The tube flips between rows, not only when the menu opens.
            if (focus == focusShown) return;
            var at = Time.unscaledTime;
            // focusShown can be -1 or past the pool, so it is range-checked before use.
            if (focusShown >= 0 && focusShown < flickers.Count) flickers[focusShown].PowerDown(at);
            // The new row ignites with no delay, unlike the header, which is given 0.05.
            if (focus < flickers.Count) flickers[focus].Ignite(at, 0f);
            focusShown = focus;
            for (var i = 0; i < rows.Count; i++) rows[i].EnableInClassList("pause-row-active", i == focus);
        }

        /// <summary>
        /// Adds one pooled row with its glow, flicker, name and value labels. The index is
        /// captured, so clicking always chooses this slot, whichever row currently fills it.
        /// </summary>
        void AddRow()
        {
            var index = rows.Count;
            var row = Unfocusable(new Button());
            row.AddToClassList("pause-row");
            row.AddToClassList("settings-row");

            // Each row is its own piece of lit glass, hot when it has the
            // cursor and out when it does not.
            var glow = new NeonCanvas(NeonCanvas.Form.Card, StreetView, 2.3f, 34f, index * 11 + 7, 0.86f) { Tint = Cyan };
            // Each row's NeonCanvas gets a different seed from its index, so the tubes do not
            // flicker in step.
            row.Add(glow);
            var flicker = new NeonFlicker(1, random.Next(), false, true);
            // Powered down since the start of time, so a new row is dark until focus ignites it.
            flicker.PowerDown(float.NegativeInfinity);

            var label = new Label { pickingMode = PickingMode.Ignore };
            label.AddToClassList("pause-row-label");
            row.Add(label);
            var value = new Label { pickingMode = PickingMode.Ignore };
            value.AddToClassList("settings-value");
            row.Add(value);

            // Choose checks the index against the current rowsNow, so a click on a stale slot is
            // ignored.
            row.clicked += () => Choose(index);
            // Hovering moves the keyboard focus too, keeping mouse and keys on the same row.
            row.RegisterCallback<PointerEnterEvent>(_ => focus = index);
            rowsBox.Add(row);
            rows.Add(row);
            names.Add(label);
            values.Add(value);
            glows.Add(glow);
            flickers.Add(flicker);
        }

        /// <summary>
        /// A breadcrumb: world alone, then the nearest city or "SOMEWHERE", then at street level
        /// the catalogue place, a nearby search result, or "THIS STREET".
        /// </summary>
        string Trail()
        {
            var level = LevelNow;
            if (level == Level.World) return Loc.T("THE WORLD");
            var city = CityNear();
            var cityName = city != null ? Upper(city.Name) : Loc.T("SOMEWHERE");
            var trail = Loc.T("THE WORLD") + "  ›  " + cityName;
            if (level != Level.Streets) return trail;
            var built = SpotPlace();
            // The search result names the spot only while the centre is within PinReach of it,
            // trimmed to 22 characters.
            return trail + "  ›  " + (built >= 0 ? PinTitle(built)
                : found.HasValue && Metres(State.CenterLat, State.CenterLon, found.Value.Lat, found.Value.Lon) < PinReach ? Upper(Shorten(found.Value.ShortName, 22)) : Loc.T("THIS STREET"));
        }

        /// <summary>
        /// Degrees are shown unsigned with a hemisphere letter. Invariant culture keeps a dot as
        /// the decimal mark in every language: latitude -12.345678 at zoom 9.25 reads "12.3457° S …
        /// ZOOM 9.3" (the ZOOM word is localised).
        /// </summary>
        string Readout()
        {
            var lat = State.CenterLat;
            var lon = State.CenterLon;
            return string.Format(CultureInfo.InvariantCulture, "{0:0.0000}° {1}   {2:0.0000}° {3}   ·   {5} {4:0.0}", System.Math.Abs(lat), lat >= 0 ? "N" : "S", System.Math.Abs(lon), lon >= 0 ? "E" : "W", State.Zoom, Loc.T("ZOOM"));
        }

        /// <summary>
        /// Priority: typing, then building, then a build error, then the level's advice.
        /// </summary>
        string Hint()
        {
            if (typing) return Loc.F("FIND A PLACE:  {0}", query.ToUpperInvariant()) + "_";
            if (building) return Loc.F("{0} CANCELS", "ESC");
            if (buildError != null) return Loc.Upper(buildError);
            if (LevelNow != Level.Streets) return Loc.T("ZOOM IN ON A CITY, OR FIND ANY PLACE ON EARTH");
            return Loc.T("THE BOX IS THE PLACE THE GAME BUILDS:\nMOVE IT WHERE YOU WANT TO DRIVE, THEN DRIVE HERE");
        }

        /// <summary>
        /// Nearest city centre within 120 km, or null when none is that close.
        /// </summary>
        City CityNear()
        {
            City best = null;
            // The starting best distance is the limit, so cities farther away never win.
            var bestMetres = CityReach * 1000.0;
            foreach (var city in cities)
            {
                var metres = Metres(State.CenterLat, State.CenterLon, city.Lat, city.Lon);
                if (metres < bestMetres) { best = city; bestMetres = metres; }
            }
            return best;
        }

        /// <summary>
        /// Flies to the mean position of the city's places at city zoom; the level follows once the
        /// zoom passes 5.5.
        /// </summary>
        void FlyToCity(City city) => State.FlyTo(city.Lat, city.Lon, CityView);
        /// <summary>
        /// Passes the pin index, so the flight also selects the pin.
        /// </summary>
        void FlyToPlace(int pin) => State.FlyTo(State.Pins[pin].Lat, State.Pins[pin].Lon, StreetView, pin);

        /// <summary>The part of a catalogue title after its last comma.</summary>
        static string District(HotspotPin pin)
        {
            // Splits at the last ", ": "Old Town, Riverside" gives "Riverside". The comma must be
            // past index 0, so a title starting with ", " is kept whole.
            var comma = pin.Title.LastIndexOf(", ", StringComparison.Ordinal);
            return comma > 0 ? pin.Title.Substring(comma + 2) : pin.Title;
        }

        /// <summary>The part of a catalogue title before its last comma.</summary>
        static string Area(HotspotPin pin)
        {
            // The same split as District but keeps the part before: "Old Town, Riverside" gives
            // "Old Town". A title without a comma gives "".
            var comma = pin.Title.LastIndexOf(", ", StringComparison.Ordinal);
            return comma > 0 ? pin.Title.Substring(0, comma) : "";
        }

        /// <summary>
        /// Null or empty gives "", so callers can pass optional text.
        /// </summary>
        internal static string Upper(string text) => string.IsNullOrEmpty(text) ? "" : StreetTracker.Caps(text);

        /// <summary>
        /// The result is at most `most` characters including the ellipsis. For "Main St,
        /// Springfield" with 9, the first 8 characters "Main St," are trimmed of the trailing comma
        /// and space, giving "Main St…".
        /// </summary>
        static string Shorten(string text, int most) =>
            string.IsNullOrEmpty(text) ? "" : text.Length <= most ? text : text.Substring(0, most - 1).TrimEnd(' ', ',') + "…";

        /// <summary>
        /// An equirectangular estimate: longitude degrees are scaled by the cosine of the mean
        /// latitude, with 111320 m per degree east at the equator and 110574 m per degree north. A
        /// latitude difference of 0.01° gives about 1106 m, beyond PinReach.
        /// </summary>
        static double Metres(double lat1, double lon1, double lat2, double lon2)
        {
            var east = (lon2 - lon1) * 111320.0 * Math.Cos((lat1 + lat2) * Math.PI / 360.0);
            var north = (lat2 - lat1) * 110574.0;
            return Math.Sqrt(east * east + north * north);
        }

        // ---------------------------------------------------------------
        // Pointer
        // ---------------------------------------------------------------

        void ZoomAt(Vector2 point, float levels)
        {
            // The view size passed in is twice Focus: PanelRight plus the root width, by the root
            // height.
            State.ZoomAtPoint(levels, point, surface.Focus.x * 2f, surface.Focus.y * 2f);
        }

        (float span, Vector2 middle) Pinch()
        {
            // Takes the first two fingers in dictionary enumeration order and returns their
            // distance and midpoint. It is only called when at least two are down.
            var first = default(Vector2);
            var second = default(Vector2);
            var count = 0;
            foreach (var finger in fingers.Values)
            {
                if (count == 0) first = finger;
                else if (count == 1) second = finger;
                count++;
            }
            return ((second - first).magnitude, (first + second) / 2f);
        }

        /// <summary>
        /// Registers all pointer handling on the surface. The route editor gets the first say on
        /// press, move and release, and map dragging, pinching and clicking act only when it
        /// declines.
        /// </summary>
        void HookPointer()
        {
            // Scroll to zoom where the wheel is.
            surface.RegisterCallback<WheelEvent>(e =>
            {
                // Wheel up (negative delta.y) zooms in around the cursor: a delta of -3 gives
                // +0.36 levels, and one event never exceeds one level.
                ZoomAt(e.localMousePosition, Mathf.Clamp(-e.delta.y * WheelStep, -1f, 1f));
                e.StopPropagation();
            });

            // Drag to move; two fingers to move and to zoom.
            surface.RegisterCallback<PointerDownEvent>(e =>
            {
                // Recorded before the finger count is checked, so the second finger down starts
                // the pinch.
                fingers[e.pointerId] = e.localPosition;
                // A second finger starts a pinch. It drops any drag and sets travelled high so
                // that releasing does not count as a click.
                if (fingers.Count >= 2) { var p = Pinch(); pinchSpan = p.span; pinchMiddle = p.middle; dragging = false; travelled = 100f; surface.CapturePointer(e.pointerId); return; }
                travelled = 0f;
                // The route editor may take the press (painting, holding a point, aiming the
                // strip); if so the map does not pan.
                if (RoutePointerDown(e)) return;
                // Left, right and middle buttons may drag the map. In route mode only the left
                // button edits, which is how a right drag moves the map there.
                if (e.button > 2) return;
                dragging = true;
                dragFrom = e.position;
                surface.CapturePointer(e.pointerId);
            });
            surface.RegisterCallback<PointerMoveEvent>(e =>
            {
                // Only fingers already recorded on press are tracked, so a hover move does not
                // start a pinch.
                if (fingers.ContainsKey(e.pointerId)) fingers[e.pointerId] = e.localPosition;
                if (fingers.Count >= 2)
                {
                    var p = Pinch();
                    // Zoom follows the log2 of the distance ratio: spreading from 100 to 141 px
                    // zooms in about half a level. Each step is capped at one level, and spans of
                    // 12 px or less are ignored.
                    if (pinchSpan > 12f && p.span > 12f) ZoomAt(p.middle, Mathf.Clamp(Mathf.Log(p.span / pinchSpan, 2f), -1f, 1f));
                    // The pinch also pans by the movement of its midpoint, so two fingers move and
                    // zoom together.
                    State.PanByPixels(p.middle.x - pinchMiddle.x, p.middle.y - pinchMiddle.y, 0, 0);
                    pinchSpan = p.span;
                    pinchMiddle = p.middle;
                    return;
                }
                // The route editor sees every move first, which also records where the pointer is
                // for the cross and hover.
                if (RoutePointerMove(e)) return;
                if (!dragging) return;
                // Panel coordinates are used for the drag, and dragFrom is advanced each event, so
                // the map pans by the step since the last move.
                var delta = (Vector2)e.position - dragFrom;
                dragFrom = e.position;
                travelled += delta.magnitude;
                State.PanByPixels(delta.x, delta.y, 0, 0);
            });
            surface.RegisterCallback<PointerUpEvent>(e =>
            {
                // Lifting one finger of a pinch must not strand the other as
                // a drag, or the next touch would continue from nowhere.
                var pinched = fingers.Count >= 2;
                // Removed only after the pinch state is read, so lifting one of two fingers is
                // still known as the end of a pinch.
                fingers.Remove(e.pointerId);
                // The route editor is not told about the end of a pinch, so lifting one finger
                // does not add a point or end a paint.
                if (!pinched) RoutePointerUp(e);
                dragging = false;
                if (surface.HasPointerCapture(e.pointerId)) surface.ReleasePointer(e.pointerId);
            });
            // A cancelled pointer leaves the pinch but keeps any drag state until the next press
            // resets it.
            surface.RegisterCallback<PointerCancelEvent>(e => fingers.Remove(e.pointerId));

            surface.RegisterCallback<ClickEvent>(e =>
            {
                // A drag is not a click, and neither is a route being built.
                if (EditingRoute || travelled > ClickSlop) return;
                // A double click reuses the spot of its first click, so both clicks aim at the
                // same place even though the map has started flying.
                if (e.clickCount == 1) clickedAt = surface.ToMap(e.localPosition);
                // A single click centres the map on the spot at the current zoom; a double click
                // also zooms in by 1.5 levels.
                State.FlyTo(clickedAt.Item1, clickedAt.Item2, e.clickCount >= 2 ? State.Zoom + 1.5f : State.Zoom);
            });
            // The route editor then shows the cross instead of following a pointer that has left.
            surface.RegisterCallback<PointerLeaveEvent>(_ => pointerInside = false);
        }

        /// <summary>
        /// Listens to text input on the current keyboard. With no keyboard, typing is still on but
        /// no characters arrive, and TypeKeys stops it on the next frame.
        /// </summary>
        void StartTyping()
        {
            if (typing) return;
            typing = true;
            query = "";
            typingKeyboard = Keyboard.current;
            // Typed characters arrive through this event rather than by polling, so OnText must be
            // unsubscribed in StopTyping.
            if (typingKeyboard != null) typingKeyboard.onTextInput += OnText;
        }

        void StopTyping()
        {
            // The on-screen keyboard is hidden only when typing was actually on.
            if (typing) SteamDeck.HideKeyboard();
            typing = false;
            if (typingKeyboard != null) typingKeyboard.onTextInput -= OnText;
            typingKeyboard = null;
        }

        void OnText(char c)
        {
            // Control characters are dropped here because backspace and enter are handled by
            // polling in TypeKeys. Queries stop at 48 characters.
            if (!typing || char.IsControl(c) || query.Length >= 48) return;
            query += c;
        }

        /// <summary>
        /// Keys and pad, polled once a frame. The frame the map opens is
        /// skipped, so the press that opened it does not act on it too.
        /// </summary>
        public void Navigate()
        {
            // Skips the frame the map opened on and the one after, so the press that opened it
            // does nothing here.
            if (Time.frameCount <= openedFrame + 1) return;
            var keyboard = Keyboard.current;
            var pad = Gamepad.current;
            // While typing, keys go only to the query, so letters like W, A, S, D or F do not pan
            // or search.
            if (typing) { TouchUi.Typing(query, 3); TypeKeys(keyboard, pad); return; }

            // Back puts a held point back first, then leaves the route.
            if (Pressed(keyboard?.escapeKey) || Pressed(pad?.buttonEast))
            {
                // In the editor, Back first puts down or restores a held point. A second Back
                // leaves with null, keeping the caller's route.
                if (EditingRoute)
                {
                    if (CancelHold()) return;
                    PrototypeHud.PlayUi(ProceduralSounds.UiBack, 0.5f);
                    CloseRoute(null);
                    return;
                }
                Back();
                return;
            }

            // Delete and X remove the point under the cross.
            if (EditingRoute && (Pressed(keyboard?.deleteKey) || Pressed(pad?.buttonWest)))
                if (RemoveUnder()) return;

            // Backspace and Ctrl/Cmd+Z undo.
            if (EditingRoute && routeKind != GameMode.Drag
                && (Pressed(keyboard?.backspaceKey) || (Pressed(keyboard?.zKey) && (keyboard.ctrlKey.isPressed || keyboard.leftMetaKey.isPressed || keyboard.rightMetaKey.isPressed))))
            { Undo(); return; }
            // While building, only Back (which cancels), Delete and Undo above still respond;
            // rows, panning, zooming and search wait.
            if (building) return;
            // Short-circuiting means ShowKeyboard is only called when the pad's north button was
            // pressed, and search starts only if it returns true.
            if (!EditingRoute && (Pressed(keyboard?.fKey) || (Pressed(keyboard?.slashKey) || (Pressed(pad?.buttonNorth) && SteamDeck.ShowKeyboard()))))
            { PrototypeHud.PlayUi(ProceduralSounds.UiSelect, 0.5f); StartTyping(); return; }
            // Up and down can both fire on one frame, and their moves then cancel out.
            if (Pressed(keyboard?.upArrowKey) || Pressed(pad?.dpad.up)) Move(-1);
            if (Pressed(keyboard?.downArrowKey) || Pressed(pad?.dpad.down)) Move(1);
            // Enter acts on the focused row and ends the frame's input, so panning and zooming
            // skip that frame.
            if (Pressed(keyboard?.enterKey) || Pressed(keyboard?.numpadEnterKey) || Pressed(pad?.buttonSouth)) { Choose(focus); return; }

            // The step is capped at 0.1 s, so a stalled frame does not fling the map.
            var dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            var pan = Vector2.zero;
            if (keyboard != null)
            {
                if (keyboard.aKey.isPressed) pan.x -= 1;
                if (keyboard.dKey.isPressed) pan.x += 1;
                if (keyboard.wKey.isPressed) pan.y -= 1;
                if (keyboard.sKey.isPressed) pan.y += 1;
            }
            if (pad != null)
            {
                var stick = pad.leftStick.ReadValue();
                // The stick's y is inverted to match screen rows, where up is negative.
                if (stick.magnitude > Deadzone) pan += new Vector2(stick.x, -stick.y);
            }
            // Holding D at 60 frames per second pans about 15 px per frame. The sign is flipped
            // because PanByPixels moves the map content, and the view should move the other way.
            if (pan != Vector2.zero) State.PanByPixels(-pan.x * PanSpeed * dt, -pan.y * PanSpeed * dt, 0, 0);
            // Any key or stick pan switches the route editor to the cross until the pointer moves
            // again.
            keysMoved |= pan != Vector2.zero;

            var zoom = 0f;
            if (keyboard != null)
            {
                if (keyboard.eKey.isPressed || keyboard.equalsKey.isPressed || keyboard.numpadPlusKey.isPressed) zoom += 1;
                if (keyboard.qKey.isPressed || keyboard.minusKey.isPressed || keyboard.numpadMinusKey.isPressed) zoom -= 1;
            }
            // Triggers are analogue, so a half-pressed right trigger zooms at half speed.
            if (pad != null) zoom += pad.rightTrigger.ReadValue() - pad.leftTrigger.ReadValue();
            // Zooms around Focus, the centre of the open map; totals of 0.05 or less are ignored.
            if (Mathf.Abs(zoom) > 0.05f) ZoomAt(surface.Focus, zoom * ZoomSpeed * dt);
        }

        /// <summary>
        /// Null-safe, so a missing keyboard or pad reads as not pressed.
        /// </summary>
        static bool Pressed(ButtonControl button) => button != null && button.wasPressedThisFrame;

        /// <summary>
        /// Wraps at both ends: with 5 rows, moving up from row 0 goes to row 4.
        /// </summary>
        void Move(int direction)
        {
            if (rowsNow.Count == 0) return;
            // Adding the row count before the modulo keeps the result non-negative.
            focus = (focus + direction + rowsNow.Count) % rowsNow.Count;
            PrototypeHud.PlayUi(ProceduralSounds.UiMove, 0.35f);
        }

        /// <summary>
        /// Also the path for row clicks and RouteTour. Nothing is chosen during a build or for an
        /// index outside this frame's rows.
        /// </summary>
        public void Choose(int row)
        {
            if (building || row < 0 || row >= rowsNow.Count) return;
            focus = row;
            PrototypeHud.PlayUi(ProceduralSounds.UiSelect, 0.5f);
            rowsNow[row].Act();
        }

        /// <summary>
        /// Cancels a build first. Otherwise it goes up one level, and only at world level may it
        /// leave, and only when CanLeave allows.
        /// </summary>
        void Back()
        {
            if (building) { CancelBuilding(true); return; }
            PrototypeHud.PlayUi(ProceduralSounds.UiBack, 0.5f);
            if (LevelNow == Level.City) { State.FlyTo(State.CenterLat, State.CenterLon, WorldView); return; }
            // On the streets Back goes up a level; only the world level has
            // a way out, and only where there is one.
            if (LevelNow == Level.Streets) { State.FlyTo(State.CenterLat, State.CenterLon, CityView); return; }
            if (CanLeave) Leave();
        }

        /// <summary>
        /// -1 tells the caller the map was left without choosing.
        /// </summary>
        void Leave() => Answered?.Invoke(-1);

        // ---------------------------------------------------------------
        // Find a place
        // ---------------------------------------------------------------

        void TypeKeys(Keyboard keyboard, Gamepad pad)
        {
            // Without a keyboard, typing stops at once. Esc or pad east also stops it without
            // searching.
            if (keyboard == null || Pressed(keyboard.escapeKey) || Pressed(pad?.buttonEast)) { StopTyping(); return; }
            // Backspace removes one character; on an empty query it does nothing.
            if (Pressed(keyboard.backspaceKey) && query.Length > 0) query = query.Substring(0, query.Length - 1);
            // Anything but enter or pad south leaves typing on for the next frame.
            if (!(Pressed(keyboard.enterKey) || Pressed(keyboard.numpadEnterKey) || Pressed(pad?.buttonSouth))) return;
            StopTyping();
            Search(query);
        }

        /// <summary>
        /// Blank input is ignored. Otherwise it shows "SEARCHING…", clears old results and sends
        /// the trimmed text. On reply, results are replaced (null becomes empty) and the map flies
        /// to the first one.
        /// </summary>
        void Search(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            searching = true;
            lastQuery = text.Trim();
            results = new List<GeocodeResult>();
            WorldMapGeocoder.SearchAsync(lastQuery, answer =>
            {
                searching = false;
                results = answer ?? new List<GeocodeResult>();
                // The first result is flown to automatically; the rest stay as rows to pick.
                if (results.Count > 0) FlyToResult(results[0]);
            });
        }

        void FlyToResult(GeocodeResult result)
        {
            // Remembering the result makes later naming and the found mark refer to it.
            found = result;
            State.FlyTo(result.Lat, result.Lon, StreetView);
        }

        /// <summary>
        /// A catalogue place under the box is answered straight away with its index. Any other
        /// square starts a street build.
        /// </summary>
        void Confirm()
        {
            if (building) return;
            var catalog = SpotPlace();
            if (catalog >= 0) { Answered?.Invoke(catalog); return; }

            StartBuilding();
        }

        /// <summary>
        /// Builds an arena from the real streets of the square under the box,
        /// snapped to the arena grid, and answers -2 when it is ready. The
        /// build reports its progress to the meter and can be cancelled.
        /// </summary>
        void StartBuilding()
        {
            // Starts the build for the grid cell under the centre. Progress is reported to the
            // meter, and on success the built arena is stored on
            // PrototypeArena.CustomArenaOverride before answering -2. Any build already running is
            // cancelled first.
            building = true;
            buildMeter.Begin(Loc.T("CONNECTING TO THE MAP'S SERVERS"));
            buildMeter.Report(0.03f, null, RuntimeArenaBuilder.NextMilestone(0.03f));
            buildError = null;

            // A new build cancels and disposes any source still held, so an older build's
            // callbacks see cancellation and stay silent.
            buildCancel?.Cancel();
            buildCancel?.Dispose();
            buildCancel = new System.Threading.CancellationTokenSource();
            var token = buildCancel.Token;

            // The arena is built on the grid cell, not the exact centre, which is what CachedHere
            // and BuiltLatitude refer to.
            var centred = RuntimeArenaBuilder.OnGrid(State.CenterLat, State.CenterLon);
            var lat = centred.Item1;
            var lon = centred.Item2;
            BuiltLatitude = lat;
            BuiltLongitude = lon;

            // The search result's name is used only if it lies within PinReach of the cell centre.
            // Otherwise the name is built from invariant-culture coordinates, for example "Custom
            // (12.3457, -45.6789)".
            var name = found.HasValue && Metres(lat, lon, found.Value.Lat, found.Value.Lon) < PinReach
                ? found.Value.ShortName : string.Format(CultureInfo.InvariantCulture, "Custom ({0:0.0000}, {1:0.0000})", lat, lon);

            RuntimeArenaBuilder.BuildArenaAsync(lat, lon, name, (progress, status) =>
            {
                // Progress from a cancelled build does not touch the meter.
                if (token.IsCancellationRequested) return;
                // The status is upper-cased with trailing '.' and '!' removed; a null status stays
                // null.
                buildMeter.Report(progress, Loc.Upper(status?.TrimEnd('.', '!')), RuntimeArenaBuilder.NextMilestone(progress));
            }, result =>
            {
                // A cancelled build answers nothing.
                if (token.IsCancellationRequested) return;
                // Cleared before either outcome, so a failure leaves Enter free to retry through
                // Confirm.
                building = false;
                if (result.Success && result.Arena != null)
                {
                    buildMeter.Finish();
                    // The arena is stored before answering, so the listener for -2 can find it.
                    PrototypeArena.CustomArenaOverride = result.Arena;
                    Answered?.Invoke(-2);
                }
                else
                {
                    // Shown in the hint, and SpotLine offers Enter to retry.
                    buildError = result.ErrorMessage ?? Loc.T("The streets could not be built");
                }
            }, token);
        }

        /// <summary>
        /// Does nothing unless a build is running. The source is cancelled before disposal, so the
        /// build's captured token reports cancellation and its callbacks return early.
        /// </summary>
        void CancelBuilding(bool sound)
        {
            if (!building) return;
            if (sound) PrototypeHud.PlayUi(ProceduralSounds.UiBack, 0.5f);
            buildCancel?.Cancel();
            buildCancel?.Dispose();
            buildCancel = null;
            building = false;
        }

        /// <summary>The keys for whatever can be pressed right now, redrawn
        /// only when something they depend on changes rather than each
        /// frame.</summary>
        void ShowKeys()
        {
            // Looked up on first use and cached; without the element no keys are drawn.
            keysBox ??= Root.Q("map-keys");
            if (keysBox == null) return;

            var pad = PlayerDevice.Pad;
            // Loc.Version is part of the key, so changing language redraws the strip even when
            // nothing else changed.
            var shown = (pad, EditingRoute, (int)LevelNow, typing, CanLeave,
                         EditingRoute ? (int)routeKind : -1, Loc.Version);
            var touch = TouchUi.On;
            // Rebuilt only when the inputs or the touch mode differ from the last drawing.
            if (shown.Equals(keysShown) && touch == keysTouch) return;
            keysShown = shown;
            keysTouch = touch;
            keysBox.Clear();

            // Touch shows tappable chips and gesture words instead of key names.
            if (touch) { TouchKeys(); return; }

            if (typing)
            {
                if (pad)
                    Line(("A", Loc.T("SEARCH")), ("B", Loc.T("STOP TYPING")));
                else
                    Line(("ENTER", Loc.T("SEARCH")), ("ESC", Loc.T("STOP TYPING")));
                return;
            }

            // Esc or B is labelled BACK in the editor, ZOOM OUT above world level, and at world
            // level BACK only when leaving is allowed. A null label drops the pair.
            var back = EditingRoute ? Loc.T("BACK")
                : LevelNow == Level.World ? (CanLeave ? Loc.T("BACK") : null)
                : Loc.T("ZOOM OUT");
            if (pad)
            {
                // The Y pair is offered only outside the editor and when SteamDeck.Running is
                // true, matching when Navigate accepts pad north for search.
                Line(("STICK", Loc.T("MOVE")), ("LT RT", Loc.T("ZOOM")), (EditingRoute || !SteamDeck.Running ? null : "Y", Loc.T("FIND A PLACE")), ("▲▼", Loc.T("CHOOSE")), ("A", Loc.T("SELECT")), (back != null ? "B" : null, back));
                return;
            }
            // The undo key is listed only in the editor and not for Drag, matching when Navigate
            // accepts Backspace.
            Line(("W A S D", Loc.T("MOVE")), ("Q E", Loc.T("ZOOM")), (EditingRoute ? null : "F", Loc.T("FIND A PLACE")), ("▲▼", Loc.T("CHOOSE")), ("ENTER", Loc.T("SELECT")), (EditingRoute && routeKind != GameMode.Drag ? "BACKSPACE" : null, Loc.T("UNDO")), (back != null ? "ESC" : null, back));

            var mouse = new Label(!EditingRoute ? Loc.T("MOUSE  ·  DRAG MOVES  ·  WHEEL ZOOMS  ·  CLICK GOES THERE  ·  DOUBLE CLICK ZOOMS IN") : routeKind == GameMode.Drift ? Loc.T("MOUSE  ·  DRAG PAINTS  ·  RIGHT DRAG MOVES THE MAP  ·  WHEEL ZOOMS") : routeKind == GameMode.Drag ? Loc.T("MOUSE  ·  CLICK THE LINE, THEN THE WAY  ·  DRAG MOVES THE MAP  ·  WHEEL ZOOMS") : Loc.T("MOUSE  ·  CLICK ADDS A POINT  ·  DRAG A POINT OR THE LINE  ·  RIGHT CLICK REMOVES  ·  WHEEL ZOOMS")) { pickingMode = PickingMode.Ignore };
            mouse.AddToClassList("map-keys-mouse");
            mouse.AddToClassList("f-b");
            keysBox.Add(mouse);
        }

        /// <summary>
        /// Chips send the named key when tapped. Typing gets search and stop. Sprint and Circuit
        /// get undo and remove point, Drift gets only undo, and Drag gets none.
        /// </summary>
        void TouchKeys()
        {
            var chips = new VisualElement() { pickingMode = PickingMode.Ignore };
            chips.AddToClassList("map-keys-row");
            if (typing)
            {
                chips.Add(TouchUi.Chip("SEARCH", Key.Enter, true));
                chips.Add(TouchUi.Chip("STOP TYPING", Key.Escape, false));
            }
            else if (EditingRoute && routeKind != GameMode.Drag)
            {
                chips.Add(TouchUi.Chip("UNDO", Key.Backspace, false));
                if (routeKind != GameMode.Drift)
                    chips.Add(TouchUi.Chip("REMOVE POINT", Key.Delete, false));
            }
            // An empty chip row is not added.
            if (chips.childCount > 0) keysBox.Add(chips);

            // Gesture help matched to the mode, in fixed English strings, unlike the key lines.
            var words = new Label(!EditingRoute ? "DRAG MOVES  ·  PINCH ZOOMS  ·  TAP GOES THERE  ·  DOUBLE TAP ZOOMS IN" : routeKind == GameMode.Drift ? "DRAG PAINTS  ·  TWO FINGERS MOVE AND ZOOM THE MAP" : routeKind == GameMode.Drag ? "TAP THE LINE, THEN THE WAY  ·  DRAG MOVES THE MAP  ·  PINCH ZOOMS" : "TAP ADDS A POINT  ·  DRAG A POINT OR THE LINE  ·  TWO FINGERS MOVE AND ZOOM THE MAP") { pickingMode = PickingMode.Ignore };
            words.AddToClassList("map-keys-mouse");
            words.AddToClassList("f-b");
            keysBox.Add(words);
        }

        /// <summary>
        /// Builds one row of key plates and labels. A pair with a null key is skipped entirely,
        /// which is how callers hide keys that do not apply.
        /// </summary>
        void Line(params (string pad, string keys)[] keys)
        {
            var row = new VisualElement { pickingMode = PickingMode.Ignore };
            row.AddToClassList("map-keys-row");
            foreach (var (pad, what) in keys)
            {
                // A null key drops the whole pair, including its label.
                if (pad == null) continue;
                var pair = new VisualElement { pickingMode = PickingMode.Ignore };
                pair.AddToClassList("map-key-pair");
                // Keys named together get one nameplate each, then the words once.
                foreach (var piece in pad == "LT RT" || pad == "W A S D" || pad == "Q E" ? pad.Split(' ') : new[] { pad })
                {
                    var key = new Label(piece) { pickingMode = PickingMode.Ignore };
                    key.AddToClassList("map-key");
                    key.AddToClassList("f-b");
                    pair.Add(key);
                }
                var label = new Label(what) { pickingMode = PickingMode.Ignore };
                label.AddToClassList("map-key-what");
                label.AddToClassList("f-b");
                pair.Add(label);
                row.Add(pair);
            }
            keysBox.Add(row);
        }

        // ============================================================
        //  A street race's course, drawn on the streets of a place.
        //
        //  Points are laid on the streets and the course is routed
        //  through them; a point can be dragged onto another street, the
        //  line between two points can be dragged to add one, and a point
        //  can be removed. Back answers null, which keeps the route the
        //  caller already had.
        // ============================================================

        public bool EditingRoute { get; private set; }

        /// <summary>
        /// Read by the caller after an answer; CloseRoute restores it to the opening value when the
        /// route was left.
        /// </summary>
        public int RouteLaps => laps;

        /// <summary>The line the course runs on, drawn over the tiles.
        /// Hidden the moment the map goes back to picking a destination.</summary>
        RouteLayer layer;

        /// <summary>
        /// Set by OpenRoute. It decides how points become a course: routed through points, painted,
        /// or aimed as a strip.
        /// </summary>
        GameMode routeKind;
        /// <summary>
        /// Shown as the first part of the trail in route mode.
        /// </summary>
        string routePlace;
        /// <summary>
        /// Passed to RacePlan.Made with the route number to pick among the game's courses.
        /// </summary>
        int routeSeed;
        /// <summary>The heart of the place being driven on, or -1.</summary>
        int routeHeart = -1;
        /// <summary>
        /// Which of the six game courses is shown, or -1 once the player edits the course by hand.
        /// </summary>
        int gameRoute = -1;
        /// <summary>
        /// Changed by the LAPS row, which cycles from RacePlan.MostLaps back to
        /// RacePlan.FewestLaps.
        /// </summary>
        int laps;
        /// <summary>
        /// The laps at opening, restored when the editor is left without racing.
        /// </summary>
        int startLaps;

        /// <summary>Where a drag strip's line stands, or -1.</summary>
        int dragStart = -1;

        /// <summary>Shortest courses routed between two points, so a drag
        /// through the handles does not search the same pair twice.</summary>
        readonly Dictionary<long, int[]> legs = new Dictionary<long, int[]>();

        /// <summary>The course so far, or the reason there is not one yet.</summary>
        RaceRoute route;
        /// <summary>
        /// Why the course cannot be raced yet, or null. Race refuses while this is set.
        /// </summary>
        string routeProblem;

        /// <summary>What the cross or pointer is over right now: the point it
        /// holds, or whether it is on the line.</summary>
        (int point, bool line) under = (-1, false);

        /// <summary>Every step taken on the course, newest last; undo puts
        /// the last one back.</summary>
        readonly List<(int[] points, RaceRoute route)> history = new List<(int[], RaceRoute)>();

        /// <summary>The most steps a course remembers for undo.</summary>
        const int MostUndo = 200;

        /// <summary>
        /// painting is a left-button paint in progress. pointerMoved means the pointer has gone
        /// past ClickSlop since the press. padPainting means Drift paint is held on the button at
        /// the cross.
        /// </summary>
        bool painting, pointerMoved, padPainting;
        /// <summary>
        /// Together with the pad and the panel edge, these decide whether the editor follows the
        /// cross at Focus or the pointer.
        /// </summary>
        bool pointerInside, keysMoved;
        /// <summary>
        /// Where the last press landed, used to measure pointerMoved.
        /// </summary>
        Vector2 pointerFrom;

        /// <summary>Where the pointer is, in the surface's pixels.</summary>
        Vector2 pointerAt;

        /// <summary>The size of the place to fit into view on the next frame,
        /// or 0 once fitted.</summary>
        float fitMetres;

        /// <summary>
        /// The point being moved, and whether the cross is carrying it rather
        /// than the mouse dragging it.
        /// </summary>
        int held = -1;
        /// <summary>
        /// heldMoved tells Release whether the snapshot taken at pick-up is a real step to keep for
        /// undo.
        /// </summary>
        bool heldByCross, heldMoved;

        /// <summary>
        /// The leg whose line was pressed, waiting for a drag to insert a point into it, or -1.
        /// </summary>
        int lineLeg = -1;

        /// <summary>Whether the drag strip's line is being dragged to point it.</summary>
        bool aiming;

        /// <summary>The start and the finish, so the line can tell a player
        /// which end is which.</summary>
        VisualElement startMark, finishMark;

        /// <summary>
        /// The line state last given to the layer, compared each frame to avoid recomputing the
        /// preview.
        /// </summary>
        bool underLine;

        /// <summary>
        /// Enters route mode on an arena. It projects every graph node to latitude and longitude
        /// for the layer, adopts the caller's course with an empty undo history, frames the arena's
        /// bounds, swaps destination marks for start and finish marks, and resets input and rows.
        /// </summary>
        public void OpenRoute(ArenaData place, string placeName, GameMode kind, RaceRoute current, int seed, int raceLaps)
        {
            // Set first, so Update draws the route editor from the next frame on.
            EditingRoute = true;
            routeKind = kind;
            routePlace = placeName;
            routeSeed = seed;
            routeHeart = PlaceHeart.Node(place);
            laps = startLaps = raceLaps;
            gameRoute = -1;
            tiles ??= new WorldMapTileService(null, 64, null, null);
            surface.Tiles = tiles;

            // The layer and the start and finish marks are made once and reused on every later
            // opening.
            if (layer == null)
            {
                layer = new RouteLayer { Surface = surface };
                // Index 1 puts the course line just above the map surface and below the pins and
                // reticle.
                Root.Q("map-root").Insert(1, layer);
                startMark = Mark("map-route-start", Loc.T("START"), null);
                finishMark = Mark("map-route-finish", "", null);
                // The marks ignore the pointer, so points under them can still be clicked.
                startMark.Query().ForEach(e => e.pickingMode = PickingMode.Ignore);
                finishMark.Query().ForEach(e => e.pickingMode = PickingMode.Ignore);
            }
            // Relabelled each time so a language change is picked up.
            finishMark.Q<Label>().text = Loc.C("route", "FINISH");

            // Node i of the graph gets position i in the layer's arrays, so node indices work both
            // on the graph and on screen.
            var projection = new GeoProjection(place.Origin, place.WorldScale);
            var graph = place.Graph;
            layer.Graph = graph;
            // Cached legs hold node indices of the previous place's graph, so they are dropped.
            legs.Clear();
            layer.Lat = new double[graph.Nodes.Count];
            layer.Lon = new double[graph.Nodes.Count];
            for (var i = 0; i < graph.Nodes.Count; i++)
            {
                var geo = projection.ToGeo(graph.Nodes[i].X, graph.Nodes[i].Z);
                layer.Lat[i] = geo.Latitude;
                layer.Lon[i] = geo.Longitude;
            }
            // Drag strips are drawn gold; every other kind pink.
            layer.Colour = kind == GameMode.Drag ? DragGold : SprintPink;
            // Draggable handles only for Sprint and Circuit, the kinds where points can be moved.
            layer.Handles = kind == GameMode.Sprint || kind == GameMode.Circuit;
            layer.style.display = DisplayStyle.Flex;
            // Adopts the caller's course; the history is cleared after, so the opening course
            // cannot be undone away.
            Take(current);
            history.Clear();
            held = lineLeg = -1;

            // The middle of the arena's bounds in world X/Z, converted to geographic coordinates.
            var middle = projection.ToGeo((place.MinX + place.MaxX) / 2f, (place.MinZ + place.MaxZ) / 2f);
            // The larger side of the bounds converted to metres. 1200 units at a WorldScale of 1.5
            // gives 800 m. The 0.1 floor avoids dividing by zero.
            fitMetres = Mathf.Max(place.MaxX - place.MinX, place.MaxZ - place.MinZ) / Mathf.Max(0.1f, place.WorldScale);
            // A provisional zoom; UpdateRoute refits from fitMetres on the next frame, when the
            // layout size is known.
            State.SnapTo(middle.Latitude, middle.Longitude, StreetView);
            // Destination marks are removed so only the start and finish remain on the map.
            pinsBox.Clear();
            cityMarks.Clear();
            placeMarks.Clear();
            pinsBox.Add(startMark);
            pinsBox.Add(finishMark);
            // Clears typing, any build and search state, and records the opening frame so the key
            // that opened the editor is ignored.
            ResetInput();
            focus = 0;
            focusShown = -1;
            shownLevel = (Level)(-1);

            // The kicker shows the race kind and the title the task, both set on every opening.
            kicker.text = Loc.F("STREET RACE · {0}", KindName(kind));
            title.text = kind == GameMode.Drag ? Loc.T("PICK YOUR STRIP") : kind == GameMode.Drift ? Loc.T("PAINT YOUR COURSE") : Loc.T("DRAW YOUR ROUTE");
            headerFlicker.Ignite(Time.unscaledTime, 0.05f);
            SetVisible(true);
        }

        /// <summary>
        /// Fits the place into view once, then follows the cross or the
        /// pointer: what is under it, what a next point would add, and where
        /// the start and finish marks stand.
        /// </summary>
        void UpdateRoute(Vector2 size)
        {
            // Fits once: it picks the zoom at which fitMetres spans the width right of the panel
            // minus 120 px. At 256·2^z pixels per Earth circumference scaled by cos(latitude),
            // 3000 m at the equator on a 1920-wide view gives log2(1086·40075016.686 / (256·3000))
            // ≈ 15.8. The result is clamped to 12.5–16.5, and NaN falls back to StreetView.
            if (fitMetres > 0f)
            {
                var fit = (float)Math.Log((size.x - PanelRight - 120f) * 40075016.686 * Math.Cos(State.CenterLat * Math.PI / 180.0) / (256f * fitMetres), 2.0);
                State.SnapTo(State.CenterLat, State.CenterLon, Mathf.Clamp(float.IsNaN(fit) ? StreetView : fit, StreetZoom, 16.5f));
                fitMetres = 0f;
            }

            // The cross is used with a pad, when the pointer is outside, after keyboard panning,
            // or when the pointer is over the panel. Otherwise the pointer position drives hover
            // and preview.
            layer.Cross = PlayerDevice.Pad || !pointerInside || keysMoved || pointerAt.x < PanelRight;
            var at = layer.Cross ? surface.Focus : pointerAt;
            // The street node within 28 px of the cross or pointer, or -1.
            var node = layer.NearestNode(at, SnapReach);
            // Drift paint continues at the cross each frame while A or Enter stays held, and stops
            // at release.
            if (padPainting)
            {
                var holding = (Gamepad.current?.buttonSouth.isPressed ?? false) || (Keyboard.current?.enterKey.isPressed ?? false);
                if (!holding) padPainting = false;
                else if (node >= 0) Paint(node);
            }
            // A point carried by the cross follows the nearest node; MoveHeld ignores -1.
            if (held >= 0 && heldByCross) MoveHeld(node);

            // What is under the cross or pointer, used by the hint and the rows.
            under = Under(at);
            // The preview leg is only searched again when hover, grab or line state changes, since
            // Leg may run a route search.
            if (node != layer.Hover || under.point != layer.Grab || under.line != underLine)
            {
                layer.Hover = node;
                layer.Grab = under.point;
                underLine = under.line;
                var last = layer.Points.Count > 0 ? layer.Points[layer.Points.Count - 1] : -1;
                // The preview runs from the last point to the hovered node. There is none for
                // Drag, none over a point, none over the line when using the pointer, and none
                // when the node is the last point.
                layer.Preview = routeKind != GameMode.Drag && node >= 0 && last >= 0 && node != last && under.point < 0 && (!under.line || layer.Cross) ? Leg(last, node) : null;
                layer.Changed();
            }
            // Repainted every frame even when nothing changed, since the camera may have moved.
            layer.Repaint();

            // The finish is the course's last node; the start falls back to the strip's line or
            // the first point before any course exists.
            var finish = route != null ? route.Nodes[route.Nodes.Length - 1] : -1;
            var start = route != null ? route.Nodes[0] : dragStart >= 0 ? dragStart : layer.Points.Count > 0 ? layer.Points[0] : -1;
            PutAt(startMark, start, size);
            // A loop's finish is its start, so the finish mark is hidden and the start mark says
            // so instead.
            PutAt(finishMark, route != null && !route.Loop ? finish : -1, size);
            startMark.Q<Label>().text = route != null && route.Loop ? Loc.T("START · FINISH") : Loc.T("START");
        }

        /// <summary>
        /// Hides the mark for -1 or when its node is more than 60 px off screen; otherwise moves it
        /// to the node.
        /// </summary>
        void PutAt(VisualElement mark, int node, Vector2 size)
        {
            if (node < 0)
            {
                mark.style.display = DisplayStyle.None;
                return;
            }
            var at = layer.At(node);
            var seen = at.x > -60f && at.x < size.x + 60f && at.y > -60f && at.y < size.y + 60f;
            mark.style.display = seen ? DisplayStyle.Flex : DisplayStyle.None;
            if (seen) mark.style.translate = new Translate(at.x, at.y);
        }

        /// <summary>
        /// Rebuilds the editor's rows each frame. Drag gets the line, heading and game-strip rows;
        /// other kinds get a state-dependent point row, undo, reverse, clear, game routes and laps.
        /// Every kind ends with race and back.
        /// </summary>
        void RouteRows()
        {
            rowsNow.Clear();
            // Both drag rows act at the cross. The second needs the line first, and AimDrag
            // refuses without it.
            if (routeKind == GameMode.Drag)
            {
                // Two decisions: where the start stands, and which way the
                // strip runs from it.
                Add(Loc.T("PUT THE LINE HERE"), dragStart >= 0 ? Loc.T("MOVE THE START") : Loc.T("WHERE THE CARS STAND"), () => AimDrag(true, surface.Focus));
                Add(Loc.T("POINT IT THIS WAY"), dragStart >= 0 ? Loc.T("TOWARDS THE CROSS") : Loc.T("PUT THE LINE FIRST"), () => AimDrag(false, surface.Focus));
                // Cycles through the six game strips; NextGameRoute wraps after the sixth.
                Add(Loc.T("THE BEST STRIPS"), gameRoute >= 0 ? Loc.F("NUMBER {0} OF {1}", gameRoute + 1, 6) : Loc.T("THE PLACE'S STRAIGHTEST"), NextGameRoute);
            }
            else
            {
                var drift = routeKind == GameMode.Drift;
                var onPoint = layer.Cross && under.point >= 0;
                // The first row's action is always PointAtCross. CrossPick inside it decides
                // whether that means put down, pick up or add.
                if (held >= 0 && heldByCross)
                {
                    // The point is carried by the cross; this row puts it down.
                    Add(Loc.T("PUT IT DOWN HERE"), held == 0 ? Loc.T("MOVING THE START") : Loc.F("MOVING POINT {0}", held + 1), PointAtCross);
                }
                else if (onPoint)
                {
                    // Point 0 is called the start; other points are numbered from 1 as shown, so
                    // index 2 reads "POINT 3".
                    Add(Loc.T("PICK UP THIS POINT"), under.point == 0 ? Loc.T("THE START") : Loc.F("POINT {0}", under.point + 1), PointAtCross);
                }
                else
                {
                    // With no points yet the row lays the start. After that Drift says to hold,
                    // and other kinds show the length the next leg would add.
                    Add(drift ? Loc.T("PAINT HERE") : Loc.T("PUT A POINT HERE"), layer.Points.Count == 0 ? Loc.T("THE START") : drift ? Loc.T("HOLD TO PAINT") : LegLine(), PointAtCross);
                }
                // Undo never has a key hint in Drag because Drag does not add to history.
                Add(Loc.T("UNDO"), history.Count == 0 ? Loc.T("NOTHING YET") : Loc.T("THE LAST CHANGE"), Undo);
                // Reversing needs a routed course of movable points, so Drift and Drag do not
                // offer it.
                if (Movable)
                    Add(Loc.T("REVERSE"), route == null ? Loc.T("PUT TWO POINTS FIRST") : routeKind == GameMode.Circuit ? Loc.T("LAP IT THE OTHER WAY") : Loc.T("FROM THE FINISH TO THE START"), Reverse);
                Add(Loc.T("CLEAR"), Loc.T("START AGAIN"), Clear);
                // Choosing a game route replaces the points but saves a step first, except in
                // Drag, so it can be undone.
                Add(Loc.T("THE GAME'S ROUTES"), gameRoute >= 0 ? Loc.F("NUMBER {0} OF {1}", gameRoute + 1, 6) : Loc.T("START FROM ONE"), NextGameRoute);
                // Only circuits have laps. The count cycles, so pressing past the most wraps to
                // the fewest.
                if (routeKind == GameMode.Circuit)
                    Add(Loc.T("LAPS"), string.Format("{0}", laps), () => { laps = laps >= RacePlan.MostLaps ? RacePlan.FewestLaps : laps + 1; });
            }
            // The problem text replaces the summary, so the row says why racing is refused.
            Add(Loc.T("RACE THIS ROUTE"), routeProblem ?? RouteSummary(), Race);
            // Back keeps the route the caller already had.
            Add(Loc.T("BACK"), Loc.T("KEEP THE ROUTE I HAD"), () => CloseRoute(null));

            // No level-based reset here, so focus stays on the same index as rows change, only
            // kept in range.
            focus = Mathf.Clamp(focus, 0, Mathf.Max(0, rowsNow.Count - 1));
            ShowRows();
            hint.text = RouteHint();
        }

        /// <summary>The length a next point would add, from the preview leg.</summary>
        string LegLine()
        {
            // Sums the straight distances between consecutive graph nodes of the preview in world
            // X/Z units: nodes at (0,0), (30,40), (30,100) give 50 + 60 = "+110 M".
            if (layer.Preview == null) return Loc.T("ON A STREET");
            var distance = 0f;
            for (var k = 1; k < layer.Preview.Length; k++)
            {
                var a = layer.Graph.Nodes[layer.Preview[k - 1]];
                var b = layer.Graph.Nodes[layer.Preview[k]];
                distance += Mathf.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Z - b.Z) * (a.Z - b.Z));
            }
            // Rounded to whole units with no decimals.
            return string.Format("+{0:0} M", distance);
        }

        string RouteSummary()
        {
            // Computed before the kind check, although Drag returns without using it.
            var km = string.Format("{0:0.0} KM", route.Length / 1000f);
            if (routeKind == GameMode.Drag) return Loc.F("{0:0} M · STRAIGHT", route.Length);
            var stops = route.Checkpoints.Length;
            // Total turning in degrees is counted in right angles, with halves rounded away from
            // zero: 405° gives 4.5, which becomes 5 turns.
            var turns = (int)Math.Round(route.Turns / 90f, MidpointRounding.AwayFromZero);
            // Circuits show length per lap and the lap count; sprints and drift show checkpoints
            // and turns.
            return routeKind == GameMode.Circuit
                ? Loc.F("{0} A LAP · {1, plural, one {# LAP} other {# LAPS}}", km, laps)
                : Loc.F("{0} · {1, plural, one {# CHECKPOINT} other {# CHECKPOINTS}} · {2, plural, one {# TURN} other {# TURNS}}", km, stops, turns);
        }

        string RouteHint()
        {
            // The hint follows the current action first: aiming, then holding a point, then
            // hovering a point or the line, then the kind's default advice.
            var pad = PlayerDevice.Pad;
            var crossed = layer.Cross;
            // While aiming a strip, the release is what sets its heading.
            if (aiming)
                return Loc.T("LET GO WHEN IT RUNS THE WAY YOU WANT");
            if (held >= 0)
            {
                if (!heldByCross)
                    return Loc.T("LET GO TO PUT IT THERE");
                return pad ? Loc.F("{0} PUTS IT DOWN · {1} PUTS IT BACK", "A", "B") : Loc.F("{0} PUTS IT DOWN · {1} PUTS IT BACK", "ENTER", "ESC");
            }
            // Hovering a point names the ways to pick it up or remove it, by pad, keys or mouse.
            if (under.point >= 0)
            {
                if (!crossed) return Loc.T("DRAG TO MOVE IT · RIGHT CLICK REMOVES IT");
                return pad ? Loc.F("{0} PICKS IT UP · {1} REMOVES IT", "A", "X") : Loc.F("{0} PICKS IT UP · {1} REMOVES IT", "ENTER", "DELETE");
            }
            // Line hints are only for the pointer; the cross acts on points and streets instead.
            if (under.line && routeKind == GameMode.Drag && !crossed)
                return Loc.T("DRAG OUT FROM THE LINE TO POINT THE STRIP");
            if (under.line && !crossed)
                return Loc.T("DRAG THE LINE ONTO ANOTHER STREET TO GO THAT WAY");

            if (routeKind != GameMode.Drag)
            {
                // Sprint and Circuit: lay points. The mouse wording changes once the start exists.
                if (routeKind != GameMode.Drift) return pad ? Loc.F("{0} PUTS A POINT AT THE CROSS", "A") : layer.Points.Count == 0 ? Loc.T("CLICK A STREET TO PUT THE START") : Loc.T("CLICK A STREET TO PUT THE NEXT POINT");
                return pad ? Loc.F("HOLD {0} TO PAINT AT THE CROSS", "A") : Loc.T("DRAG ALONG THE STREETS TO PAINT · RIGHT DRAG MOVES THE MAP");
            }
            // Drag: the first click puts the line and later clicks point the strip.
            return pad ? Loc.F("{0} AT THE CROSS", "A") : dragStart < 0 ? Loc.T("CLICK A STREET TO PUT THE LINE") : Loc.T("CLICK THE WAY, OR DRAG OUT FROM THE LINE");
        }

        /// <summary>The trail shown while a route is open: the place, then
        /// the kind of race.</summary>
        string RouteTrail() => Upper(routePlace) + "  ›  " + KindName(routeKind);

        /// <summary>
        /// Summary alone when raceable, summary plus problem when a course exists but is refused,
        /// and only the problem or "" without a course.
        /// </summary>
        string RouteReadout()
        {
            if (route != null)
                return routeProblem == null ? RouteSummary() : RouteSummary() + "  ·  " + routeProblem;
            return routeProblem ?? "";
        }

        // ---------------------------------------------------------------
        // Points: laying one, and what the cross can do with one.
        // ---------------------------------------------------------------

        void PointAtCross()
        {
            // For movable kinds, picking up or putting down a point comes before anything else.
            // Otherwise the nearest street at the cross is used, with a refusal sound when none is
            // in reach.
            if (CrossPick()) return;
            var node = layer.NearestNode(surface.Focus, SnapReach);
            if (node < 0)
            {
                PrototypeHud.PlayUi(ProceduralSounds.UiBack, 0.45f);
                return;
            }
            // A whole stroke of paint is one undo step: history is saved once here, and Paint
            // itself never saves.
            if (routeKind == GameMode.Drift)
            {
                // Painting goes on while the button is held.
                Remember();
                padPainting = true;
                Paint(node);
                return;
            }
            AddPoint(node);
        }

        /// <summary>
        /// Adds a street node as the next point and reroutes. The same node twice in a row is
        /// ignored and leaves no undo step.
        /// </summary>
        void AddPoint(int node)
        {
            if (layer.Points.Count > 0 && layer.Points[layer.Points.Count - 1] == node) return;
            Remember();
            layer.Points.Add(node);
            // Any hand edit means the course is no longer one of the game's numbered routes.
            gameRoute = -1;
            // -2 matches no node and not the -1 of "no node", so the next UpdateRoute always sees
            // a change and recomputes the preview.
            layer.Hover = -2;
            Rebuild();
        }

        /// <summary>
        /// Like AddPoint but with no history step, since the stroke saved one at its start.
        /// </summary>
        void Paint(int node)
        {
            if (layer.Points.Count > 0 && layer.Points[layer.Points.Count - 1] == node) return;
            layer.Points.Add(node);
            gameRoute = -1;
            Rebuild();
        }

        /// <summary>
        /// Saves a step only when there was something to clear, so clearing twice does not fill the
        /// history.
        /// </summary>
        void Clear()
        {
            if (layer.Points.Count > 0) Remember();
            layer.Points.Clear();
            held = lineLeg = -1;
            dragStart = -1;
            route = null;
            gameRoute = -1;
            // With no points and no course, the problem text asks for the start again.
            Measure();
        }

        /// <summary>
        /// Advances to the next of six game courses, wrapping 5 to 0, and adopts it. The first
        /// press from -1 gives course 0.
        /// </summary>
        void NextGameRoute()
        {
            gameRoute = (gameRoute + 1) % 6;
            // RacePlan.Made receives the place's heart node, or -1 when the place has none.
            var made = RacePlan.Made(layer.Graph, routeKind, routeSeed, gameRoute, routeHeart);
            var was = gameRoute;
            // Drag keeps no history, so switching strips there cannot be undone.
            if (routeKind != GameMode.Drag) Remember();
            held = lineLeg = -1;
            Take(made);
            // Restored after Take so the rows name the game route that was adopted.
            gameRoute = was;
        }

        /// <summary>
        /// Puts the drag strip's line at a street, or points the strip
        /// towards a spot from the line that is already there.
        /// </summary>
        void AimDrag(bool line, Vector2 at)
        {
            // With line set, it puts the start at the nearest street and keeps the old heading, or
            // uses the first street out of the new start. Otherwise it points the strip from the
            // existing start towards the spot. Without a street or start it plays a refusal sound.
            var node = layer.NearestNode(at, SnapReach);
            if (line)
            {
                if (node < 0)
                {
                    PrototypeHud.PlayUi(ProceduralSounds.UiBack, 0.45f);
                    return;
                }
                dragStart = node;
                // Keep the way the strip already ran, or take the first
                // street out of the new start.
                var lead = route != null && route.Nodes.Length > 1 ? layer.At(route.Nodes[1]) - layer.At(route.Nodes[0]) : Vector2.zero;
                // A zero lead means there was no course with a second node, so the new start's
                // first outgoing street sets the heading.
                StripTowards(lead == Vector2.zero ? First(node) : lead);
                return;
            }
            // A heading needs a start to be a heading of.
            if (dragStart < 0)
            {
                PrototypeHud.PlayUi(ProceduralSounds.UiBack, 0.45f);
                return;
            }
            // The heading is the screen offset from the start's position to the spot.
            StripTowards(at - layer.At(dragStart));
        }

        /// <summary>First street out from a node, which is the default heading.</summary>
        Vector2 First(int node)
        {
            // Uses the first outgoing edge in the graph's order. A node with none faces screen
            // right.
            var edges = layer.Graph.Outgoing(node);
            return edges.Count > 0 ? layer.At(edges[0].To) - layer.At(node) : Vector2.right;
        }

        /// <summary>Derives the strip from the start in a screen direction.</summary>
        void StripTowards(Vector2 screenWay)
        {
            // Clears gameRoute, since aiming by hand departs from the game's strips.
            gameRoute = -1;
            // A heading under one pixel is treated as none. Screen y grows downward, so it is
            // negated before the heading is handed to RaceRoute.StripFrom.
            route = screenWay.sqrMagnitude < 1f ? null : RaceRoute.StripFrom(layer.Graph, dragStart, screenWay.x, -screenWay.y, 400f);
            Measure();
            // Set after Measure, replacing its generic advice, when no strip runs in the heading.
            if (route == null) routeProblem = Loc.T("NO STREET RUNS THAT WAY");
        }

        /// <summary>
        /// Answers only a course with no problem; otherwise it plays the refusal sound and stays
        /// open.
        /// </summary>
        void Race()
        {
            if (route == null || routeProblem != null)
            {
                PrototypeHud.PlayUi(ProceduralSounds.UiBack, 0.45f);
                return;
            }
            CloseRoute(route);
        }

        // ---------------------------------------------------------------
        // Pointer on a route
        // ---------------------------------------------------------------

        bool RoutePointerDown(PointerDownEvent e)
        {
            // Returns true when the editor took the press, and HookPointer then starts no map
            // drag. Outside the editor it always declines.
            if (!EditingRoute) return false;
            pointerFrom = e.localPosition;
            pointerMoved = false;
            // Point, line and strip-start grabs are tried before Drift painting.
            if (EditPointerDown(e)) return true;
            // Drift is painted by dragging along the streets; the editor
            // takes the capture so the same gesture does not move the map.
            if (e.button == 0 && routeKind == GameMode.Drift)
            {
                var node = layer.NearestNode(e.localPosition, SnapReach);
                // A paint stroke saves one undo step, paints the first node and captures the
                // pointer so the same gesture does not pan.
                if (node >= 0) { painting = true; Remember(); Paint(node); surface.CapturePointer(e.pointerId); return true; }
            }
            return false;
        }

        bool RoutePointerMove(PointerMoveEvent e)
        {
            // Outside the editor every move is left to the map.
            if (!EditingRoute) return false;
            // Every move hands control to the pointer: pointerInside set and keysMoved cleared
            // make UpdateRoute follow it instead of the cross.
            pointerAt = e.localPosition;
            pointerInside = true;
            keysMoved = false;
            // Once set, pointerMoved stays set until the next press, so wobbling back does not
            // make a drag a click again.
            if (((Vector2)e.localPosition - pointerFrom).magnitude > ClickSlop) pointerMoved = true;
            if (EditPointerMove(e)) return true;
            // Without a paint stroke the move is left to the map, which pans only if a drag
            // started.
            if (!painting) return false;
            var node = layer.NearestNode(e.localPosition, SnapReach);
            if (node >= 0) Paint(node);
            return true;
        }

        /// <summary>
        /// Releases holds, aims and paint strokes. A left click that did not move then either sets
        /// the drag strip (line first, then heading) or adds the nearest street as a point.
        /// </summary>
        bool RoutePointerUp(PointerUpEvent e)
        {
            if (!EditingRoute) return false;
            // Ending a held point, an aim or a right-click removal consumes the release.
            if (EditPointerUp(e)) return true;
            if (painting)
            {
                painting = false;
                if (surface.HasPointerCapture(e.pointerId)) surface.ReleasePointer(e.pointerId);
                return true;
            }
            // Only an unmoved left click places anything; drags and other buttons fall through.
            if (e.button != 0 || pointerMoved) return false;
            // Without a start, a click puts the line; with one, it points the strip towards the
            // click.
            if (routeKind == GameMode.Drag)
                AimDrag(dragStart < 0, e.localPosition);
            else
            {
                var node = layer.NearestNode(e.localPosition, SnapReach);
                if (node >= 0) AddPoint(node); else PrototypeHud.PlayUi(ProceduralSounds.UiBack, 0.45f);
            }
            // Returns false even after adding a point, and the map's release handler clears its
            // drag state either way.
            return false;
        }

        /// <summary>
        /// Kinds whose points can be picked up, moved, inserted, removed and reversed.
        /// </summary>
        bool Movable => routeKind == GameMode.Sprint || routeKind == GameMode.Circuit;

        /// <summary>The shortest course between two points, searched once per pair.</summary>
        int[] Leg(int from, int to)
        {
            // The key packs the pair: from in the high 32 bits, to in the low. From 3 to 7 gives
            // 0x0000000300000007. (3,7) and (7,3) are separate entries.
            var key = (long)from << 32 | (uint)to;
            // Whatever FindRoute returns is cached, including a null, so a pair is searched once
            // per opening.
            return legs.TryGetValue(key, out var leg) ? leg : legs[key] = layer.Graph.FindRoute(from, to, out _);
        }

        /// <summary>Hands the course back to whatever asked, or null to keep
        /// what it had, and puts the laps back when nothing was raced.</summary>
        void CloseRoute(RaceRoute answer)
        {
            // Leaving with null restores the opening laps. Racing keeps the laps chosen, which the
            // caller reads through RouteLaps.
            if (answer == null) laps = startLaps;
            EditingRoute = false;
            painting = padPainting = aiming = false;
            held = lineLeg = -1;
            // The layer is hidden before the answer is sent, so a caller opening something else
            // sees a clean map.
            if (layer != null) layer.style.display = DisplayStyle.None;
            // Every exit from the editor answers through here, with null meaning "keep what you
            // had".
            RouteAnswered?.Invoke(answer);
        }

        /// <summary>
        /// Any kind not listed, including Sprint, is named SPRINT.
        /// </summary>
        static string KindName(GameMode kind)
        {
            switch (kind)
            {
                case GameMode.Drag: return Loc.T("DRAG");
                case GameMode.Drift: return Loc.T("DRIFT");
                case GameMode.Circuit: return Loc.T("CIRCUIT");
            }
            return Loc.T("SPRINT");
        }

        /// <summary>Adopt a course: from RacePlan or from the caller.</summary>
        void Take(RaceRoute from)
        {
            // Turns a course into editable points: a drag strip keeps only its start node, and
            // other kinds keep the first node plus each checkpoint's node. A null course leaves no
            // points and no course.
            layer.Points.Clear();
            dragStart = -1;
            if (from != null)
            {
                if (routeKind == GameMode.Drag)
                {
                    // Only the start is kept; the way it runs is the player's.
                    dragStart = from.Nodes[0];
                }
                else
                {
                    layer.Points.Add(from.Nodes[0]);
                    // Checkpoints are indices into Nodes. A loop's checkpoint on its last node is
                    // skipped because that node closes back to the start, which is already point
                    // 0.
                    foreach (var checkpoint in from.Checkpoints)
                        if (!from.Loop || checkpoint != from.Nodes.Length - 1)
                            layer.Points.Add(from.Nodes[checkpoint]);
                }
            }
            // The adopted course is kept as it came rather than rerouted, so game routes stay
            // exactly as planned.
            route = from;
            Measure();
        }

        /// <summary>
        /// Routes the points into a course, closing it for Circuit and spacing checkpoints by kind.
        /// The cached Leg finds each leg, then Measure updates the layer and the problem text.
        /// </summary>
        void Rebuild()
        {
            // A drag strip is set by aiming, not routed through points.
            if (routeKind != GameMode.Drag)
                route = RaceRoute.Through(layer.Graph, layer.Points, routeKind == GameMode.Circuit, RacePlan.Spacing(routeKind), Leg);
            // Measure still runs for Drag, so the layer and problem follow the strip's state.
            Measure();
        }

        /// <summary>
        /// Hands the course to the layer, forces a preview refresh, and sets the problem text.
        /// </summary>
        void Measure()
        {
            layer.Route = route;
            layer.Hover = -2;
            layer.Changed();
            // Without a course, the advice depends on the kind and on how many points exist; with
            // one, RaceRoute.Problem decides, and null means raceable.
            routeProblem = route == null ? routeKind == GameMode.Drag ? Loc.T("PUT THE LINE, THEN POINT IT") : layer.Points.Count == 0 ? Loc.T("PUT THE START") : Loc.T("ONE MORE POINT") : RaceRoute.Problem(route, routeKind);
        }

        /// <summary>
        /// Saves a copy of the points and the current course before a change. Past 200 steps the
        /// oldest is dropped.
        /// </summary>
        void Remember()
        {
            // The points are copied to an array, so later edits to the list do not change the
            // saved step.
            history.Add((layer.Points.ToArray(), route));
            if (history.Count > MostUndo) history.RemoveAt(0);
        }

        /// <summary>
        /// Restores the last saved points and course as they were, with no rerouting; with nothing
        /// saved it plays a refusal sound.
        /// </summary>
        void Undo()
        {
            if (history.Count == 0)
            {
                PrototypeHud.PlayUi(ProceduralSounds.UiBack, 0.45f);
                return;
            }
            // Taken from the end, so undo runs newest first.
            var (points, was) = history[history.Count - 1];
            history.RemoveAt(history.Count - 1);
            layer.Points.Clear();
            layer.Points.AddRange(points);
            held = lineLeg = -1;
            // An undone state is treated as hand-made even if it was a game route, so the rows no
            // longer name a number.
            gameRoute = -1;
            PrototypeHud.PlayUi(ProceduralSounds.UiBack, 0.4f);
            route = was;
            Measure();
        }

        /// <summary>
        /// Starts carrying a point by the cross or the mouse. Callers save the history step before
        /// calling this.
        /// </summary>
        void Hold(int point, bool byCross)
        {
            held = point;
            heldByCross = byCross;
            heldMoved = false;
            PrototypeHud.PlayUi(ProceduralSounds.UiSelect, 0.4f);
        }

        /// <summary>
        /// Moves the held point onto another node and reroutes. A missing node, no held point or
        /// the same node changes nothing.
        /// </summary>
        void MoveHeld(int node)
        {
            if (held < 0 || node < 0 || layer.Points[held] == node) return;
            layer.Points[held] = node;
            heldMoved = true;
            gameRoute = -1;
            Rebuild();
        }

        /// <summary>Puts the held point down; a point that never moved leaves
        /// no step to undo.</summary>
        void Release()
        {
            // The step saved at pick-up is removed if the point never moved, so a pick-up and
            // put-down in place leaves no undo entry.
            if (held >= 0 && !heldMoved && history.Count > 0) history.RemoveAt(history.Count - 1);
            if (held >= 0) PrototypeHud.PlayUi(ProceduralSounds.UiMove, 0.4f);
            held = -1;
        }

        /// <summary>Puts a held point back where it was.</summary>
        bool CancelHold()
        {
            // A moved point is put back by undoing the pick-up's step; an unmoved one is simply
            // released.
            if (held < 0) return false;
            if (heldMoved) Undo();
            else Release();
            // Also cleared after Undo, which does not reset held on its own.
            held = -1;
            return true;
        }

        /// <summary>
        /// Inserts a point after the leg's start point and holds it at once. Marking it moved keeps
        /// the step on release, so the insertion can be undone.
        /// </summary>
        void Insert(int leg, int node, bool byCross)
        {
            Remember();
            // Leg k runs from point k to point k+1, so the new point takes index k+1.
            layer.Points.Insert(leg + 1, node);
            gameRoute = -1;
            Rebuild();
            Hold(leg + 1, byCross);
            heldMoved = true;
        }

        /// <summary>
        /// Ignored while a point is held or for an index out of range; otherwise it saves a step,
        /// removes the point and reroutes.
        /// </summary>
        void RemovePoint(int point)
        {
            if (held >= 0 || point < 0 || point >= layer.Points.Count) return;
            Remember();
            layer.Points.RemoveAt(point);
            gameRoute = -1;
            PrototypeHud.PlayUi(ProceduralSounds.UiBack, 0.45f);
            Rebuild();
        }

        /// <summary>
        /// Needs two points and nothing held. A circuit keeps its start: [A,B,C,D] becomes
        /// [A,D,C,B]. Other kinds flip entirely: [A,B,C,D] becomes [D,C,B,A].
        /// </summary>
        void Reverse()
        {
            if (held >= 0 || layer.Points.Count < 2) return;
            Remember();
            // A lap keeps its start and runs the other way round.
            var first = routeKind == GameMode.Circuit ? 1 : 0;
            // Reverses in place from index first to the end.
            layer.Points.Reverse(first, layer.Points.Count - first);
            gameRoute = -1;
            PrototypeHud.PlayUi(ProceduralSounds.UiSelect, 0.4f);
            Rebuild();
        }

        /// <summary>
        /// Returns false when nothing was removable, letting Navigate go on to the remaining keys.
        /// </summary>
        bool RemoveUnder()
        {
            if (!Movable || held >= 0 || under.point < 0) return false;
            RemovePoint(under.point);
            return true;
        }

        /// <summary>Which leg between two points a segment of the course
        /// belongs to.</summary>
        int LegOf(int segment)
        {
            // Finds which leg a course segment belongs to by locating each point in the course's
            // nodes, each after the previous one. For points A, B, C on nodes A x B y z C, B sits
            // at 2 and C at 5, so segment 1 is leg 0 and segment 3 is leg 1.
            var points = layer.Points;
            var from = 0;
            for (var i = 1; i <= points.Count; i++)
            {
                // Only a loop has a closing leg from the last point back to the start.
                if (i == points.Count && !route.Loop) break;
                // A point repeating the node where the last leg ended is found at that same index,
                // which gives an empty leg.
                var to = i == points.Count ? route.Nodes.Length - 1
                    : points[i] == route.Nodes[from] ? from
                    : Array.IndexOf(route.Nodes, points[i], from + 1);
                // A point that cannot be found ends the search, and the last leg is answered.
                if (to < 0) break;
                if (segment < to) return i - 1;
                from = to;
            }
            // Segments past the located points belong to the last leg.
            return points.Count - 1;
        }

        /// <summary>
        /// Returns true when the press grabbed the drag strip's start, a point or the line, and
        /// captures the pointer for it.
        /// </summary>
        bool EditPointerDown(PointerDownEvent e)
        {
            // Any earlier line press is forgotten on a new press.
            lineLeg = -1;
            // Pressing within 16 px of the strip's start begins aiming it by drag.
            if (routeKind == GameMode.Drag && e.button == 0 && dragStart >= 0
                && (layer.At(dragStart) - (Vector2)e.localPosition).magnitude < PointReach)
            {
                aiming = true;
                surface.CapturePointer(e.pointerId);
                return true;
            }
            // Only the left button grabs in Sprint and Circuit; other presses fall through.
            if (!Movable || e.button != 0) return false;
            // Points win over the line: a press near a point picks it up, saving a step first.
            var point = layer.NearestPoint(e.localPosition, PointReach);
            if (point >= 0)
            {
                Remember();
                Hold(point, false);
            }
            else
            {
                // The line can only be grabbed once a course exists.
                var segment = route != null ? layer.NearestSegment(e.localPosition, LineReach) : -1;
                if (segment < 0) return false;
                // The leg is noted but nothing changes until the pointer actually moves, so a
                // press and release on the line is still a click.
                lineLeg = LegOf(segment);
            }
            surface.CapturePointer(e.pointerId);
            return true;
        }

        /// <summary>
        /// While aiming, holding or pulling the line, the move is consumed so the map does not pan.
        /// </summary>
        bool EditPointerMove(PointerMoveEvent e)
        {
            if (aiming)
            {
                var way = (Vector2)e.localPosition - layer.At(dragStart);
                // Re-aims on every move once the pointer is beyond the start's grab radius, so the
                // strip follows the drag.
                if (way.magnitude > PointReach) StripTowards(way);
                return true;
            }
            // A mouse-held point snaps to the nearest street node as the pointer moves.
            if (held >= 0 && !heldByCross)
            {
                MoveHeld(layer.NearestNode(e.localPosition, SnapReach));
                return true;
            }
            if (lineLeg < 0) return false;
            // Pulling the line only adds a point after the drag has passed ClickSlop and reached a
            // street node.
            if (pointerMoved)
            {
                var node = layer.NearestNode(e.localPosition, SnapReach);
                if (node >= 0)
                {
                    // The inserted point becomes held by the mouse and lineLeg clears, so later
                    // moves take the held-point branch.
                    Insert(lineLeg, node, false);
                    lineLeg = -1;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns true when the release finished an aim, put a point down or removed a point.
        /// </summary>
        bool EditPointerUp(PointerUpEvent e)
        {
            // Ending an aim keeps whatever heading the last move set.
            if (aiming)
            {
                aiming = false;
                if (surface.HasPointerCapture(e.pointerId)) surface.ReleasePointer(e.pointerId);
                return true;
            }
            // Drift and Drag go no further; Drift's paint release is handled by RoutePointerUp.
            if (!Movable) return false;
            // Putting a mouse-held point down keeps its undo step only if it moved.
            if (held >= 0 && !heldByCross)
            {
                Release();
                if (surface.HasPointerCapture(e.pointerId)) surface.ReleasePointer(e.pointerId);
                return true;
            }
            // A press on the line that was never dragged returns false, so RoutePointerUp can
            // treat it as a click and add a point.
            if (lineLeg >= 0)
            {
                lineLeg = -1;
                if (surface.HasPointerCapture(e.pointerId)) surface.ReleasePointer(e.pointerId);
                return false;
            }
            // A right click that did not move removes the point under it; a right click on empty
            // map is still consumed.
            if (e.button == 1 && !pointerMoved)
            {
                var point = layer.NearestPoint(e.localPosition, PointReach);
                if (point >= 0) RemovePoint(point);
                return true;
            }
            return false;
        }

        /// <summary>Picks up the point under the cross, or puts down the one
        /// it carries.</summary>
        bool CrossPick()
        {
            // Only for movable kinds. Returns true when it put a point down or picked one up,
            // which stops PointAtCross from adding a point.
            if (!Movable) return false;
            // Putting down comes first, so pressing again while carrying releases rather than
            // grabs another point.
            if (held >= 0 && heldByCross)
            {
                Release();
                return true;
            }
            // Grabs the point nearest Focus within 16 px, saving a step first so the move can be
            // undone.
            var point = layer.NearestPoint(surface.Focus, PointReach);
            if (point < 0) return false;
            Remember();
            Hold(point, true);
            return true;
        }

        (int point, bool line) Under(Vector2 at)
        {
            // For Drag there are no points; "line" means being near the strip's start.
            if (routeKind == GameMode.Drag)
                return (-1, dragStart >= 0 && (layer.At(dragStart) - at).magnitude < PointReach);
            // Drift has no grabbable points or line.
            if (!Movable) return (-1, false);
            // A held point is what is under, wherever the pointer is.
            if (held >= 0) return (held, false);
            // Points take priority over the line; the line counts only when no point is within
            // reach and a course exists.
            var point = layer.NearestPoint(at, PointReach);
            return (point, point < 0 && route != null && layer.NearestSegment(at, LineReach) >= 0);
        }

        /// <summary>
        /// A tour of the route editor for screenshots: the mouse over a
        /// point, over the line, dragging the line, then the cross picking a
        /// point up, carrying it and putting it down.
        /// </summary>
        public IEnumerator RouteTour(Func<string, IEnumerator> shoot, Func<float, IEnumerator> wait)
        {
            // Runs only on an open Sprint or Circuit course with at least three points. It drives
            // pointerAt, the camera and Choose directly, without real input, and stops between
            // shots to let frames render.
            if (!EditingRoute || !Movable || layer.Points.Count < 3 || route == null) yield break;

            // Makes UpdateRoute follow pointerAt rather than the cross.
            pointerInside = true;
            keysMoved = false;
            // The pointer sits on the second point.
            pointerAt = layer.At(layer.Points[1]);
            yield return wait(0.4f);
            yield return shoot("route-mouse-on-point");

            // The middle of the course between the second and third points.
            var second = System.Array.IndexOf(route.Nodes, layer.Points[1]);
            // The third point is searched from the second's index onward, so a node visited
            // earlier on the course is not matched.
            var after = second < 0 ? -1 : System.Array.IndexOf(route.Nodes, layer.Points[2], second);
            // The midpoint is used only when at least two segments separate the points.
            var segment = after > second + 1 ? (second + after) / 2 : -1;
            // Without a usable segment the line shots are skipped and the tour goes on to the
            // cross.
            if (segment >= 0)
            {
                // Halfway along the chosen segment, which is on the line but away from any point.
                pointerAt = (layer.At(route.Nodes[segment]) + layer.At(route.Nodes[segment + 1])) / 2f;
                yield return wait(0.4f);
                yield return shoot("route-mouse-on-line");
                // Dragging the line onto a street nearby adds a point there.
                var dragged = layer.NearestNode(pointerAt + new Vector2(120, 60), SnapReach * 2f);
                // No street within twice the snap radius of the offset spot skips the drag shot.
                if (dragged >= 0)
                {
                    // Inserts as a mouse drag would, so the new point is held and marked moved.
                    Insert(LegOf(segment), dragged, byCross: false);
                    pointerAt = layer.At(dragged);
                    yield return wait(0.4f);
                    yield return shoot("route-line-dragged");
                    // Puts it down; since it counts as moved, the insertion stays as an undo step.
                    Release();
                }
            }

            // And the cross, over a point then carrying one.
            keysMoved = true;
            // The second point's node, which the camera then centres on so the cross sits over it.
            var point = layer.Points[1];
            // Snaps rather than flies, so the shot after the wait shows the cross already in
            // place.
            State.SnapTo(layer.Lat[point], layer.Lon[point], State.Zoom);
            yield return wait(0.5f);
            yield return shoot("route-cross-on-point");
            // Row 0 is PointAtCross, and with the cross on a point it picks the point up.
            Choose(0);
            // A street near an offset from the point; the camera moves there so UpdateRoute drags
            // the carried point along.
            var at = layer.NearestNode(layer.At(point) + new Vector2(-90, 110), SnapReach * 2f);
            // When no street is near, the camera stays and the point is put down where it was.
            if (at >= 0) State.SnapTo(layer.Lat[at], layer.Lon[at], State.Zoom);
            yield return wait(0.5f);
            yield return shoot("route-cross-carrying");
            // Row 0 now puts the carried point down.
            Choose(0);
            yield return wait(0.3f);
            yield return shoot("route-cross-put-down");
        }

        /// <summary>
        /// A city formed from pins sharing one City string, positioned at their mean.
        /// </summary>
        sealed class City
        {
            public string Name;
            public double Lat;
            public double Lon;
            /// <summary>
            /// Indices into State.Pins, in catalogue order.
            /// </summary>
            public readonly List<int> Places = new List<int>();
        }

        /// <summary>
        /// One menu row for a frame: upper-cased texts and the action Choose runs.
        /// </summary>
        sealed class Row
        {
            public string Name;
            public string Value;
            public Action Act;
        }
    }
}
