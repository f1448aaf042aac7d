/*
 * Holds the state of the pause menu and the front menu: the ordered rows, the focused row, and the
 * current value of each choice together with the baseline it was opened with. Open or OpenFront
 * rebuilds the rows and sets both values and baselines through Remember, so OfferCars and then
 * OfferBays must be called after it to add the Drive, Paint and garage rows, which a reopen
 * clears. Change, Move and the Choose and Select methods alter the current values, and each
 * Changed property compares a value with its baseline. Most changes bump Version so that a screen
 * can tell when to redraw.
 */
using System;
using System.Collections.Generic;
using Cyviro.Core;

namespace Cyviro
{
    /// <summary>
    /// The state of the pause and front menus: the rows on offer, which one has focus,
    /// and the value behind each choice row.
    /// </summary>
    public sealed class PauseMenu
    {
        /// <summary>
        /// Values of Online for the first six choices; SetOnlineChoices can widen the range past
        /// JoinFirst but never below these six.
        /// </summary>
        public const int Alone = 0;
        public const int PlayOnline = 1;
        public const int HostOnline = 2;
        public const int JoinCode = 3;
        public const int Hosting = 4;
        public const int JoinFirst = 5;

        /// <summary>
        /// The declaration order matters: IsGroup tests the range Body through AccountGroup, and
        /// Group tests Start through Install and Multiplayer through MapPick, so moving a member
        /// changes which section or header it counts as.
        /// </summary>
        public enum Item
        {
            Start,
            Resume,
            Restart,
            Install,
            Place,
            Cars,
            Vehicle,
            Underglow,
            PaintFinish,
            Pattern,
            Decal,
            Drop,
            Finale,
            Drive,
            Paint,
            Mode,
            Look,
            Online,
            Sound,
            Weather,
            Traffic,
            Difficulty,
            Steer,
            Sensitivity,
            Rumble,
            Display,
            View,
            Shake,
            AmbientOcclusion,
            MotionBlur,
            Update,
            Quit,
            Home,
            Multiplayer,
            Private,
            Route,
            Laps,
            MapPick,
            Licences,
            Account,
            FrameRate,
            Bay,
            Decorate,
            GarageStyle,
            GarageTint,
            GarageFloor,
            GarageWall,
            GarageLights,
            GaragePropsLeft,
            GaragePropsRight,
            GarageSign,
            Rims,
            Glow,
            Plate,
            Stance,
            Engine,
            Brakes,
            Handling,
            Body,
            Lights,
            Performance,
            Effects,
            Controls,
            Graphics,
            City,
            AudioGroup,
            AccessGroup,
            AccountGroup,
            GarageSize,
            NewsRadio,
            EffectsLevel,
            MusicLevel,
            AmbientLevel,
            Contrast,
            Feedback,
            BetaData,
            MyMusic,
            HitEffects,
            Aberration,
            MusicFolder,
            Jukebox,
            PaintGroup,
            HomeGroup,
            Language,
        }

        /// <summary>The extra styling rows.</summary>
        public static readonly Item[] ExtraRows = { Item.Rims, Item.Glow, Item.Plate, Item.Stance, };

        /// <summary>The upgrade rows.</summary>
        public static readonly Item[] UpgradeRows = { Item.Engine, Item.Brakes, Item.Handling, };

        /// <summary>The garage-style rows that follow Decorate.</summary>
        public static readonly Item[] DecorRows = { Item.GarageStyle, Item.GarageTint, Item.GarageFloor, Item.GarageWall, Item.GarageLights, Item.GaragePropsLeft, Item.GaragePropsRight, Item.GarageSign, };

        /// <summary>The car counts the Cars row cycles through.</summary>
        public static readonly int[] CarCounts = { 2, 4, 6, 8, };

        /// <summary>
        /// The visible rows in display order; Focus is an index into this list.
        /// </summary>
        readonly List<Item> items = new List<Item>();

        /// <summary>
        /// The number of places, set by Remember; the Place row appears only when it is above one,
        /// and Place wraps within it.
        /// </summary>
        int places;

