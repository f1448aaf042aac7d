/*
 * Sorts the pause menu's rows into sections, and handles opening, leaving, titling and summarising
 * those sections. It also covers a ball match's goal callouts, results sheet, briefing and key
 * cards, the map that picks the garage's place, and the jukebox screen. Opening and leaving a
 * section or the jukebox share the same state: listScreen names the current screen,
 * CollectSettingsRows rebuilds settingsRows (indices into menu.Items) for it, and settingsFocus
 * indexes into those rows. The Groups entries tie each section row (Item) to its screen (Screen)
 * and to the screen it returns to (BackTo). The ball key cards are cached until Loc.Version
 * changes.
 */
using System;
using System.Linq;
using Cyviro.Core;
using Cyviro.Net;
using Cyviro.WorldMap;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace Cyviro
{
    public sealed partial class PrototypeHud : MonoBehaviour
    {
        /// <summary>Which subsection holds this row.</summary>
        private static bool InGroup(PauseMenu.Item item, ListScreen screen)
        {
            // Answers from fixed lists per screen. Any screen without a case here, the garage
            // itself among them, holds no rows by this test.
            switch (screen)
            {
                case ListScreen.Paint:
                    return item == PauseMenu.Item.Paint || item == PauseMenu.Item.PaintFinish
                        || item == PauseMenu.Item.Pattern || item == PauseMenu.Item.Decal;
                case ListScreen.Body:
                    return item == PauseMenu.Item.Rims || item == PauseMenu.Item.Plate
                        || item == PauseMenu.Item.Stance;
                case ListScreen.Home:
                    return item == PauseMenu.Item.Decorate || item == PauseMenu.Item.GarageSize
                        || item == PauseMenu.Item.Home;
                case ListScreen.Lights:
                    return item == PauseMenu.Item.Underglow || item == PauseMenu.Item.Glow;
                case ListScreen.Performance:
                    // Besides Vehicle, every row that PauseMenu.IsUpgrade accepts belongs here, so
                    // new upgrade rows join this section without changes to this method.
                    return item == PauseMenu.Item.Vehicle || PauseMenu.IsUpgrade(item);
                case ListScreen.Effects:
                    return item == PauseMenu.Item.Drop || item == PauseMenu.Item.Finale;
                case ListScreen.Decor:
                    return PauseMenu.IsDecor(item);
                case ListScreen.Audio:
                    return item == PauseMenu.Item.Sound || item == PauseMenu.Item.EffectsLevel
                        || item == PauseMenu.Item.MusicLevel || item == PauseMenu.Item.AmbientLevel
                        || item == PauseMenu.Item.NewsRadio || item == PauseMenu.Item.MyMusic
                        || item == PauseMenu.Item.MusicFolder || item == PauseMenu.Item.Jukebox;
                case ListScreen.Access:
                    return item == PauseMenu.Item.Language || item == PauseMenu.Item.Contrast
                        || item == PauseMenu.Item.Shake;
                case ListScreen.Controls:
                    return item == PauseMenu.Item.Steer || item == PauseMenu.Item.Sensitivity
                        || item == PauseMenu.Item.Rumble || item == PauseMenu.Item.View;
                case ListScreen.Graphics:
                    return item == PauseMenu.Item.Display || item == PauseMenu.Item.FrameRate
                        || item == PauseMenu.Item.AmbientOcclusion || item == PauseMenu.Item.MotionBlur
                        || item == PauseMenu.Item.Aberration || item == PauseMenu.Item.HitEffects;
                case ListScreen.City:
                    return item == PauseMenu.Item.Look || item == PauseMenu.Item.Weather
                        || item == PauseMenu.Item.Traffic;
                case ListScreen.Account:
                    return item == PauseMenu.Item.Account || item == PauseMenu.Item.Licences
                        || item == PauseMenu.Item.BetaData;
                case ListScreen.NextMatch:
                    // Online is listed here only while NetSession.InMatch is true. Outside a match
                    // it belongs to no section.
                    return item == PauseMenu.Item.Restart || item == PauseMenu.Item.Place
                        || item == PauseMenu.Item.Cars || item == PauseMenu.Item.Mode
                        || item == PauseMenu.Item.Difficulty
                        || (item == PauseMenu.Item.Online && NetSession.InMatch);
                default:
                    return false;
            }
        }

        /// <summary>
        /// A screen the player's next move is the mode panel. Online is one row there, not the whole menu –
        /// a joiner left on the panel would have no way to get back.
        /// </summary>
        private bool OffersRestart => menu.OffersRestart(NetSession.IsJoiner) && (!menu.Front || IsModePanel(listScreen));


        // ---- sublevel groups ----------------------------------------------------

        /// <summary>Whether this is one of the sections the garage's sheet holds.</summary>
        private static bool IsGroupScreen(ListScreen screen)
        {
            // FindIndex gives -1 when no Groups entry has this screen, so only screens that appear
            // in Groups count.
            return Array.FindIndex(Groups, g => g.Screen == screen) >= 0;
        }

        /// <summary>Whether this screen belongs to the car or its look.</summary>
        private static bool IsGarageScreen(ListScreen screen)
        {
            // This is the garage screen plus six of its sections. Decor is not among them,
            // although it is reached from there.
            return screen == ListScreen.Garage || screen == ListScreen.Body || screen == ListScreen.Lights
                || screen == ListScreen.Performance || screen == ListScreen.Effects || screen == ListScreen.Paint
                || screen == ListScreen.Home;
        }

        /// <summary>Opens a section at the first of its rows the menu offers.</summary>
        private void OpenGroup(PauseMenu.Item row)
        {
            // The row is expected to be the Item of some Groups entry. Its Screen decides which
            // rows count as the section's.
            var group = Array.Find(Groups, g => g.Item == row);

            // Start is the fallback focus when the menu currently offers none of the section's
            // rows.
            var first = PauseMenu.Item.Start;
            // The search follows menu.Items order, so the first offered row of the section in menu
            // order takes the focus.
            foreach (var it in menu.Items)
            {
                if (InGroup(it, group.Screen))
                {
                    first = it;
                    break;
                }
            }

            OpenSettings(first, group.Screen);
        }

        /// <summary>Backs out of a section onto the menu it came from. False when it is not one: the menu itself has no back.</summary>
        private bool LeaveGroup()
        {
            // Only screens listed in Groups can be backed out of here. The jukebox has its own
            // LeaveJukebox.
            int at = Array.FindIndex(Groups, g => g.Screen == listScreen);
            if (at < 0)
            {
                // Returning false lets the caller tell that the current screen has no parent
                // section to go back to.
                return false;
            }

            var back = Groups[at];
            PlayUi(ProceduralSounds.UiBack, 0.5f);
            // The screen is switched before the rows are collected, so CollectSettingsRows builds
            // the parent menu's rows.
            listScreen = back.BackTo;
            // Reset to -1 alongside the row rebuild, the same way LeaveJukebox does it.
            settingsLabelled = -1;
            CollectSettingsRows();
            // The focus lands on the row that opened this section. If that row is not offered,
            // FindIndex gives -1 and Max turns it into 0, the first row.
            settingsFocus = Mathf.Max(0, settingsRows.FindIndex(row => menu.Items[row] == back.Item));
            // Guards an empty parent screen, where indexing settingsRows[0] would throw.
            if (settingsRows.Count > 0)
            {
                menu.FocusOn(settingsRows[settingsFocus]);
            }

            return true;
        }

        /// <summary>A section's screen title.</summary>
        private static string GroupTitle(ListScreen screen)
        {
            int at = Array.FindIndex(Groups, g => g.Screen == screen);
            // NextMatch gets a fixed title whether or not it has a Groups entry. Other sections
            // read as the parent screen's title, " · ", then the section row's name. Screens
            // outside Groups get null.
            return screen == ListScreen.NextMatch
                ? Loc.T("NEXT MATCH")
                : at < 0 ? null : ScreenTitle(Groups[at].BackTo) + " · " + SettingName(Groups[at].Item);
        }

        /// <summary>What a section's row says: the choices made in it.</summary>
        private string GroupValue(PauseMenu.Item item)
        {
            // What one row shows in a combined value: blank when the menu does not offer it.
            string Of(PauseMenu.Item some)
            {
                // A row the menu does not offer yields null rather than a value, so combined
                // summaries can drop it.
                return menu.IndexOf(some) < 0 ? null : SettingValue(some, MenuLabel(some));
            }

            // Empty and null parts are filtered before joining. If only Display is offered, the
            // result is Display's value alone with no stray separator.
            string Both(PauseMenu.Item a, PauseMenu.Item b) =>
                string.Join(" · ", new[] { Of(a), Of(b) }.Where(v => !string.IsNullOrEmpty(v)));

            string Paint()
            {
                // The colour's value and the Named result are joined with " · ". Either part drops
                // out when it is empty.
                return string.Join(" · ", new[]
                    {
                        Of(PauseMenu.Item.Paint),
                        Named(string.Empty,
                            (menu.PaintFinish, VehicleStyling.FinishName((PaintFinish)menu.PaintFinish)),
                            (menu.Pattern, VehicleStyling.PatternName((CarPattern)menu.Pattern)),
                            (menu.Decal, VehicleStyling.DecalName((CarDecal)menu.Decal)))
                    }.Where(v => !string.IsNullOrEmpty(v)));
            }

            var kinds = VehicleStyling.Kinds;
            string value;
            switch (item)
            {
                case PauseMenu.Item.PaintGroup:
                    value = Paint();
                    // When neither part produced text, the row reads "Stock" instead of being
                    // blank.
                    value = value.Length > 0 ? value : Loc.T("Stock");
                    break;
                case PauseMenu.Item.Body:
                    // The styling kinds are read by fixed positions in VehicleStyling.Kinds, the
                    // same way the Lights case reads its own. "Stock" is handed to Named as its
                    // first argument.
                    value = Named(Loc.T("Stock"),
                        (kinds[6].Chosen, kinds[6].NameOf(kinds[6].Chosen)),
                        (kinds[8].Chosen, kinds[8].NameOf(kinds[8].Chosen)),
                        (kinds[9].Chosen, kinds[9].NameOf(kinds[9].Chosen)));
                    break;
                case PauseMenu.Item.HomeGroup:
                    // If the menu offers Decorate, the row shows the home's form and size.
                    // Otherwise it shows the Home row's own value.
                    value = menu.IndexOf(PauseMenu.Item.Decorate) >= 0 ? FormatHomeFormAndSize() : Of(PauseMenu.Item.Home);
                    break;
                case PauseMenu.Item.Lights:
                    // The underglow's name is always shown. The second styling kind's name is
                    // appended only when its Chosen index is not 0.
                    value = VehicleStyling.UnderglowName((UnderglowPreset)menu.Underglow) +
                            (kinds[7].Chosen != 0 ? " · " + kinds[7].NameOf(kinds[7].Chosen) : "");
                    break;
                case PauseMenu.Item.Performance:
                    value = PerformanceValue();
                    break;
                case PauseMenu.Item.Effects:
                    value = Named(Loc.T("Classic"),
                        (menu.Drop, VehicleStyling.DropName((DropExplosion)menu.Drop)),
                        (menu.Finale, VehicleStyling.FinaleName((FinaleExplosion)menu.Finale)));
                    break;
                case PauseMenu.Item.Decorate:
                    value = FormatHomeFormAndSize();
                    break;
                case PauseMenu.Item.AudioGroup:
                    // The audio, access, controls and account sections each summarise by a single
                    // row's value, null when that row is not offered.
                    value = Of(PauseMenu.Item.Sound);
                    break;
                case PauseMenu.Item.AccessGroup:
                    value = Of(PauseMenu.Item.Contrast);
                    break;
                case PauseMenu.Item.Controls:
                    value = Of(PauseMenu.Item.Steer);
                    break;
                case PauseMenu.Item.Graphics:
                    value = Both(PauseMenu.Item.Display, PauseMenu.Item.FrameRate);
                    break;
                case PauseMenu.Item.City:
                    value = Both(PauseMenu.Item.Look, PauseMenu.Item.Weather);
                    break;
                case PauseMenu.Item.AccountGroup:
                    value = Of(PauseMenu.Item.Account);
                    break;
                default:
                    // Any other item gets an empty value, so its row shows just the arrow.
                    value = "";
                    break;
            }

            // Every result ends with two spaces and "›". For the default case that arrow is the
            // whole text.
            return value + "  ›";
        }

        /// <summary>What each section is called on its own panel.</summary>
        private static string GroupName(PauseMenu.Item item)
        {
            // Gives the heading for each section row; any other item returns null. Each name goes
            // through Loc.T, so it follows the current language.
            switch (item)
            {
                case PauseMenu.Item.PaintGroup: return Loc.T("PAINT");
                case PauseMenu.Item.Body: return Loc.T("PARTS");
                case PauseMenu.Item.HomeGroup: return Loc.T("MY GARAGE");
                case PauseMenu.Item.Lights: return Loc.T("LIGHTS");
                case PauseMenu.Item.Performance: return Loc.T("PERFORMANCE");
                case PauseMenu.Item.Effects: return Loc.T("EFFECTS");
                case PauseMenu.Item.AudioGroup: return Loc.T("AUDIO");
                case PauseMenu.Item.AccessGroup: return Loc.T("ACCESSIBILITY");
                case PauseMenu.Item.Controls: return Loc.T("CONTROLS");
                case PauseMenu.Item.Graphics: return Loc.T("VIDEO");
                case PauseMenu.Item.City: return Loc.T("CITY");
                case PauseMenu.Item.AccountGroup: return Loc.T("ACCOUNT");
                default: return null;
            }
        }

        /// <summary>The icon naming each section.</summary>
        private static string GroupIcon(PauseMenu.Item item)
        {
            // The access and account sections share the same icon name. Items without a case get
            // null.
            switch (item)
            {
                case PauseMenu.Item.PaintGroup: return "palette";
                case PauseMenu.Item.Body: return "settings";
                case PauseMenu.Item.HomeGroup: return "car-garage";
                case PauseMenu.Item.Lights: return "bulb";
                case PauseMenu.Item.Performance: return "gauge";
                case PauseMenu.Item.Effects: return "confetti";
                case PauseMenu.Item.AudioGroup: return "volume";
                case PauseMenu.Item.AccessGroup: return "user-circle";
                case PauseMenu.Item.Controls: return "steering-wheel";
                case PauseMenu.Item.Graphics: return "device-desktop";
                case PauseMenu.Item.City: return "building-skyscraper";
                case PauseMenu.Item.AccountGroup: return "user-circle";
                default: return null;
            }
        }

        /// <summary>The line under each section's name.</summary>
        private static string GroupDetail(PauseMenu.Item item)
        {
            // Restart has a detail line here, although GroupName and GroupIcon give it none.
            switch (item)
            {
                case PauseMenu.Item.PaintGroup: return Loc.T("Its colour, finish, pattern and decal");
                case PauseMenu.Item.Body: return Loc.T("Its rims, stance and plate");
                case PauseMenu.Item.HomeGroup: return Loc.T("Decorate your garage, change it for a bigger one, or move it");
                case PauseMenu.Item.Lights: return Loc.T("The underglow and how it lights");
                case PauseMenu.Item.Performance: return Loc.T("Its class online, and its engine, brakes and handling");
                case PauseMenu.Item.Effects: return Loc.T("What goes off when you deliver the flag, or win");
                case PauseMenu.Item.AudioGroup: return Loc.T("Each kind of sound on its own, the news radio, your own music and the jukebox");
                case PauseMenu.Item.AccessGroup: return Loc.T("The language, the contrast, and the camera's shake on hits");
                case PauseMenu.Item.Controls: return Loc.T("Steering, the mouse, rumble and the camera");
                case PauseMenu.Item.Graphics: return Loc.T("The window, the frame rate and the picture's effects");
                case PauseMenu.Item.City: return Loc.T("Its look, its weather and its traffic");
                case PauseMenu.Item.AccountGroup: return Loc.T("Your account, beta data, and where the map comes from");
                case PauseMenu.Item.Restart: return Loc.T("With the place, rules, cars and bots below");
                default: return null;
            }
        }

        /// <summary>
        /// Team 0 is cyan. Any other number reads as magenta.
        /// </summary>
        public static string BallTeam(int team) => Loc.T(team == 0 ? "CYAN" : "MAGENTA");

        /// <summary>A score landed: the goal, who scored it and both teams' scores, in the scoring team's colour.</summary>
        private void OnGoal(int team, int? scorer, int? assist)
        {
            // The callout is built from the session's scores after the goal. For scores of 2 and 1
            // the line reads "CYAN 2 - 1 MAGENTA", with the team names localised.
            var session = arena.Session;
            var who = team == 0 ? BallCyan : BallMagenta;
            var score = $"{BallTeam(0)} {session.TeamScore(0)} - {session.TeamScore(1)} {BallTeam(1)}";
            // A null scorer is shown as an own goal. With an assist the line names scorer and
            // assister as "{0} · FROM {1}". Without one it names the scorer alone; both names are
            // uppercased.
            var how = scorer is null ? Loc.T("OWN GOAL")
                : assist is int assister ? Loc.F("{0} · FROM {1}", Loc.Upper(Name(scorer.Value)),
                                                 Loc.Upper(Name(assister)))
                : Loc.Upper(Name(scorer.Value));
            // A goal scored during MatchPhase.SuddenDeath is announced as a golden goal rather
            // than a plain goal.
            var title = session.Phase == MatchPhase.SuddenDeath ? Loc.T("GOLDEN GOAL!") : Loc.T("GOAL!");
            ShowCallout(title, who, true, $"{how} · {score}");
            // The screen flashes in the scoring team's colour, matching the callout.
            Flash(who, .35f);
        }

        private bool BuildBallResults(MatchSession session)
        {
            // Without a ball score sheet nothing is filled in. The false result tells the caller
            // these results were not built.
            var sheet = arena.BallSheet;
            if (sheet == null)
            {
                return false;
            }

            resultColumns = new[] { Loc.T("POINTS"), Loc.T("GOALS"), Loc.T("SAVES") };
            int cyan = session.TeamScore(0), magenta = session.TeamScore(1);
            // A tie leaves winner null; otherwise the higher score's team wins. For example, 3-1
            // gives winner 0 (cyan).
            int? winner = cyan == magenta ? null : cyan > magenta ? 0 : 1;
            int mine = session.TeamOf(LocalPlayer);

            var score = $"{cyan} - {magenta}";
            // The "your team wins" check comes first. A null winner never equals mine, so a draw
            // falls through to the DRAW title.
            resultsTitle.Set(winner == mine ? Loc.F("YOUR TEAM WINS · {0}", score)
                : winner == null ? Loc.F("DRAW · {0}", score) : Loc.F("{0} WINS · {1}", BallTeam(winner.Value), score));
            // A draw is white; otherwise the colour is the winning team's.
            resultsColor = winner == null ? Color.white : winner == 0 ? BallCyan : BallMagenta;
            resultsMood = winner == null
                ? ResultsViewController.Mood.Drawn
                : winner == mine ? ResultsViewController.Mood.Won : ResultsViewController.Mood.Lost;

            // The scoreboard, the winning team first, then by team and by points.
            var ids = session.Participants.Select(p => p.ParticipantId)
                .OrderBy(id => winner is int w && session.TeamOf(id) == w ? 0 : 1)
                .ThenBy(id => session.TeamOf(id))
                .ThenByDescending(id => sheet.Of(id).Points).ToList();
            // The rows are rebuilt from scratch on each call, so a repeated build does not
            // duplicate players.
            resultRows.Clear();
            foreach (int id in ids)
            {
                var line = sheet.Of(id);
                resultRows.Add((Name(id) + " · " + BallTeam(session.TeamOf(id)), line.Points.ToString(),
                                line.Goals.ToString(), line.Saves.ToString(), id == LocalPlayer));
            }

            accolades.Clear();
            // The MVP choice is left to the sheet, given each player's team and the winner. It is
            // only shown when that player scored more than 0 points.
            int? star = sheet.Mvp(session.TeamOf, winner);
            if (star != null && sheet.Of(star.Value).Points > 0)
            {
                accolades.Add(new Accolade
                    { Title = Loc.T("MVP"), Winner = Name(star.Value), Detail = Loc.F("{0} points", sheet.Of(star.Value).Points), Color = resultsColor });
            }
            // OrderByDescending is stable, so when goals tie, the first of them in scoreboard
            // order is chosen. The accolade appears only if that player has at least one goal.
            int scorer = ids.OrderByDescending(id => sheet.Of(id).Goals).First();
            if (sheet.Of(scorer).Goals > 0)
            {
                accolades.Add(new Accolade
                    { Title = Loc.T("TOP SCORER"), Winner = Name(scorer), Detail = Loc.F("{0} goals", sheet.Of(scorer).Goals),
                      Color = new Color(1f, 184 / 255f, 0f) });
            }

            // The first argument is 1 for a draw or a win and 2 for a loss. The last says whether
            // the local player's team won.
            Award(winner == null ? 1 : winner == mine ? 1 : 2, 2, winner == mine);
            var mineLine = sheet.Of(LocalPlayer);
            // The local player's four counts from the sheet, each paired with its caption.
            YourStats((mineLine.Goals.ToString(), Loc.T("GOALS")), (mineLine.Assists.ToString(), Loc.T("ASSISTS")),
                (mineLine.Saves.ToString(), Loc.T("SAVES")), (mineLine.Shots.ToString(), Loc.T("SHOTS")));
            return true;
        }

        /// <summary>A ball match's warm-up lines, in whichever control scheme is being played.</summary>
        public static string[] BallBriefing(MatchRules rules, bool pad) => new[]
        {
            Loc.F("<b>Two teams</b>, a goal each end of the street: put the ball over <b>their</b> line. <b>{0:0} minutes</b>.", rules.Duration / 60.0),
            pad ? Loc.F("<b>{0}</b> jumps; again in the air to <b>flip</b> the way the stick points. <b>{1}</b> boosts, in the air too.", "A", "B")
                : Loc.F("<b>{0}</b> jumps; again in the air to <b>flip</b> the way you steer. <b>{1}</b> boosts, in the air too.", "E", "Shift"),
            Loc.T("Boost from the <b>pads</b> (gold stations fill the tank). Touching the ball <b>slows you</b> for 2 s: a dribbler can be caught."),
            pad ? Loc.F("<b>{0}</b> ball cam on and off; <b>{1}</b> or <b>{2}</b> powerslides, and rolls in the air. Tied at the end: golden goal.", "Y", "X", "RB")
                : Loc.F("<b>{0}</b> ball cam on and off; <b>{1}</b> powerslides, and rolls in the air. Tied at the end: golden goal.", "B", "Space"),
        };

        /// <summary>The ball section's card, in whichever control scheme is being played.</summary>
        public static (string Key, string Action)[] BallKeys(bool pad)
        {
            // Both cards are rebuilt whenever the language version differs from the one they were
            // built for. This also covers the first call, unless the stored version already equals
            // Loc.Version.
            if (ballKeysLanguage != Loc.Version)
            {
                ballKeysLanguage = Loc.Version;
                padBallKeys = new[]
                {
                    ("A", Loc.T("JUMP · AGAIN TO FLIP")), ("B", Loc.T("BOOST")),
                    ("X", Loc.T("POWERSLIDE · AIR ROLL")), ("Y", Loc.T("BALL CAM")),
                };
                // The keyboard card has five entries, including car reset; the pad card has four.
                keyBallKeys = new[]
                {
                    ("E", Loc.T("JUMP · AGAIN TO FLIP")), ("SHIFT", Loc.T("BOOST")),
                    ("SPACE", Loc.T("POWERSLIDE · AIR ROLL")), ("B", Loc.T("BALL CAM")), ("R", Loc.T("RESET CAR")),
                };
                // Clearing the joined lines makes BallControls rebuild them from the new cards
                // instead of returning text in the old language.
                keyBallControls = null;
                padBallControls = null;
            }
            return pad ? padBallKeys : keyBallKeys;
        }

        /// <summary>The same card as one line for the controls strip, kept until the card is rebuilt.</summary>
        public static string BallControls(bool pad)
        {
            // BallKeys is called before the cached line is read, so a language change clears that
            // line first.
            var keys = BallKeys(pad);
            string line = pad ? padBallControls : keyBallControls;
            if (line != null)
                return line;
            // Entries are joined with three spaces, for example "A JUMP · AGAIN TO FLIP   B BOOST"
            // on the pad.
            line = string.Join("   ", keys.Select(k => k.Key + " " + k.Action));
            if (pad) padBallControls = line;
            else keyBallControls = line;
            return line;
        }

        private string HomeName()
        {
            // Looks up the catalog entry whose Label equals the stored place. A missing catalog
            // skips the lookup.
            var here = arena.Catalog != null
                ? Array.Find(arena.Catalog.Arenas, e => e != null && e.Label == Home.Place)
                : null;
            // A known entry shows its Title. An unknown place shows the raw stored text, and an
            // empty place shows "your own streets".
            return here != null ? here.Title : (Home.Place.Length > 0 ? Home.Place : Loc.T("your own streets"));
        }

        /// <summary>Opens the map that picks the garage's place, centred on the current home once one is chosen.</summary>
        internal void OpenHomePicker(bool firstTime)
        {
            PlayUi(ProceduralSounds.UiSelect, PopupStack);
            var view = WorldMapView();
            // Once a home exists and this is not the first pick, the map opens on it at zoom 15.
            // Otherwise it opens at zoom 2.8, and on the first pick it cannot be left without
            // choosing.
            if (Home.Chosen && !firstTime)
            {
                view.Open(home: true, canLeave: true, arena.Catalog,
                    latitude: Home.Latitude, longitude: Home.Longitude, zoom: 15);
            }
            else
            {
                view.Open(home: true, canLeave: !firstTime, arena.Catalog, zoom: 2.8f);
            }

            // These flags are set after the view opens. HomePicked clears pickingHome again when
            // the choice is made.
            pickingHome = true;
            worldMapOpen = true;
        }

        /// <summary>The catalog place whose bounds hold this point, -1 when it is not inside any.</summary>
        private int CatalogPlaceAt(double latitude, double longitude)
        {
            var catalog = arena.Catalog;
            if (catalog == null)
            {
                return -1;
            }

            for (int i = 0; i < catalog.Arenas.Length; i++)
            {
                // Origin holds latitude in x and longitude in y. Null entries and zero origins are
                // skipped, so they never match.
                var origin = catalog.Arenas[i]?.Origin ?? Vector2.zero;
                if (origin == Vector2.zero)
                {
                    continue;
                }

                // Degrees are turned into rough metres: about 111320 m per degree of longitude,
                // scaled by the cosine of the origin's latitude, and 110574 m per degree of
                // latitude.
                double dx = (longitude - origin.y) * 111320.0 * Math.Cos(origin.x * Math.PI / 180.0);
                double dz = (latitude - origin.x) * 110574.0;
                // The test box reaches 430 m each way from the origin, 860 m across. A point
                // 0.003° of latitude away is about 332 m off and matches; 0.004° is about 442 m
                // and does not.
                if (Math.Abs(dx) < 430.0 && Math.Abs(dz) < 430.0)
                {
                    // The first entry whose box holds the point wins, in catalog order.
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// The map closed with the garage's place chosen: persisted, the catalog place selected when one was
        /// confirmed, and the scene reloaded from the front door.
        /// </summary>
        private void HomePicked(int confirmed)
        {
            var state = worldMap.State;
            // A non-negative value is the confirmed catalog index; a negative one means a spot
            // outside the catalog.
            if (confirmed >= 0)
            {
                var entry = arena.Catalog.Arenas[confirmed];
                // If the map centre lies within the confirmed place's box, that exact spot is
                // kept. Otherwise the home snaps to the place's origin.
                bool atPlace = CatalogPlaceAt(state.CenterLat, state.CenterLon) == confirmed;
                Home.Choose(atPlace ? state.CenterLat : entry.Origin.x, atPlace ? state.CenterLon : entry.Origin.y,
                    entry.Label);
            }
            else
            {
                // A spot outside the catalog stores the map's built coordinates with an empty
                // label. HomeName then shows it as "your own streets".
                Home.Choose(worldMap.BuiltLatitude, worldMap.BuiltLongitude, "");
            }
            if (confirmed >= 0)
            {
                // Selecting the catalog place and clearing the custom override apply only to a
                // confirmed catalog choice.
                arena.Catalog.Select(confirmed);
                PrototypeArena.CustomArenaOverride = null;
            }
            pickingHome = false;
            // The map is closed and the picking flag cleared before the scene is reloaded.
            CloseWorldMap();
            PlayUi(ProceduralSounds.UiConfirm, 0.85f);
            // These are set on the PrototypeArena class itself before the reload, so the reloaded
            // scene starts at the front door with a cruise requested.
            PrototypeArena.ReturnToFrontDoor();
            PrototypeArena.CruiseRequested = true;
            // Reloads the active scene by its build index, so the new home takes effect on a fresh
            // scene.
            SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);
        }

        /// <summary>The jukebox's screen, with the current song under the cursor.</summary>
        internal void OpenJukebox()
        {
            // With no music player, the jukebox does not open and the screen stays as it is.
            if (arena.Music == null)
            {
                return;
            }

            // Remembers the screen the jukebox was opened from, for LeaveJukebox to return to.
            jukeboxFrom = listScreen;
            // The cursor starts on the chosen song. A negative Chosen, meaning no song, becomes
            // row 0.
            jukeboxFocus = Mathf.Max(0, arena.Music.Chosen);
            OpenSettings(PauseMenu.Item.Jukebox, ListScreen.Jukebox);
        }

        private void LeaveJukebox()
        {
            PlayUi(ProceduralSounds.UiBack, .5f);
            // Hides the visualizer, if there is one, before the settings rows return.
            if (visualizer != null) visualizer.style.display = DisplayStyle.None;
            listScreen = jukeboxFrom;
            settingsLabelled = -1;
            CollectSettingsRows();
            // As in LeaveGroup, the focus goes back to the Jukebox row, or to row 0 when that row
            // is not offered.
            settingsFocus = Mathf.Max(0, settingsRows.FindIndex(row => menu.Items[row] == PauseMenu.Item.Jukebox));
            if (settingsRows.Count > 0) menu.FocusOn(settingsRows[settingsFocus]);
        }

        /// <summary>
        /// One row per track plus a final row that leaves. With no music player this is just the
        /// leave row.
        /// </summary>
        private int JukeboxRows => (arena.Music != null ? arena.Music.Tracks.Count : 0) + 1;

        private void JukeboxClick(int row)
        {
            // Out-of-range rows are ignored, so nothing outside the list can be chosen.
            if (row < 0 || row >= JukeboxRows)
            {
                return;
            }

            jukeboxFocus = row;
            // The last row leaves. With 4 tracks, rows 0 to 3 are songs and row 4 backs out. With
            // no music this is row 0, so arena.Music is never touched.
            if (row == JukeboxRows - 1)
            {
                LeaveJukebox();
            }
            else
            {
                PlayUi(ProceduralSounds.UiSelect, PopupStack);
                // Clicking the song that is already chosen passes -1, which clears the choice. Any
                // other row picks that track.
                arena.Music.Choose(arena.Music.Chosen == row ? -1 : row);
            }
        }

    }
}
