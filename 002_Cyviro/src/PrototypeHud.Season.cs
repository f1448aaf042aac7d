/*
 * Builds the end-of-match results, runs the season screen's car showroom and item thumbnails, and
 * steps the sound, mouse sensitivity, weather and camera settings. BuildResults asks each
 * mode-specific builder in turn whether it handles the session, and falls back to flag-carry
 * scoring when none does. Every results path fills the shared fields resultsTitle, resultsColor,
 * resultsMood, resultRows and accolades, then reports the local player's placing through Award and
 * YourStats. OpenSeason wires the season view's callbacks once. ShowSeasonPreview then keeps the
 * showroom car, its morph between choices and the cached level pictures in step with what is
 * highlighted. The settings helpers compute the next value, apply it and store it in Preferences.
 */
using Cyviro.Core;
using Cyviro.Net;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Cyviro
{
    public sealed partial class PrototypeHud : MonoBehaviour
    {
        /// <summary>
        /// Returns false when the arena has no horde tally, so BuildResults can try the next mode.
        /// Otherwise it ranks participants by points and breaks ties by downs. If the two best rows
        /// are level on points, the title reads DRAW.
        /// </summary>
        private bool BuildHordeResults(MatchSession session)
        {
            HordeTally hunting = arena.Hunting;
            if (hunting == null) return false;

            resultColumns = new[] { Loc.T("POINTS"), Loc.T("DOWN"), Loc.T("BEST CHAIN") };

            // Pairs each participant's id with their session score. Downs and chains are looked up
            // again from the tally where they are needed.
            List<(int id, int score)> rows = session.Participants
                .Select(p => (p.ParticipantId, session.ScoreFor(p.ParticipantId))).ToList();
            // Sorts by score, highest first. Equal scores go to whoever has more downs. List.Sort
            // is not stable, so rows tied on both keep no fixed order.
            rows.Sort((a, b) => b.score != a.score
                ? b.score.CompareTo(a.score)
                : hunting.KillsOf(b.id).CompareTo(hunting.KillsOf(a.id)));
            // Counts how many rows share the top score. This expects at least one participant,
            // because rows[0] is read directly.
            int top = rows.FindAll(row => row.score == rows[0].score).Count;
            resultsTitle.Set(top > 1 ? Loc.T("DRAW")
                : rows[0].id == LocalPlayer ? Loc.T("YOU WIN") : Loc.F("{0} WINS", Loc.Upper(Name(rows[0].id))));
            // The colour and the mood follow the same three-way choice as the title: a draw, a win
            // for the local player, or a win for someone else.
            resultsColor = top > 1 ? Color.white
                : rows[0].id == LocalPlayer ? NeonCyan : NeonMagenta;
            resultsMood = top > 1 ? ResultsViewController.Mood.Drawn
                : rows[0].id == LocalPlayer ? ResultsViewController.Mood.Won
                : ResultsViewController.Mood.Lost;

            resultRows.Clear();
            // Each row holds name, points, downs and best chain, plus a flag marking the local
            // player's row.
            for (int i = 0; i < rows.Count; i++)
                resultRows.Add((Name(rows[i].id), rows[i].score.ToString(),
                    hunting.KillsOf(rows[i].id).ToString(), hunting.BestChainOf(rows[i].id).ToString(),
                    rows[i].id == LocalPlayer));

            accolades.Clear();
            // Picks the participant with the longest chain. OrderByDescending is stable, so a tie
            // goes to whoever ranked higher in rows.
            int onStreak = rows.Select(row => row.id).OrderByDescending(hunting.BestChainOf).First();
            // A chain of 1 is no streak, so the accolade needs at least 2 in a row.
            if (hunting.BestChainOf(onStreak) > 1)
                accolades.Add(new Accolade
                {
                    Title = Loc.T("LONGEST CHAIN"),
                    Winner = Name(onStreak),
                    Detail = Loc.F("{0} in a row", hunting.BestChainOf(onStreak)),
                    Color = new Color(0.45f, 1f, 0.35f),
                });

            // The placing is 1-based. If the local player is missing from rows, FindIndex gives -1
            // and the placing becomes 0. A win counts only when the local player leads alone.
            Award(rows.FindIndex(row => row.id == LocalPlayer) + 1, rows.Count, top == 1 && rows[0].id == LocalPlayer);
            YourStats((hunting.KillsOf(LocalPlayer).ToString(), Loc.T("DOWN")),
                      (hunting.BestChainOf(LocalPlayer).ToString(), Loc.T("LONGEST CHAIN")));
            return true;
        }

        /// <summary>
        /// Tries the wreck, race, horde and ball builders in that order and stops at the first that
        /// returns true. Only when none applies does it score the match by flag carrying, read from
        /// the session history.
        /// </summary>
        private void BuildResults(MatchSession session)
        {
            if (BuildWreckResults(session) || BuildRaceResults(session) || BuildHordeResults(session)
                || BuildBallResults(session)) return;

            // In team mode, standings are grouped by team rather than by person.
            bool teams = session.Rules.Mode == GameMode.Teams;

            // Steals per person, and how long each person really had the flag, both
            // read out of the match history.
            Dictionary<int, int> steals = new Dictionary<int, int>();
            Dictionary<int, double> held = new Dictionary<int, double>();
            // Holds the current flag carrier and when they took it. The replay keeps a single
            // carrier at a time.
            int? carrying = null;
            double since = 0;
            foreach (MatchEvent e in session.History)
            {
                // Each of these events ends the current hold. MatchEnded closes the last open
                // hold, so time carried until the end still counts.
                bool lost = e.Kind == MatchEventKind.FlagStolen || e.Kind == MatchEventKind.FlagDropped
                         || e.Kind == MatchEventKind.FlagCaptured || e.Kind == MatchEventKind.MatchEnded;
                // Credits the elapsed time to the carrier before the hold is cleared. For example,
                // a carrier who takes the flag at 10 s and loses it to a steal at 25 s gains 15 s.
                if (lost && carrying.HasValue) held[carrying.Value] = held.GetValueOrDefault(carrying.Value) + e.Time - since;
                // Clearing has to come before the next check. A FlagStolen event both ends the old
                // hold and, below, starts the stealer's hold at the same time.
                if (lost) carrying = null;
                if (e.Kind == MatchEventKind.FlagStolen && e.ParticipantId.HasValue)
                    steals[e.ParticipantId.Value] = steals.GetValueOrDefault(e.ParticipantId.Value) + 1;
                // Taking the flag, by pickup or by steal, starts a new hold from this event's
                // time.
                if ((e.Kind == MatchEventKind.FlagAcquired || e.Kind == MatchEventKind.FlagStolen) && e.ParticipantId.HasValue)
                {
                    carrying = e.ParticipantId;
                    since = e.Time;
                }
            }

            // One row per standing, best first (a tie goes to whoever held the flag longer),
            // so the same person can never appear twice.
            var rows = new List<(string Name, int Score, int Steals, double Held, bool You)>();
            // Groups by team id in team mode and by participant id otherwise, so in free-for-all
            // each group has exactly one member.
            foreach (var group in session.Participants.GroupBy(p => teams ? p.TeamId : p.ParticipantId))
            {
                Participant first = group.First();
                bool containsYou = group.Any(p => p.ParticipantId == LocalPlayer);
                string team = teams
                    ? (containsYou ? Loc.F("Team {0} (you)", TeamLetter(first.TeamId)) : Loc.F("Team {0}", TeamLetter(first.TeamId)))
                    : Name(first.ParticipantId);
                // The row's score is read from the group's first member, while steals and carry
                // time are summed across everyone in the group.
                rows.Add((team, session.ScoreFor(first.ParticipantId),
                          group.Sum(p => steals.GetValueOrDefault(p.ParticipantId)),
                          group.Sum(p => held.GetValueOrDefault(p.ParticipantId)),
                          containsYou));
            }
            // Higher score first. Equal scores are ranked by the longer total carry time.
            rows.Sort((a, b) => a.Score != b.Score ? b.Score.CompareTo(a.Score) : b.Held.CompareTo(a.Held));

            int top = rows[0].Score;
            // More than one row on the top score means a draw. The local side wins only as the
            // sole leader.
            int leaders = rows.FindAll(row => row.Score == top).Count;
            bool youWon = leaders == 1 && rows[0].You;
            resultsTitle.Set(leaders > 1 ? Loc.T("DRAW") : youWon ? Loc.T("YOU WIN") : Loc.F("{0} WINS", Loc.Upper(rows[0].Name)));
            resultsColor = leaders > 1 ? Color.white : youWon ? NeonCyan : NeonMagenta;
            resultsMood = leaders > 1 ? ResultsViewController.Mood.Drawn
                : youWon ? ResultsViewController.Mood.Won : ResultsViewController.Mood.Lost;

            resultRows.Clear();
            // Carry time is shown as whole minutes and seconds, truncated. For example, 125.7 s
            // shows as "2:05".
            for (int i = 0; i < rows.Count; i++)
                resultRows.Add((rows[i].Name, rows[i].Score.ToString(), rows[i].Steals.ToString(),
                    string.Format("{0}:{1:00}", (int)rows[i].Held / 60, (int)rows[i].Held % 60), rows[i].You));

            // Each award names whoever won it, and says why.
            accolades.Clear();
            // Each award scans the cars for the largest value above a floor. With a strict
            // greater-than, a tie keeps the earlier car, and nobody wins when no car clears the
            // floor.
            VehicleList cars = arena.Vehicles;
            if (cars != null && cars.Count > 0)
            {
                VehicleActor wrecker = null;
                // Knockback must exceed 3 before anyone is named.
                float hardest = 3f;
                foreach (VehicleActor v in cars)
                    if (v.KnockbackDealt > hardest) { hardest = v.KnockbackDealt; wrecker = v; }
                if (wrecker != null)
                    accolades.Add(new Accolade
                    {
                        Title = Loc.T("WRECKING BALL"),
                        Winner = Name(wrecker.ParticipantId),
                        Detail = Loc.F("{0:N0} kN of impact", hardest),
                        Color = new Color(1f, 0.45f, 0.2f),
                    });

                VehicleActor slider = null;
                // Peak drift must exceed 1 second.
                float longest = 1f;
                foreach (VehicleActor v in cars)
                    if (v.PeakDriftSeconds > longest) { longest = v.PeakDriftSeconds; slider = v; }
                if (slider != null)
                    accolades.Add(new Accolade
                    {
                        Title = Loc.T("DRIFT KING"),
                        Winner = Name(slider.ParticipantId),
                        Detail = Loc.F("{0:0.0} s powerslide", longest),
                        Color = new Color(0.2f, 0.9f, 1f),
                    });

                int? keeper = null;
                // Carry time is taken from the replayed history rather than from a car, and must
                // exceed 6 seconds.
                double best = 6;
                foreach (KeyValuePair<int, double> hold in held)
                    if (hold.Value > best) { best = hold.Value; keeper = hold.Key; }
                if (keeper != null)
                    accolades.Add(new Accolade
                    {
                        Title = Loc.T("PHANTOM CARRIER"),
                        Winner = Name(keeper.Value),
                        Detail = Loc.F("{0}:{1:00} with the flag", (int)best / 60, (int)best % 60),
                        Color = new Color(1f, 0.85f, 0.1f),
                    });

                VehicleActor tank = null;
                // Starting at 0 means at least one parry is needed.
                int softest = 0;
                foreach (VehicleActor v in cars)
                    if (v.ParriesLanded > softest) { softest = v.ParriesLanded; tank = v; }
                if (tank != null)
                    accolades.Add(new Accolade
                    {
                        Title = Loc.T("IRON CLAD"),
                        Winner = Name(tank.ParticipantId),
                        Detail = Loc.F("{0} shield parries", softest),
                        Color = new Color(0.4f, 1f, 0.5f),
                    });

            }

            // Cars are indexed by participant id here. When the local id is not a valid index,
            // neither Award nor YourStats is called.
            if (cars != null && LocalPlayer >= 0 && LocalPlayer < cars.Count)
            {
                VehicleActor mine = cars[LocalPlayer];
                Award(rows.FindIndex(row => row.You) + 1, rows.Count, youWon);
                YourStats((string.Format("{0:N0} kN", mine.KnockbackDealt), Loc.T("IMPACT")),
                          (mine.NearMissCount.ToString(), Loc.T("NEAR MISSES")),
                          (string.Format("{0:0.0} s", mine.PeakDriftSeconds), Loc.T("PEAK DRIFT")),
                          (mine.SlingshotsLanded.ToString(), Loc.T("SLINGSHOTS")));
            }
        }

        /// <summary>Open the season screen.</summary>
        public void OpenSeason()
        {
            // The view is built and wired only once. Reopening reuses it, so the += on
            // ShowroomDragged never stacks a second handler.
            if (seasonView == null)
            {
                seasonView = new GameObject("SeasonUI").AddComponent<SeasonViewController>();
                seasonView.transform.SetParent(transform, false);
                seasonView.Initialize(this);
                seasonView.Closed = CloseSeason;
                seasonView.Wear = WearSeasonItem;
                seasonView.Wearing = Wears;
                // Car and paint steps from the season screen go through the pause menu's own
                // items, so both screens stay on one choice.
                seasonView.StepCar = step => StepSeasonCar(PauseMenu.Item.Drive, step);
                seasonView.StepPaint = step => StepSeasonCar(PauseMenu.Item.Paint, step);
                // Horizontal drag turns the car much more strongly than vertical drag tilts it.
                seasonView.ShowroomDragged += drag => Preview().Turn(drag.x * 0.45f, drag.y * 0.006f);
            }
            // Forgetting which thumbnails were pushed makes the cached pictures get handed to the
            // view again. The default seasonShown makes the next preview adopt the current car
            // without a morph.
            seasonPicturesShown.Clear();
            seasonShown = default;
            seasonView.Open();
            seasonOpen = true;
        }

        /// <summary>Leave the season screen.</summary>
        public void CloseSeason()
        {
            // The sound plays before the view closes.
            PlayUi(ProceduralSounds.UiBack, 0.5f);
            seasonOpen = false;
            seasonView?.Close();
            // Turns the showroom image off, with zero size and no shift.
            garagePreview?.Showroom(false, 0, 0, default(Vector2));
            // Clearing the owner tag means a later ShowSeasonPreview with no car won't hide a
            // preview it no longer owns.
            garagePreviewFor = null;
        }

        /// <summary>The car on display, wearing whatever is highlighted in it.</summary>
        private void ShowSeasonPreview()
        {
            // Does nothing until OpenSeason has created the view.
            if (seasonView == null) return;

            // Out-of-range menu indexes give no car rather than throwing.
            VehicleEntry chosen = menu.Drive >= 0 && menu.Drive < offeredCars.Count ? offeredCars[menu.Drive] : null;
            string[] choices = chosen?.Paints;
            // Falls back to "Its own" when the car has no paint list or the paint index runs past
            // the end.
            string paint = choices != null && menu.Paint < choices.Length ? choices[menu.Paint] : "Its own";
            // The car's name is passed to ShowCar only when the pause menu contains a Drive item.
            bool dragging = menu.IndexOf(PauseMenu.Item.Drive) >= 0;
            // The last argument tells the view whether there is more than one paint to step
            // through.
            seasonView.ShowCar(dragging ? chosen?.Name : null, paint, PaintColour(paint),
                               choices != null && choices.Length > 1);

            // With no car, the showroom image is cleared. The 3D preview is hidden only if this
            // screen had last claimed it.
            if (chosen == null)
            {
                seasonView.SetShowroom(null);
                if (garagePreviewFor != null) garagePreview?.Hide();
                garagePreviewFor = null;
                return;
            }

            GaragePreview preview = Preview();

            // The showroom images the whole panel, so its aspect is whatever the layout is.
            Vector2Int full = seasonView.Pixels;
            // Caps the render width at 2560 pixels and keeps the panel's aspect. For example, a
            // 3840×2160 panel gives fit 0.667 and renders 2560×1440. Each side is at least 64.
            float fit = Mathf.Min(1f, 2560f / Mathf.Max(1, full.x));
            preview.Showroom(true, Mathf.Max(64, (int)(full.x * fit)), Mathf.Max(64, (int)(full.y * fit)), ShowroomShift);
            // Thumbnails are not rendered while a morph is in progress.
            if (!preview.Morphing) DrawSeasonPictures(preview, chosen);

            // A squared magnitude of 0.04 is a stick deflection of 0.2, which acts as a dead zone.
            // Turning is scaled by unscaled frame time, so it works while time is paused.
            Vector2 stick = Gamepad.current?.rightStick.ReadValue() ?? Vector2.zero;
            if (stick.sqrMagnitude > 0.04f) preview.Turn(stick.x * 160f * Time.unscaledDeltaTime, -stick.y * 1.4f * Time.unscaledDeltaTime);

            // A car picked on the season screen overrides the menu's car and always uses paint 0.
            VehicleEntry drawn = seasonView.ChosenCar != null ? VehicleDatabase.Load()?.Find(seasonView.ChosenCar) : null;
            // The displayed state is the triple of car, paint and highlighted item. Any change
            // among the three triggers a morph.
            var now = (drawn ?? chosen, drawn != null ? 0 : menu.Paint, seasonView.ChosenItem);
            // The first call after opening adopts the state at once, without an animation.
            if (seasonShown.Item1 == null)
                seasonShown = now;
            else if (!now.Equals(seasonShown))
            {
                // The new car rolls out while the old one stays right where it was.
                if (!preview.Morphing)
                {
                    // Starts a morph. If Morph does not leave the preview morphing, the new state
                    // is shown immediately.
                    preview.Morph(seasonView.ChosenTint);
                    if (!preview.Morphing) seasonShown = now;
                }
                else if (preview.SwapNow)
                {
                    // The visible swap happens only at the moment the morph reports SwapNow, so
                    // the old car stays on screen until then.
                    seasonShown = now;
                    PlayUi(ProceduralSounds.PowerRestored, 0.16f);
                }
                else
                    preview.Morph(seasonView.ChosenTint);
            }
            (PaintFinish finish, CarPattern pattern, CarDecal decal, Color chrome, Color glow) = Dressed(seasonShown.Item3);
            preview.Show(seasonShown.Item1, seasonShown.Item2, finish, pattern, decal, chrome, null);
            preview.Underglow(glow);
            preview.Celebrate(seasonShown.Item3);
            seasonView.SetShowroom(preview.ShowroomShot);
            // Marks the shared garage preview as belonging to the season screen.
            garagePreviewFor = "season";
        }

        /// <summary>
        /// What is worn, with the given item put on in place of its kind's worn one — so a tile
        /// shows what wearing that piece looks like.
        /// </summary>
        private (PaintFinish, CarPattern, CarDecal, Color, Color) Dressed(string item)
        {
            // The four style kinds are read by position here, as underglow, finish, pattern and
            // decal, matching the casts below.
            StyleKind[] kinds = VehicleStyling.Kinds;
            UnderglowPreset glow = (UnderglowPreset)kinds[0].Worn();
            PaintFinish finish = (PaintFinish)kinds[1].Worn();
            CarPattern pattern = (CarPattern)kinds[2].Worn();
            CarDecal decal = (CarDecal)kinds[3].Worn();

            if (item != null)
            {
                // Only the kind the item belongs to is replaced. An item that doesn't parse leaves
                // everything as worn.
                StyleKind kind = VehicleStyling.KindOf(item);
                if (kind != null && kind.TryValue(item, out int value))
                    switch (kind.Id)
                    {
                        case "finish": finish = (PaintFinish)value; break;
                        case "pattern": pattern = (CarPattern)value; break;
                        case "decal": decal = (CarDecal)value; break;
                        case "underglow": glow = (UnderglowPreset)value; break;
                    }
            }

            // The accent and neon colours come from the local participant's car colour.
            Color paint = arena.ColorOf(arena.LocalParticipant);
            Color neon = glow == UnderglowPreset.Off ? Color.clear : VehicleStyling.UnderglowColor(glow, paint);
            return (finish, pattern, decal, VehicleStyling.Accent(glow, paint), neon);
        }

        /// <summary>
        /// The key covers the season, the car, the paint, each kind's chosen value and the arena
        /// look. Changing any of them makes every cached picture stale.
        /// </summary>
        private string SeasonPictureKey(VehicleEntry own) =>
            string.Join("|", seasonView.Season, own.Id, menu.Paint,
                VehicleStyling.Kinds[0].Chosen, VehicleStyling.Kinds[1].Chosen,
                VehicleStyling.Kinds[2].Chosen, VehicleStyling.Kinds[3].Chosen,
                arena.Look != null ? arena.Look.name : "");

        private void DrawSeasonPictures(GaragePreview preview, VehicleEntry own)
        {
            string key = SeasonPictureKey(own);
            // Renders at most two new pictures per call, spreading the work over repeated calls.
            // Pictures still valid under the key don't count toward the two.
            for (int level = 1, drawn = 0; level <= seasonView.Levels && drawn < 2; level++)
            {
                seasonPictures.TryGetValue(level, out var picture);
                // A picture cached under the current key is pushed to the view once per opening of
                // the screen.
                if (picture.Item1 == key)
                {
                    if (seasonPicturesShown.Add(level) && picture.Item2 != null) seasonView.SetThumb(level, picture.Item2);
                    continue;
                }

                string item = seasonView.PictureItem(level);
                RenderTexture texture = picture.Item2;
                if (item != null)
                {
                    // Reuses the level's existing texture when there is one, and only allocates a
                    // new 320×220 target with a 24-bit depth buffer otherwise.
                    if (texture == null)
                        texture = new RenderTexture(320, 220, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB)
                        { name = "Season card" };

                    // An item starting with "car:" shows the named car with paint 0. Any other
                    // item is shown on the player's own car.
                    VehicleEntry wearing = item.StartsWith("car:", StringComparison.Ordinal) ? VehicleDatabase.Load()?.Find(item.Substring(4)) : null;
                    (PaintFinish finish, CarPattern pattern, CarDecal decal, Color chrome, Color glow) = Dressed(item);
                    // Only items starting with "drop:" or "finale:" are passed as the opening
                    // argument.
                    string opening = item.StartsWith("drop:", StringComparison.Ordinal) || item.StartsWith("finale:", StringComparison.Ordinal) ? item : null;
                    preview.Thumb(wearing ?? own, wearing != null ? 0 : menu.Paint, finish, pattern, decal, chrome, glow, opening, 0.45f, texture);
                    seasonView.SetThumb(level, texture);
                    drawn++;
                }
                // The key is stored even for levels with no item, so they are skipped until the
                // key changes.
                seasonPictures[level] = (key, texture);
                seasonPicturesShown.Add(level);
            }
        }

        /// <summary>Step the menu's car or paint choice from the season screen.</summary>
        private void StepSeasonCar(PauseMenu.Item item, int step)
        {
            // Does nothing when the pause menu lacks that item.
            int index = menu.IndexOf(item);
            if (index < 0) return;
            Step(index, step);
            PlayUi(ProceduralSounds.UiMove, 0.45f);
        }

        /// <summary>Whether the item is the one its kind has on.</summary>
        private bool Wears(string item)
        {
            StyleKind kind = VehicleStyling.KindOf(item);
            // An item counts as worn only when its kind recognises it and that kind's worn value
            // equals the item's value.
            return kind != null && kind.TryValue(item, out int value) && kind.Worn() == value;
        }

        private void WearSeasonItem(string item)
        {
            // Items the player does not own are ignored without feedback.
            if (!Cyviro.Net.PlayerProgress.Owns(item)) return;
            StyleKind kind = VehicleStyling.KindOf(item);
            if (kind == null || !kind.TryValue(item, out int value)) return;

            // Keeps the value for its kind, then reapplies the player's styling so the change
            // shows straight away.
            kind.Keep(value, null);
            WearOwnStyling();
            PlayUi(ProceduralSounds.UiConfirm, 0.6f);
        }

        public string SoundLevel
        {
            get
            {
                if (!soundOn) return Loc.T("SOUND OFF");
                return SoundLevelWords();
            }
        }

        private string SoundLevelWords()
        {
            // Volume runs 0 to 4 in quarters. For example, level 3 reads "SOUND 75%".
            int percent = Mathf.Clamp(volume, 0, 4) * 25;
            // The label is rebuilt only when Stale reports a change, so repeated reads at the same
            // percent can reuse soundLevel.Text.
            if (soundLevel.Stale(percent)) soundLevel.Set(Loc.F("SOUND {0}%", percent));
            return soundLevel.Text;
        }

        /// <summary>
        /// Moves to the nearest notch above or below the current value, which assumes Sensitivities
        /// is in ascending order. With notches 50, 100 and 150, a current value of 80 steps up to
        /// 100 and down to 50.
        /// </summary>
        public static int SensitivityStep(int current, int step)
        {
            if (step > 0)
            {
                foreach (int notch in Sensitivities)
                    if (notch > current) return notch;
                // Past the top, it stays at the highest notch. Below the bottom, it stays at the
                // lowest.
                return Sensitivities[Sensitivities.Length - 1];
            }
            for (int i = Sensitivities.Length - 1; i >= 0; i--)
                if (Sensitivities[i] < current) return Sensitivities[i];
            return Sensitivities[0];
        }

        /// <summary>The next step, wrapping round — from a number the steps do not know, back to 100.</summary>
        public static int NextSensitivity(int current)
        {
            // A known notch advances and wraps from the last to the first. Any value not in the
            // list resets to 100.
            for (int i = 0; i < Sensitivities.Length; i++)
                if (Sensitivities[i] == current) return Sensitivities[(i + 1) % Sensitivities.Length];
            return 100;
        }

        /// <summary>One notch toward more or less, so left and right land on values the middle button can reach.</summary>
        private void StepSensitivity(int step)
        {
            // The new value goes to the driver and the menu refreshes, so its label matches.
            mouseSensitivity = SensitivityStep(mouseSensitivity, step);
            HumanDriver.MouseSensitivity = mouseSensitivity;
            menu.Refresh();
        }

        /// <summary>Clicking a step button changes that setting, never just its label.</summary>
        private void CycleSensitivity()
        {
            mouseSensitivity = NextSensitivity(mouseSensitivity);
            HumanDriver.MouseSensitivity = mouseSensitivity;
            menu.Refresh();
        }

        private void NextWeather(bool callout, int direction = 1)
        {
            // Cycles through five weather modes. Going backward adds 4, which is -1 modulo 5, so
            // mode 0 steps back to mode 4.
            Weather.Mode now = (Weather.Mode)(((int)PrototypeArena.WeatherMode + (direction < 0 ? 4 : 1)) % 5);
            arena.SetWeather(now);
            if (!callout)
                return;
            // The hint names the menu on a gamepad and the U key otherwise.
            string how = " · " + (PlayerDevice.Pad ? Loc.T("The menu changes it") : Loc.F("{0} changes it", "U"));
            switch(now)
            {
                case Weather.Mode.Storm:
                    Callout(Loc.T("STORM"), Color.white, false, Loc.T("Thunder and lightning, and it stays") + how);
                    break;
                case Weather.Mode.Rain:
                    Callout(Loc.T("STEADY RAIN"), Color.white, false, Loc.T("No storms") + how);
                    break;
                case Weather.Mode.Dry:
                    Callout(Loc.T("RAIN STOPPED"), Color.white, false, Loc.T("The streets stay wet") + how);
                    break;
                case Weather.Mode.Mist:
                    Callout(Loc.T("MIST"), Color.white, false, Loc.T("Lamps and neon in thick air") + how);
                    break;
                // Any mode not listed above is announced as changing weather.
                default:
                    Callout(Loc.T("CHANGING WEATHER"), Color.white, false, Loc.T("Rain that comes and goes, and storms") + how);
                    break;
            }
        }

        private static string WeatherName(Weather.Mode mode)
        {
            return mode == Weather.Mode.Storm ? Loc.T("storm")
                : mode == Weather.Mode.Rain ? Loc.T("steady rain")
                : mode == Weather.Mode.Dry ? Loc.T("dry")
                : mode == Weather.Mode.Mist ? Loc.T("mist") : Loc.T("changing");
        }

        public void ToggleSound()
        {
            // The flipped setting is applied before it is stored.
            soundOn = !soundOn;
            ApplyVolume();
            Preferences.Set("Cyviro.Sound", soundOn);
        }

        private void ToggleNews()
        {
            // Flips the radio globally and announces the new state.
            NewsRadio.On = !NewsRadio.On;
            Callout(NewsRadio.On ? Loc.T("NEWS RADIO ON") : Loc.T("NEWS RADIO OFF"), Color.white, false, "Neon News 88.7");
        }

        private void ToggleMusic()
        {
            // Stores the new state and announces it with the K key hint.
            musicOn = !musicOn;
            Preferences.Set("Cyviro.Music", musicOn);
            Callout(musicOn ? Loc.T("MUSIC ON") : Loc.T("MUSIC MUTED"), Color.white, false, musicOn ? Loc.F("Procedural dynamic soundtrack playing · {0} toggles", "K") : Loc.F("Soundtrack muted · {0} toggles", "K"));
        }

        /// <summary>Both sounds follow one volume. Off is off — nothing is left playing at a whisper.</summary>
        private static void ApplyVolume()
        {
            // Sets Unity's global listener volume, so every sound source follows it.
            AudioListener.volume = SoundLevels.Effects;
        }

        /// <summary>One step up or down, clamped — a controller's nudge steps volume too.</summary>
        public static int VolumeStep(int level, int step)
        {
            // Any negative step moves down one level, and zero or positive moves up one. The
            // result stays within 0 to 4.
            return Mathf.Clamp(level + (step < 0 ? -1 : 1), 0, 4);
        }

        private void StepVolume(int step)
        {
            // Stepping starts from 0 while sound is off. Reaching 0 turns sound off but keeps the
            // stored volume, so ToggleSound can restore it later.
            int level = VolumeStep(soundOn ? volume : 0, step);
            soundOn = level > 0;
            if (soundOn) volume = level;
            Preferences.Set("Cyviro.Sound", soundOn);
            Preferences.Set("Cyviro.Volume", volume);
            ApplyVolume();
        }

        private void NextView(bool callout, int direction = 1)
        {
            // Cycles through four camera views. Going backward adds 3, which is -1 modulo 4.
            ChaseCamera.Mode = (ChaseCamera.View)(((int)ChaseCamera.Mode + (direction < 0 ? 4 - 1 : 1)) % 4);
            // The view is stored as its integer value.
            Preferences.Set("Cyviro.CameraView", (int)ChaseCamera.Mode);
            string how = " · " + (PlayerDevice.Pad ? Loc.T("View button for the next view") : Loc.F("{0} for the next view", "C"));
            if (callout)
                switch (ChaseCamera.Mode)
                {
                    case ChaseCamera.View.High: Callout(Loc.T("HIGH CAMERA"), Color.white, false, Loc.T("More of the map around you") + how); break;
                    case ChaseCamera.View.Close: Callout(Loc.T("CLOSE CAMERA"), Color.white, false, Loc.T("Down behind the car") + how); break;
                    case ChaseCamera.View.FirstPerson: Callout(Loc.T("DRIVER'S VIEW"), Color.white, false, Loc.T("From the seat") + how); break;
                    default: Callout(Loc.T("LOW CAMERA"), Color.white, false, Loc.T("Closer to the street") + how); break;
                }
        }

        private static string ViewName(ChaseCamera.View view)
        {
            return view == ChaseCamera.View.High ? Loc.T("high chase")
                : view == ChaseCamera.View.Close ? Loc.T("close") : view == ChaseCamera.View.FirstPerson ? Loc.T("driver's seat") : Loc.T("low chase");
        }

        /// <summary>Put the worn styling on the local car and tell the session it changed.</summary>
        public void ApplyVehicleStyling()
        {
            // Quits when there is no arena or vehicle list, or when the local participant id does
            // not index a vehicle.
            if (arena == null || arena.Vehicles == null || arena.Vehicles.Count <= arena.LocalParticipant) return;
            VehicleActor car = arena.Vehicles[arena.LocalParticipant];
            if (car == null) return;
            VehicleStyling.Apply(car, arena, true);
            // The session is told about the change only after the styling is on the car.
            NetSession.WearingChanged();
        }
    }
}
