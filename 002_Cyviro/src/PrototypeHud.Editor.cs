using System;
using System.IO;
using System.Linq;
using Cyviro.Core;
using Cyviro.Net;
using Cyviro.World;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UIElements;
namespace Cyviro
{
    /// <summary>The HUD's other half: the match-specific panels, the pause menu's actions. Partial of
    /// <see cref="PrototypeHud"/>.</summary>
    public sealed partial class PrototypeHud
    {
        UnityEngine.TextAsset RaceFile(out string title)
        {
            title = "";
            var catalog = arena.Catalog;
            if (catalog == null || catalog.Arenas.Length == 0) return null;
            var i = Mathf.Clamp(menu.Place, 0, catalog.Arenas.Length - 1);
            var entry = catalog.Arenas[i];
            title = entry.Title;
            // If the mode has no fixed car count, the menu's car count is used to choose the arena
            // file.
            return entry.ArenaFor(PrototypeArena.CarsFor(menu.Mode, menu.Cars) ?? menu.Cars);
        }

        /// <summary>
        /// A built place is used only while the player has not picked another place since it was
        /// built.
        /// </summary>
        bool RaceOnBuilt => PrototypeArena.CustomArenaOverride != null && !menu.PlaceChanged;

        /// <summary>Which place to read: built, or the file it will be built from</summary>
        string RaceKey()
        {
            if (RaceOnBuilt) return PrototypeArena.PlaceKey(null, PrototypeArena.CustomArenaOverride);
            var file = RaceFile(out _);
            return file != null ? file.name : null;
        }

        /// <summary>The place in its graph form</summary>
        ArenaData RacePlace(out string key, out string title)
        {
            if (RaceOnBuilt) { var d = PrototypeArena.CustomArenaOverride; key = PrototypeArena.PlaceKey(null, d); title = d.Name; return d; }
            var file = RaceFile(out title); key = file != null ? file.name : null;
            if (file == null) return null;
            // Each parsed file is cached by asset name, so it is read once per file and not on
            // every call.
            if (!racePlaces.TryGetValue(file.name, out var data)) using (var r = new StringReader(file.text)) racePlaces[file.name] = data = ArenaFormat.Read(r);
            return data;
        }

        /// <summary>What the ROUTE row says</summary>
        string RouteLabel()
        {
            var c = RacePlan.Choice;
            var key = RaceKey();
            // Choice 6 means the player's own route, and counts as that only when one has been
            // saved for this place and mode. Choices 1 to 5 are the game's presets, and anything
            // else falls back to the place's own route.
            if (c == 6 && key != null && RacePlan.HasYours(key, menu.Mode)) return Loc.T("Yours, from the map");
            if (c >= 1 && c <= 5) return Loc.F("The game's: {0} of {1}", c, 5);
            return Loc.T("The place's own");
        }

        /// <summary>What Enter/A does on the ROUTE row</summary>
        string RouteEnter()
        {
            var c = RacePlan.Choice;
            var key = RaceKey();
            var your = (c == 6 && key != null && RacePlan.HasYours(key, menu.Mode)) || (c >= 1 && c <= 5);
            var btn = PlayerDevice.Pad ? "A" : "Enter";
            return your ? Loc.F("{0} edits it", btn) : Loc.F("{0} draws your own", btn);
        }

        /// <summary>One step of the route; yours takes its place in the cycle once drawn</summary>
        void StepRoute(int direction)
        {
            var key = RaceKey();
            var hasYours = key != null && RacePlan.HasYours(key, menu.Mode);
            var cycle = hasYours ? 7 : 6;
            // Choice is first capped at cycle - 1, so a stale 6 cannot overflow once no route of
            // the player's exists. The double modulo keeps the result non-negative, so stepping
            // back from 0 gives cycle - 1.
            RacePlan.Choice = ((Mathf.Min(RacePlan.Choice, cycle - 1) + (direction < 0 ? -1 : 1)) % cycle + cycle) % cycle;
            menu.Touch();
        }