        /// <summary>
        /// The number of looks; like places, it decides whether the Look row appears and the range
        /// Look wraps over.
        /// </summary>
        int looks;

        /// <summary>
        /// The garage count from OfferBays; Change wraps Bay within it, so a count of zero pins Bay
        /// at 0.
        /// </summary>
        int bays;

        /// <summary>
        /// The range of Online; it starts at the six named choices and only SetOnlineChoices
        /// changes it.
        /// </summary>
        int onlineChoices = 6;

        /// <summary>True for the group headers.</summary>
        public static bool IsGroup(Item item)
        {
            // With the current enum order the range covers Body, Lights, Performance, Effects,
            // Controls, Graphics, City, AudioGroup, AccessGroup and AccountGroup, plus three
            // headers named outside it.
            return (Item.Body <= item && item <= Item.AccountGroup) || item == Item.Decorate || item == Item.PaintGroup || item == Item.HomeGroup;
        }

        /// <summary>
        /// A linear search over the small ExtraRows array; IsUpgrade and IsDecor work the same way.
        /// </summary>
        public static bool IsExtra(Item item) { return Array.IndexOf(ExtraRows, item) >= 0; }

        public static bool IsUpgrade(Item item) { return Array.IndexOf(UpgradeRows, item) >= 0; }

        public static bool IsDecor(Item item) { return Array.IndexOf(DecorRows, item) >= 0; }

        /// <summary>True for the rows that belong to the home garage.</summary>
        public static bool IsHomeGarage(Item item)
        {
            return item == Item.Bay || item == Item.Decorate || item == Item.GarageSize || IsDecor(item);
        }

        public IReadOnlyList<Item> Items { get { return items; } }

        public int IndexOf(Item item) { return items.IndexOf(item); }

        /// <summary>The index focus is on.</summary>
        public int Focus { get; private set; }

        /// <summary>
        /// Reading this throws when the list is empty, so Change and Show check the count before
        /// they touch it.
        /// </summary>
        public Item Focused { get { return items[Focus]; } }

        /// <summary>Which place the next race starts in.</summary>
        public int Place { get; private set; }

        /// <summary>How many cars there will be.</summary>
        public int Cars { get; private set; }

        /// <summary>Which vehicle the player drives.</summary>
        public int Vehicle { get; private set; }

        public int Underglow { get; private set; }

        public int PaintFinish { get; private set; }

        public int Pattern { get; private set; }

        public int Decal { get; private set; }

        public int Drop { get; private set; }

        public int Finale { get; private set; }

        /// <summary>
        /// An index into the paint counts given to OfferCars; it is 0 when no cars were offered.
        /// </summary>
        public int Drive { get; private set; }

        /// <summary>Which paint of the chosen drive.</summary>
        public int Paint { get; private set; }

        /// <summary>Which garage in the place to use.</summary>
        public int Bay { get; private set; }

        /// <summary>
        /// Taken unwrapped from OfferBays, but Change wraps it over GarageData.Sizes.
        /// </summary>
        public int GarageSize { get; private set; }

        /// <summary>The game mode chosen.</summary>
        public Core.GameMode Mode { get; private set; }

        public int Look { get; private set; }

        /// <summary>The online choice.</summary>
        public int Online { get; private set; }

        /// <summary>Counts every change, so a screen can tell when to redraw.</summary>
        public int Version { get; private set; }

        /// <summary>
        /// Builds the pause menu with Resume and Restart above the shared rows. Unlike OpenFront,
        /// it leaves any LimitModes family in place.
        /// </summary>
        public void Open(int place, int places, int cars, GameMode mode, int look, int looks, bool rain, bool update, bool pad = false, int online = Alone, int vehicle = 0, int underglow = 0, int finish = 0, int pattern = 0, int decal = 0, int drop = 0, int finale = 0)
        {
            // Remember must run before AddChoices, because AddChoices reads places and looks to
            // decide whether the Place and Look rows are shown.
            Remember(place, places, cars, mode, look, looks, vehicle, underglow, finish, pattern, decal, drop, finale);
            this.Online = online;
            Front = false;
            items.Clear();
            items.Add(Item.Resume);
            items.Add(Item.Restart);
            AddChoices(rain, update, pad);
            Focus = 0;
            Version++;
        }