        /// <summary>One step of the laps the route runs, wrapping between 1 and 9</summary>
        void StepLaps(int direction)
        {
            var wanted = RacePlan.Laps + (direction < 0 ? -1 : 1);
            // The laps wrap in both directions: stepping up from 9 gives 1, and stepping down from
            // 1 gives 9.
            RacePlan.Laps = wanted > RacePlan.MostLaps ? RacePlan.FewestLaps : wanted < RacePlan.FewestLaps ? RacePlan.MostLaps : wanted;
            menu.Touch();
        }

        /// <summary>Step onto the route editor: the chosen place's map for this mode, with the current
        /// route and lap count; the answer comes back in <see cref="RouteAnswered"/>. Outside a race
        /// mode, or with no place, it only clicks back.</summary>
        internal void OpenRouteEditor()
        {
            var mode = menu.Mode;
            var data = RacePlace(out var key, out var title);
            if (data == null || !MatchRules.IsRace(mode)) { PlayUi(ProceduralSounds.UiBack, FlashSeconds); return; }
            var settings = arena.Settings;
            var seed = settings != null ? settings.Seed : 7319;
            var choice = RacePlan.Choice;
            // Yours when it's drawn, else one shaped fresh (the game's, or the place's own).
            var route = choice == 6 ? RacePlan.Drawn(data.Graph, key, mode) : null;
            // When no drawn route exists for choice 6, it falls back to seed variant 0, the
            // place's own route.
            if (route == null) route = RacePlan.Made(data.Graph, mode, seed, choice == 6 ? 0 : choice, PlaceHeart.Node(data));
            // The key is kept for RouteAnswered, which saves the route under the place the editor
            // was opened on.
            routePlaceKey = key;
            PlayUi(ProceduralSounds.UiSelect, PopupStack);   // into the editor
            var edit = WorldMapView();
            edit.RouteAnswered = RouteAnswered;
            edit.OpenRoute(data, title, mode, route, seed, RacePlan.Laps);
            pickingHome = false;
            worldMapOpen = true;
        }

        /// <summary>The route editor's answer: the drawn route (null: left alone), kept for the
        /// place — the lap number with it — and put back on the ROUTE row when it's this mode's.</summary>
        void RouteAnswered(RaceRoute route)
        {
            // The lap count set in the editor, for the lap mode
            if (worldMap != null && menu.Mode == GameMode.Circuit) RacePlan.Laps = worldMap.RouteLaps;
            if (route != null && routePlaceKey != null)
            {
                RacePlan.Keep(routePlaceKey, menu.Mode, route);
                // A kept route becomes the selection, so the ROUTE row shows "Yours".
                RacePlan.Choice = 6;
            }
            menu.Touch();
            CloseWorldMap();
        }
        /// <summary>The race as it finished for you, and for the room: the board in the mode's own
        /// terms, who it belongs to, and the sentence about how it went. Built once, from the log — a
        /// result screen that re-ran its logic every frame would drift from what finished.</summary>
        bool BuildRaceResults(MatchSession session)
        {
            var tally = arena.Racing;
            if (tally == null) return false;
            var mode = session.Rules.Mode;
            var drift = arena.Drifting;
            // The columns name their own number, in the game's own unit: a drift's points and chain,
            // a drag's time and reaction, else the GAP between finishes (the best lap for a lap race).
            resultColumns = drift != null ? new[] { Loc.T("POINTS"), Loc.T("BEST CHAIN"), Loc.T("MEDAL") }
                          : mode == GameMode.Drag ? new[] { Loc.T("TIME"), Loc.T("REACTION"), Loc.T("TOP SPEED") }
                                                  : new[] { Loc.T("TIME"), mode == GameMode.Circuit ? Loc.T("BEST LAP") : Loc.T("GAP"), Loc.T("BOOST STOLEN") };
            var order = tally.Order().ToList();
            // GAP is measured against the winner, not each row: against the row above would advance by
            // a rounded tenth every place.
            var leader = tally.Finished(order[0]) ? tally.FinishTime(order[0]) : double.NaN;
            resultRows.Clear();
            for (var p = 0; p < order.Count; p++)
            {
                var slot = order[p];
                var mine = slot == LocalPlayer;
                var done = tally.Finished(slot);
                var time = done ? PrototypeArena.RaceTime(tally.FinishTime(slot)) : "-";
                string a, b;
                if (drift != null)
                {
                    // Only the player's own row has drift data.
                    var points = mine ? string.Format("{0:N0}", drift.Total) : "-";
                    var chain = mine ? string.Format("{0:N0}", drift.BestChain) : "-";
                    b = mine ? PrototypeArena.MedalName(DriftScore.Medal(drift.Total, tally.Route.Length)) : "-";
                    // In drift mode the columns are reused: the time column holds points, a holds
                    // the chain and b holds the medal.
                    a = chain; time = points;
                }
                else if (mode == GameMode.Drag)
                {
                    a = mine && !float.IsNaN(arena.DragReaction) ? arena.DragReaction < 0f ? Loc.T("JUMPED") : string.Format("{0:0.000} S", arena.DragReaction) : "-";
                    // Speed is converted from m/s to km/h, so 25 m/s shows as 90 KM/H. Only the
                    // player's own row has drag data.
                    b = mine ? string.Format("{0:0} KM/H", arena.DragTopSpeed * 3.6f) : "-";
                }
                else
                {
                    a = mode == GameMode.Circuit ? PrototypeArena.RaceTime(tally.BestLap(slot))
                        : done && p > 0 && !double.IsNaN(leader) ? string.Format("+{0:0.0} S", tally.FinishTime(slot) - leader) : "-";
                    b = string.Format("{0:0.0} S", tally.Stolen(slot));
                }
                resultRows.Add((Name(slot), time, a, b, mine));
            }
            var place = tally.PlaceOf(LocalPlayer);
            // Your own call: a drift is a medal, not a win — bronze counts
            var medal = drift != null ? DriftScore.Medal(drift.Total, tally.Route.Length) : 0;
            resultsTitle.Set(drift != null ? PrototypeArena.MedalName(medal) : place == 1 ? Loc.T("YOU WIN") : Loc.F("{0} PLACE", PrototypeArena.PlaceName(place)));
            resultsColor = (drift != null ? medal > 0 : place == 1) ? NeonCyan : NeonMagenta;
            resultsMood = (drift != null ? medal > 0 : place == 1) ? ResultsViewController.Mood.Won : ResultsViewController.Mood.Lost;

            accolades.Clear();
            if (drift == null && mode != GameMode.Drag)
            {
                // OrderByDescending keeps ties in their order, so on equal totals the
                // higher-placed car takes the award.
                var thief = order.OrderByDescending(tally.Stolen).First();
                if (tally.Stolen(thief) > 0.0) accolades.Add(new Accolade { Title = Loc.T("BOOST THIEF"), Winner = Name(thief), Detail = Loc.F("{0:0.0} s of boost stolen", tally.Stolen(thief)), Color = NeonMagenta });
                var fastest = order.OrderBy(tally.BestLap).First();
                // A best lap is infinite while no lap has been completed, so the award is left out
                // rather than showing an infinite time.
                if (mode == GameMode.Circuit && !double.IsInfinity(tally.BestLap(fastest))) accolades.Add(new Accolade { Title = Loc.T("FASTEST LAP"), Winner = Name(fastest), Detail = PrototypeArena.RaceTime(tally.BestLap(fastest)), Color = NeonCyan });
            }
            // The record goes to the front, ahead of the other accolades.
            if (arena.NewRecord) accolades.Insert(0, new Accolade { Title = Loc.T("NEW RECORD"), Winner = Name(LocalPlayer), Color = PrototypeArena.FinishColor,
                Detail = arena.RaceBest.HasValue ? Loc.F("was {0}", drift != null ? string.Format("{0:N0}", arena.RaceBest.Value) : PrototypeArena.RaceTime(arena.RaceBest.Value)) : Loc.T("the first on this route") });

            var time360 = tally.Finished(LocalPlayer) ? PrototypeArena.RaceTime(tally.FinishTime(LocalPlayer)) : Loc.T("DID NOT FINISH");
            Award(place, order.Count, drift != null ? medal > 0 : place == 1);
            // YOUR NUMBERS — the racer's own result, in the mode's terms.
            if (drift != null) YourStats( (string.Format("{0:N0}", drift.Total), Loc.T("POINTS")),
                                          (string.Format("{0:N0}", drift.BestChain), Loc.T("BEST CHAIN")),
                                          (string.Format("{0:N0}", 13.0 * tally.Route.Length), Loc.T("GOLD AT")) );
            else if (mode == GameMode.Drag) YourStats( (time360, Loc.T("TIME")),
                                          (string.Format("{0}/{1}", arena.DragPerfectShifts, arena.DragShifts), Loc.T("SHIFTS ON THE LIGHT")),
                                          (string.Format("{0:0} KM/H", arena.DragTopSpeed * 3.6f), Loc.T("TOP SPEED")) );
            else YourStats( (PrototypeArena.PlaceName(place), Loc.C("race", "PLACE")), (time360, Loc.T("TIME")), (string.Format("{0:0.0} S", tally.Stolen(LocalPlayer)), Loc.T("BOOST STOLEN")) );
            return true;
        }