        /// <summary>
        /// Builds the front menu with Start and the online rows at the top, and drops any earlier
        /// mode limit.
        /// </summary>
        public void OpenFront(int place, int places, int cars, GameMode mode, int look, int looks, bool rain, bool update, bool pad = false, int online = Alone, int vehicle = 0, int underglow = 0, int finish = 0, int pattern = 0, int decal = 0, int drop = 0, int finale = 0)
        {
            Remember(place, places, cars, mode, look, looks, vehicle, underglow, finish, pattern, decal, drop, finale);
            this.Online = online;
            Front = true;
            modeFamily = null;
            items.Clear();
            items.Add(Item.Start);
            items.Add(Item.Multiplayer);
            items.Add(Item.Private);
            items.Add(Item.Route);
            items.Add(Item.Laps);
            AddChoices(rain, update, pad);
            Focus = 0;
            Version++;
        }

        /// <summary>Takes the run's values as both the choices and the baseline they are compared with.</summary>
        void Remember(int place, int places, int cars, GameMode mode, int look, int looks, int vehicle, int underglow, int finish, int pattern, int decal, int drop, int finale)
        {
            this.places = places;
            this.looks = looks;
            // Wrap brings an out-of-range place back into range, so place -1 with 3 places gives
            // (-1 % 3 + 3) % 3 = 2.
            Place = placeNow = places > 0 ? Wrap(place, places) : 0;
            // The car count is not snapped to CarCounts; NextCount still steps from it, so 5 goes
            // up to 6 or down to 4.
            Cars = carsNow = cars;
            Mode = modeNow = mode;
            Look = lookNow = looks > 0 ? Wrap(look, looks) : 0;
            // There are three vehicles; Change wraps over the same count of three.
            Vehicle = vehicleNow = Wrap(vehicle, 3);
            Underglow = underglowNow = Wrap(underglow, VehicleStyling.UnderglowCount);
            this.PaintFinish = finishNow = Wrap(finish, VehicleStyling.FinishCount);
            Pattern = patternNow = Wrap(pattern, VehicleStyling.PatternCount);
            Decal = decalNow = Wrap(decal, VehicleStyling.DecalCount);
            Drop = dropNow = Wrap(drop, VehicleStyling.DropCount);
            Finale = finaleNow = Wrap(finale, VehicleStyling.FinaleCount);
        }

        /// <summary>The rows both menus share.</summary>
        void AddChoices(bool rain, bool update, bool pad)
        {
            // A single place gets no Place row, so there is nothing to cycle through.
            if (places > 1) items.Add(Item.Place);
            items.Add(Item.Cars);
            items.Add(Item.PaintGroup);
            items.Add(Item.Body);
            items.Add(Item.Lights);
            items.Add(Item.Performance);
            items.Add(Item.Effects);
            // Vehicle is the fallback anchor for OfferCars and OfferBays when their first anchor
            // row is absent.
            items.Add(Item.Vehicle);
            items.AddRange(UpgradeRows);
            items.Add(Item.Underglow);
            items.Add(Item.PaintFinish);
            items.Add(Item.Pattern);
            items.Add(Item.Decal);
            items.AddRange(ExtraRows);
            items.Add(Item.Drop);
            items.Add(Item.Finale);
            items.Add(Item.HomeGroup);
            items.Add(Item.Mode);
            if (looks > 1) items.Add(Item.Look);
            items.Add(Item.Online);
            items.Add(Item.Graphics);
            items.Add(Item.AudioGroup);
            items.Add(Item.Controls);
            items.Add(Item.City);
            items.Add(Item.AccessGroup);
            items.Add(Item.AccountGroup);
            items.Add(Item.Language);
            items.Add(Item.Sound);
            items.Add(Item.EffectsLevel);
            items.Add(Item.MusicLevel);
            items.Add(Item.AmbientLevel);
            items.Add(Item.NewsRadio);
            items.Add(Item.MyMusic);
            items.Add(Item.MusicFolder);
            items.Add(Item.Jukebox);
            items.Add(Item.Contrast);
            if (rain) items.Add(Item.Weather);
            items.Add(Item.Traffic);
            items.Add(Item.Difficulty);
            items.Add(Item.Steer);
            // MouseSteering is read only while the list is built; Show can add Sensitivity after
            // Steer later.
            if (HumanDriver.MouseSteering) items.Add(Item.Sensitivity);
            if (pad) items.Add(Item.Rumble);
            items.Add(Item.Display);
            items.Add(Item.FrameRate);
            items.Add(Item.AmbientOcclusion);
            items.Add(Item.MotionBlur);
            items.Add(Item.Aberration);
            items.Add(Item.HitEffects);
            items.Add(Item.View);
            items.Add(Item.Shake);
            // Show puts Update just before Quit when it is shown afterwards.
            if (update) items.Add(Item.Update);
            items.Add(Item.Account);
            items.Add(Item.Licences);
            items.Add(Item.Feedback);
            items.Add(Item.BetaData);
            // OfferBays inserts GarageSize just before Home.
            items.Add(Item.Home);
            items.Add(Item.Quit);
        }

        public void LimitModes(params GameMode[] family)
        {
            // A null or empty family means there is no limit.
            modeFamily = family != null && family.Length > 0 ? family : null;
            // When the current mode is outside the family, it moves to the family's first mode.
            // The baseline stays put, so ModeChanged, and with it Pending, can turn true.
            if (modeFamily != null && Array.IndexOf(modeFamily, Mode) < 0) Mode = modeFamily[0];
            Version++;
        }

        /// <summary>Announces a change the value accessors already show.</summary>
        public void Touch()
        {
            Version++;
        }

        /// <summary>True on the menu that opens the game.</summary>
        public bool Front { get; private set; }

        /// <summary>The place the run was started in.</summary>
        int placeNow;

        /// <summary>
        /// Compares the choice with the baseline that Remember set; KeepPlace puts the choice back
        /// to that baseline.
        /// </summary>
        public bool PlaceChanged { get { return Place != placeNow; } }

        /// <summary>The choice goes back to where the run is.</summary>
        public void KeepPlace()
        {
            Place = placeNow;
            Version++;
        }

        /// <summary>The count the run was made with.</summary>
        int carsNow;

        public bool CarsChanged { get { return Cars != carsNow; } }

        /// <summary>The vehicle the run was made with.</summary>
        int vehicleNow;

        /// <summary>The underglow the run was made with.</summary>
        int underglowNow;

        /// <summary>
        /// These baselines are set only by Remember, and the matching Changed properties compare
        /// against them.
        /// </summary>
        int finishNow;

        int patternNow;

        int decalNow;

        int lookNow;

        public bool VehicleChanged { get { return Vehicle != vehicleNow; } }

        public bool UnderglowChanged { get { return Underglow != underglowNow; } }

        /// <summary>
        /// Wraps the preset into range without touching the baseline, so UnderglowChanged reports
        /// whether it differs from the run.
        /// </summary>
        public void ChooseUnderglow(int preset) { Underglow = Wrap(preset, VehicleStyling.UnderglowCount); }

        /// <summary>How many paints each of the place's cars has.</summary>
        int[] paintCounts = new int[0];

        /// <summary>The drive the run was made with.</summary>
        int driveNow;

        /// <summary>The paint the run was made with.</summary>
        int paintNow;

        /// <summary>
        /// Wraps within the focused drive's paint count; Math.Max keeps that count at least 1, so a
        /// drive with no paints always gives 0.
        /// </summary>
        public void ChoosePaint(int paint) { Paint = paintCounts.Length > 0 ? Wrap(paint, Math.Max(1, paintCounts[Drive])) : 0; Version++; }