        /// <summary>True once the rating mode is on: a test build, or a playtest device carrying the
        /// sheet.</summary>
        bool RatingOn => matchLog != null && (UnityEngine.Debug.isDebugBuild || PrototypeArena.PlaytestAsked);

        /// <summary>Results finish — ENTER/A goes home from anywhere</summary>
        void HomeFromResults()
        {
            if (endedAt < 0f) endedAt = Time.unscaledTime;
            // A one-second guard after the results appear keeps the confirm press that ended the
            // race from also sending the player home.
            if (Time.unscaledTime - endedAt < 1f) return;
            if ((Keyboard.current != null && (Keyboard.current.enterKey.wasPressedThisFrame || Keyboard.current.numpadEnterKey.wasPressedThisFrame))
                || (Gamepad.current?.buttonSouth.wasPressedThisFrame ?? false)) GoHome();
        }

        /// <summary>↑/↓ picks a row, ←/→ answers on it: the arrow keys, the stick and the d-pad — one
        /// vocabulary (the controls view keeps ↑/↓ too).</summary>
        void NavigateRating()
        {
            if (!RatingOn) return;
            if (rating == null) rating = new RatingCard();
            var vertical = 0;
            var step = 0;
            var keyboard = Keyboard.current;
            if (keyboard != null)
            {
                if (keyboard.upArrowKey.wasPressedThisFrame || keyboard.wKey.wasPressedThisFrame) vertical--;
                if (keyboard.downArrowKey.wasPressedThisFrame || keyboard.sKey.wasPressedThisFrame) vertical++;
                if (keyboard.leftArrowKey.wasPressedThisFrame || keyboard.aKey.wasPressedThisFrame) step--;
                if (keyboard.rightArrowKey.wasPressedThisFrame || keyboard.dKey.wasPressedThisFrame) step++;
            }
            var pad = Gamepad.current;
            if (pad != null)
            {
                if (pad.dpad.up.wasPressedThisFrame) vertical--;
                if (pad.dpad.down.wasPressedThisFrame) vertical++;
                if (pad.dpad.left.wasPressedThisFrame) step--;
                if (pad.dpad.right.wasPressedThisFrame) step++;
                var dir = StickDirection(pad.leftStick.ReadValue(), ratingStick);
                // Only a change in the stick's direction counts, so a held stick makes one step,
                // not one per frame. The y value is subtracted because up on the stick is positive
                // while row indices grow downward.
                if (dir.y != ratingStick.y && dir.y != 0) vertical -= dir.y;
                if (dir.x != ratingStick.x && dir.x != 0) step += dir.x;
                ratingStick = dir;
            }
            if (vertical != 0) rating.Move(vertical);
            if (step != 0) rating.Step(step);
            // The rating is written every frame this runs, even when nothing was pressed.
            WriteRating();
        }
    }
}