        /// <summary>
        /// Sets the current styling values only, so each Changed property shows its difference from
        /// the baselines set by Remember.
        /// </summary>
        public void ChooseStyling(int underglow, int finish, int pattern, int decal, int drop = 0, int finale = 0)
        {
            Underglow = Wrap(underglow, VehicleStyling.UnderglowCount);
            this.PaintFinish = Wrap(finish, VehicleStyling.FinishCount);
            Pattern = Wrap(pattern, VehicleStyling.PatternCount);
            Decal = Wrap(decal, VehicleStyling.DecalCount);
            Drop = Wrap(drop, VehicleStyling.DropCount);
            Finale = Wrap(finale, VehicleStyling.FinaleCount);
            Version++;
        }

        /// <summary>
        /// None of these styling comparisons, nor UnderglowChanged, is part of Pending, so a
        /// styling change alone does not make OffersRestart true.
        /// </summary>
        public bool PaintFinishChanged { get { return this.PaintFinish != finishNow; } }
        public bool PatternChanged { get { return Pattern != patternNow; } }
        public bool DecalChanged { get { return Decal != decalNow; } }
        public bool DropChanged { get { return Drop != dropNow; } }
        public bool FinaleChanged { get { return Finale != finaleNow; } }

        int dropNow;

        int finaleNow;

        public bool DriveChanged { get { return Drive != driveNow; } }

        public bool PaintChanged { get { return Paint != paintNow; } }

        /// <summary>The mode the run was made with.</summary>
        Core.GameMode modeNow;

        public bool ModeChanged { get { return Mode != modeNow; } }

        /// <summary>The only modes on offer, or null for all.</summary>
        Core.GameMode[] modeFamily;

        public bool LookChanged { get { return Look != lookNow; } }

        /// <summary>True when a choice differs from the run.</summary>
        public bool Pending { get { return PlaceChanged || CarsChanged || VehicleChanged || DriveChanged || PaintChanged || ModeChanged || LookChanged; } }

        /// <summary>True when the focused choice row would restart the run.</summary>
        public bool OffersRestart(bool joiner)
        {
            // The Online row never offers a restart, and neither does any row for a joiner;
            // Focused throws on an empty list.
            return Pending && IsChoice(Focused) && Focused != Item.Online && !joiner;
        }

        /// <summary>What the place's cars can be, now that it is loaded.</summary>
        public void OfferCars(int[] paints, int car, int paint)
        {
            // A null array is treated as no cars offered.
            paintCounts = paints ?? new int[0];
            // The value and its baseline are set together, so DriveChanged and PaintChanged are
            // false straight after this call.
            driveNow = Drive = paintCounts.Length > 0 ? Wrap(car, paintCounts.Length) : 0;
            paintNow = Paint = paintCounts.Length > 0 ? Wrap(paint, Math.Max(1, paintCounts[Drive])) : 0;
            // Any earlier Drive and Paint rows are removed first, so calling this again does not
            // duplicate them.
            items.Remove(Item.Drive);
            items.Remove(Item.Paint);
            int at = items.IndexOf(Item.PaintGroup);
            if (at < 0) at = items.IndexOf(Item.Vehicle);
            // One car sets Drive and Paint but adds no rows, since there is nothing to choose
            // between.
            if (paintCounts.Length > 1 && at >= 0)
            {
                // Both rows go in at the same index, so Drive ends up before Paint; with
                // PaintGroup at 3, the order becomes Drive 3, Paint 4, PaintGroup 5.
                items.Insert(at, Item.Paint);
                items.Insert(at, Item.Drive);
            }
            Version++;
        }

        /// <summary>What the place's garages can be; a place with fewer than two offers none of the garage rows.</summary>
        public void OfferBays(int count, int bay, int size = 0)
        {
            // Bay is wrapped into the count, and with no garages it is 0.
            bays = count;
            Bay = count > 0 ? Wrap(bay, count) : 0;
            GarageSize = size;
            // Every garage row is removed first, so repeated calls leave a single set.
            items.Remove(Item.Bay);
            items.Remove(Item.GarageSize);
            items.Remove(Item.Decorate);
            foreach (Item i in DecorRows) items.Remove(i);
            // Bay goes in before Drive when OfferCars has already added it, otherwise before
            // Vehicle, so the call order changes where Bay lands.
            int at = items.IndexOf(Item.Drive);
            if (at < 0) at = items.IndexOf(Item.Vehicle);
            if (count > 1 && at >= 0)
            {
                items.Insert(at, Item.Bay);
                // Decorate goes right after Finale, and the decor rows follow Decorate in
                // DecorRows order.
                int finale = items.IndexOf(Item.Finale) + 1;
                items.Insert(finale, Item.Decorate);
                items.InsertRange(finale + 1, DecorRows);
                int home = items.IndexOf(Item.Home);
                // GarageSize goes in before Home, among the late rows.
                if (home >= 0) items.Insert(home, Item.GarageSize);
            }
            Version++;
        }

        public static bool IsChoice(Item item)
        {
            // The rows that hold a value; the decor and extra rows count here, but Change has no
            // case for them and returns false on them.
            return item == Item.Bay || item == Item.GarageSize || IsDecor(item) || IsExtra(item) || item == Item.Place || item == Item.Cars || item == Item.Vehicle || item == Item.Underglow || item == Item.PaintFinish || item == Item.Pattern || item == Item.Decal || item == Item.Drop || item == Item.Finale || item == Item.Drive || item == Item.Paint || item == Item.Mode || item == Item.Look || item == Item.Online;
        }

        /// <summary>Which section a row belongs to: 0 the actions at the top, 1 the choices, 2 the settings, 3 Quit.</summary>
        public static int Group(Item item)
        {
            // Section 0 rests on enum order and covers Start, Resume, Restart, Install, and
            // Multiplayer through MapPick.
            if (item <= Item.Install || (Item.Multiplayer <= item && item <= Item.MapPick)) return 0;
            // Section 1 holds the choices together with their upgrade rows and headers.
            if (IsChoice(item) || IsUpgrade(item) || item == Item.Body || item == Item.Lights || item == Item.Performance || item == Item.Effects || item == Item.Decorate || item == Item.PaintGroup || item == Item.HomeGroup) return 1;
            return item == Item.Quit ? 3 : 2;
        }

        public void Move(int step)
        {
            // Only the sign of step counts, and focus wraps: at index 9 of 10 rows, a step of +3
            // moves it to Wrap(10, 10) = 0.
            if (items.Count == 0 || step == 0) return;
            Focus = Wrap(Focus + Math.Sign(step), items.Count);
            Version++;
        }

        public void FocusOn(int index)
        {
            // An index out of range, or the one already focused, is ignored without bumping
            // Version.
            if (index < 0 || index >= items.Count || index == Focus) return;
            Focus = index;
            Version++;
        }

        /// <summary>Steps the focused choice; false when the focused row is not one.</summary>
        public bool Change(int step)
        {
            if (items.Count == 0) return false;
            // Any step size becomes one place; zero counts as forward.
            step = step < 0 ? -1 : 1;
            switch (Focused)
            {
                case Item.Bay: Bay = Wrap(Bay + step, bays); break;
                case Item.GarageSize: GarageSize = Wrap(GarageSize + step, GarageData.Sizes.Length); break;
                case Item.Place: Place = Wrap(Place + step, places); break;
                // Steps through CarCounts instead of by one.
                case Item.Cars: Cars = NextCount(Cars, step); break;
                case Item.Vehicle: Vehicle = Wrap(Vehicle + step, 3); break;
                case Item.Underglow: Underglow = Wrap(Underglow + step, VehicleStyling.UnderglowCount); break;
                case Item.PaintFinish: this.PaintFinish = Wrap(this.PaintFinish + step, VehicleStyling.FinishCount); break;
                case Item.Pattern: Pattern = Wrap(Pattern + step, VehicleStyling.PatternCount); break;
                case Item.Decal: Decal = Wrap(Decal + step, VehicleStyling.DecalCount); break;
                case Item.Drop: Drop = Wrap(Drop + step, VehicleStyling.DropCount); break;
                case Item.Finale: Finale = Wrap(Finale + step, VehicleStyling.FinaleCount); break;
                case Item.Drive:
                    // When the new drive has fewer paints, Paint resets: with counts {3, 1}, Drive
                    // 0 and Paint 2, stepping forward gives Drive 1, and since 2 >= 1, Paint
                    // becomes 0.
                    Drive = Wrap(Drive + step, paintCounts.Length);
                    if (Paint >= paintCounts[Drive]) Paint = 0;
                    break;
                // Math.Max keeps the count passed to Wrap above zero.
                case Item.Paint: Paint = Wrap(Paint + step, Math.Max(1, paintCounts[Drive])); break;
                // With a family, the mode cycles in family order; without one, it wraps by number
                // over the first four GameMode values.
                case Item.Mode:
                    if (modeFamily != null) Mode = modeFamily[Wrap(Array.IndexOf(modeFamily, Mode) + step, modeFamily.Length)];
                    else Mode = (GameMode)Wrap((int)Mode + step, 4);
                    break;
                case Item.Look: Look = Wrap(Look + step, looks); break;
                case Item.Online: Online = Wrap(Online + step, onlineChoices); break;
                default: return false;
            }
            Version++;
            return true;
        }

        public void SetOnlineChoices(int count)
        {
            // The count never drops below six. An unchanged count returns early, without a Version
            // bump.
            count = Math.Max(6, count);
            if (count == onlineChoices) return;
            onlineChoices = count;
            // Online is pulled down to the last choice when the range shrinks below it.
            if (Online >= count) Online = count - 1;
            Version++;
        }

        public void SelectOnline(int value)
        {
            // Values outside the range, or equal to the current value, are ignored.
            if (value < 0 || value >= onlineChoices || value == Online) return;
            Online = value;
            Version++;
        }

        /// <summary>
        /// Only bumps Version, like Touch.
        /// </summary>
        public void Refresh()
        {
            Version++;
        }

        public void ChoosePlace(int index)
        {
            // Does not wrap; an index outside the places is ignored.
            if (index < 0 || index >= places || index == Place) return;
            Place = index;
            Version++;
        }

        /// <summary>Shows or hides a row, keeping the focus on the row it was on.</summary>
        public void Show(Item item, bool shown)
        {
            int index = items.IndexOf(item);
            // Returns when the row is already in the requested state. Relational operators bind
            // tighter than ==, so this compares shown with (index >= 0).
            if (shown == index >= 0 || items.Count == 0) return;
            // Remembers the focused row, so focus can follow it after the insert or removal shifts
            // the indexes.
            Item focused = Focused;
            // Update goes before Quit, Sensitivity after Steer, and Install after Restart or
            // Start, whichever is present; any other row goes at the end.
            if (shown)
                items.Insert(
                    item == Item.Update ? items.IndexOf(Item.Quit)
                    : item == Item.Sensitivity ? items.IndexOf(Item.Steer) + 1
                    : item == Item.Install ? Math.Max(items.IndexOf(Item.Restart), items.IndexOf(Item.Start)) + 1
                    : items.Count, item);
            else items.RemoveAt(index);
            int kept = items.IndexOf(focused);
            // If the focused row itself was removed, focus stays at its old index, clamped to the
            // list, so removing the focused last row of 10 leaves focus on 8.
            Focus = kept >= 0 ? kept : Math.Min(index, items.Count - 1);
            Version++;
        }

        /// <summary>The next car count up or down, wrapping round.</summary>
        public static int NextCount(int cars, int step)
        {
            // Going up picks the first larger count and wraps to the smallest, so 8 goes to 2 and
            // 5 goes to 6.
            if (step > 0)
            {
                foreach (int count in CarCounts) if (count > cars) return count;
                return CarCounts[0];
            }
            // Going down picks the largest smaller count and wraps to the largest, so 2 goes to 8
            // and 5 goes to 4.
            for (int i = CarCounts.Length - 1; i >= 0; i--) if (CarCounts[i] < cars) return CarCounts[i];
            return CarCounts[CarCounts.Length - 1];
        }

        static int Wrap(int index, int count)
        {
            // The C# remainder keeps the dividend's sign, so count is added before a second
            // remainder: Wrap(-1, 4) = (-1 + 4) % 4 = 3. A count of zero or less gives 0.
            return count > 0 ? (index % count + count) % count : 0;
        }
    }
}
