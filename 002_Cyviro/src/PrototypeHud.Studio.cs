using System;
using Cyviro.Core;
using Cyviro.Net;
using Cyviro.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Cyviro
{
    public sealed partial class PrototypeHud
    {
        private void Tile(string name, string sub = null, Color swatch = default, bool locked = false, Texture picture = null)
        {
            // Cuts a parenthesised suffix, either " (" or a full-width '（', from the name. The
            // check is paren > 0, not >= 0, so a name that starts with the bracket is kept whole
            // rather than emptied.
            int paren = name.IndexOf(" (", StringComparison.Ordinal);
            if (paren < 0)
                paren = name.IndexOf('（');
            if (paren > 0)
                name = name.Substring(0, paren);

            bayStrip.Tiles.Add(new GarageStudioViewController.Tile
            {
                Name = Loc.Upper(name),
                Sub = Loc.Upper(sub),
                Swatch = swatch,
                Locked = locked,
                Picture = picture
            });
        }

        private Texture Picture(VehicleEntry car)
        {
            if (car == null || studio == null)
                return null;

            // Unowned cars are photographed in paint 0. Owned ones use their saved build's paint.
            return studio.Photo(
                car,
                PlayerProgress.OwnsCar(car) ? Garage.Data.Build(car.Id).Paint : 0);
        }

        // ── What the strip shows ─────────────────────────────────────────────
        private void FillStrip()
        {
            PauseMenu.Item item = menu.Focused;
            bayStrip.Tiles.Clear();
            bayStrip.Name   = SettingName(item);
            // The detail line is empty when the focus index has run past the detail list.
            bayStrip.Detail = settingsFocus < settingsDetails.Count ? settingsDetails[settingsFocus] : "";
            bayStrip.Narrow = false;
            // Chosen is set before the tiles are built. PaintTiles may overwrite it when a car has
            // no paints.
            bayStrip.Chosen = StripNow(item);

            // Upgrade, decor and group rows are checked before the fixed items, so those items
            // never reach the chains below.
            if (PauseMenu.IsUpgrade(item)) { UpgradeTiles(item); return; }
            if (PauseMenu.IsDecor(item))   { DecorTiles(SlotOf(item)); return; }
            if (PauseMenu.IsGroup(item))   { GroupTiles(item); return; }

            StyleKind[] kinds = VehicleStyling.Kinds;
            // The accent comes from the local participant's colour. The underglow presets are
            // tinted by it.
            Color accent = arena.ColorOf(arena.LocalParticipant);

            if (item == PauseMenu.Item.Bay) { BayTiles(); return; }

            if (item == PauseMenu.Item.GarageSize)
            {
                foreach ((string size, int bays) in GarageData.Sizes)
                    Tile(Loc.T(size), Loc.F("{0, plural, one {# slot} other {# slots}}", bays));
                return;
            }

            if (item == PauseMenu.Item.Drive)   { CarTiles();   return; }
            if (item == PauseMenu.Item.Paint)   { PaintTiles(); return; }

            if (item == PauseMenu.Item.Underglow)
            {
                for (int i = 0; i < VehicleStyling.UnderglowCount; i++)
                {
                    Color c = VehicleStyling.UnderglowColor((UnderglowPreset)i, accent);
                    Tile(
                        VehicleStyling.UnderglowName((UnderglowPreset)i),
                        null,
                        c.a > 0f ? c : default,
                        !PlayerProgress.Owns(kinds[0].ItemOf(i)));
                }
                return;
            }

            if (item == PauseMenu.Item.PaintFinish) { KindTiles(kinds[1]); return; }
            if (item == PauseMenu.Item.Pattern)     { KindTiles(kinds[2]); return; }
            if (item == PauseMenu.Item.Decal)       { KindTiles(kinds[3]); return; }
            if (item == PauseMenu.Item.Drop)        { KindTiles(kinds[4]); return; }
            if (item == PauseMenu.Item.Finale)      { KindTiles(kinds[5]); return; }

            if (item == PauseMenu.Item.Vehicle)
            {
                Tile(Loc.T("Tuner"),       Loc.T("Drift and agility"));
                Tile(Loc.T("Muscle"),      Loc.T("Heavy ram"));
                Tile(Loc.T("Interceptor"), Loc.T("Speed and boost"));
                return;
            }

            if (PauseMenu.IsExtra(item))
            {
                KindTiles(KindOf(item));
                return;
            }

            // Any other row shows a single tile holding its current value.
            Tile(SettingValue(item, MenuLabel(item)));
        }

        /// <summary>What the strip lights up, in that row's own terms.</summary>
        private int StripNow(PauseMenu.Item item) => item switch
        {
            PauseMenu.Item.Bay         => menu.Bay,
            PauseMenu.Item.GarageSize  => menu.GarageSize,
            PauseMenu.Item.Drive       => menu.Drive,
            PauseMenu.Item.Paint       => menu.Paint,
            PauseMenu.Item.Underglow   => menu.Underglow,
            PauseMenu.Item.PaintFinish => menu.PaintFinish,
            PauseMenu.Item.Pattern     => menu.Pattern,
            PauseMenu.Item.Decal       => menu.Decal,
            PauseMenu.Item.Drop        => menu.Drop,
            PauseMenu.Item.Finale      => menu.Finale,
            PauseMenu.Item.Vehicle     => menu.Vehicle,

            _ when PauseMenu.IsExtra(item)   => KindOf(item).Chosen,
            _ when PauseMenu.IsDecor(item)   => GarageDecor.Get(Garage.Data.Decor, SlotOf(item)),
            _ when PauseMenu.IsUpgrade(item) => LevelsShown()[UpgradeOf(item)] - 1,
            _                                => -1,
        };

        /// <summary>The upgrade levels of the car on show — stock when it is not owned.</summary>
        private VehicleLevels LevelsShown() =>
            OwnsCarAt(menu.Drive)
                ? PlayerProgress.LevelsOf(ShownCar?.Id)
                : VehicleLevels.Stock;

        private void KindTiles(StyleKind kind)
        {
            foreach (int value in kind.Values)
                Tile(kind.NameOf(value), null, default, !PlayerProgress.Owns(kind.ItemOf(value)));
        }

        private void BayTiles()
        {
            VehicleDatabase database = VehicleDatabase.Load();
            for (int i = 0; i < Garage.Data.BayCount; i++)
            {
                string carId = Garage.Data.Bays[i];
                // A missing database or an empty bay id gives an empty slot, not an error.
                VehicleEntry car = string.IsNullOrEmpty(carId) || database == null ? null : database.Find(carId);
                Tile(Loc.F("Slot {0}", i + 1), car != null ? car.Name.ToUpperInvariant() : Loc.T("Empty"), default, false, Picture(car));
            }
        }

        private void CarTiles()
        {
            // The neighbours get asked for too — only a neighbouring tile is ever shown, and a
            // photograph that turns up after the strip is drawn is one still loading.
            for (int i = 0; i < offeredCars.Count; i++)
            {
                // Requests photos outward from the focused car, the nearest first, so the
                // neighbours most likely to be shown start loading early. The results are
                // discarded here. The second loop asks again and gets whatever is ready.
                if (menu.Drive + i < offeredCars.Count)
                    Picture(offeredCars[menu.Drive + i]);
                if (i > 0 && menu.Drive - i >= 0)
                    Picture(offeredCars[menu.Drive - i]);
            }

            for (int i = 0; i < offeredCars.Count; i++)
            {
                VehicleEntry car = offeredCars[i];
                string kind = GarageStats.Kind(car);
                int slash = kind.LastIndexOf('·');
                // Only the part after the last '·' of the class text is shown. Text without '·' is
                // used whole.
                string sub = slash >= 0 ? kind.Substring(slash + 1).Trim() : kind;

                if (OwnsCarAt(i))
                    Tile(car.Name.ToUpperInvariant(), sub, default, false, Picture(car));
                else
                {
                    GarageShop.CarPrices prices = GarageShop.PricesOf(car.Id);
                    // A missing price or one of zero or less means not for sale. Otherwise a
                    // player below the unlock level sees the level needed, and the rest see the
                    // price.
                    string row = prices == null || prices.Price <= 0
                        ? Loc.T("Not for sale")
                        : PlayerProgress.Level < prices.UnlockLevel
                            ? Loc.F("Level {0}", prices.UnlockLevel)
                            : Loc.F("{0:N0} CR", prices.Price);
                    Tile(car.Name.ToUpperInvariant(), row, default, true, Picture(car));
                }
            }
        }

        private void PaintTiles()
        {
            // A car can have no paint jobs — its own colour is all it answers to
            string[] paints = ShownCar?.Paints;
            if (paints == null || paints.Length == 0)
            {
                Tile(Loc.T("Its own"), null, Gold);
                bayStrip.Chosen = 0;
                return;
            }

            foreach (string paint in paints)
                Tile(Loc.T(paint), null, PaintColour(paint));
        }

        /// <summary>An upgrade's ten levels along a narrow strip. The installed ones are lit, every
        /// one above them shows its price, and those past the next one are locked.</summary>
        private void UpgradeTiles(PauseMenu.Item item)
        {
            bayStrip.Narrow     = true;
            VehicleEntry car    = ShownCar;
            VehicleLevels shown = LevelsShown();
            int owned           = shown[UpgradeOf(item)];
            // Levels run from 1 to 10. Only levels above the owned count, on a known car, are
            // priced. Levels up to the owned count are lit white, and everything beyond the next
            // one is locked. With 3 owned, levels 1 to 3 are lit, 4 is buyable and 5 to 10 are
            // locked.
            for (int level = 1; level <= 10; level++)
            {
                int price = level > owned && car != null
                    ? GarageShop.UpgradePrice(car.Id, (GarageShop.Part)UpgradeOf(item), level)
                    : 0;

                Tile(
                    Loc.F("Lv {0}", level),
                    price > 0 ? price.ToString("N0", Loc.Culture) : null,
                    level <= owned ? Color.white : default,
                    level > owned + 1);
            }
        }

        private void DecorTiles(GarageDecor.Slot slot)
        {
            for (int i = 0; i < GarageDecor.Count(slot); i++)
            {
                // Slots without a colour of their own get no swatch.
                Color swatch = slot switch
                {
                    GarageDecor.Slot.Style => GarageDecor.Styles[i].Shell,
                    GarageDecor.Slot.Tint  => GarageDecor.Tints[i].Arch,
                    GarageDecor.Slot.Floor => GarageDecor.Floors[i].Item2,
                    _                      => default,
                };

                Tile(GarageDecor.NameOf(slot, i), null, swatch);
            }
        }

        // ── A section's own screen ───────────────────────────────────────────
        private void GroupTiles(PauseMenu.Item item)
        {
            (PauseMenu.Item _, ListScreen what, ListScreen _) =
                Array.Find(Groups, g => g.Item1 == item);

            foreach (PauseMenu.Item child in menu.Items)
            {
                if (InGroup(child, what))
                    Tile(SettingName(child), SettingValue(child, MenuLabel(child)));
            }
        }

        internal void GarageRowClicked(int row)
        {
            // Out-of-range rows are ignored.
            if (row < 0 || row >= settingsRows.Count)
                return;

            PauseMenu.Item item = menu.Items[settingsRows[row]];

            if (row != settingsFocus)
            {
                // Moving to another row cancels a purchase that is still waiting first
                CancelShop();

                FocusSetting(row);
                PlayUi(ProceduralSounds.UiMove, 0.4f);

                // On a stepping row, the first click only moves the focus there. A second click on
                // the same row goes on to act.
                if (Steps(item))
                    return;
            }

            NavigateSettings(0, 0, select: true);
        }

        /// <summary>A swatch under the car — move to it and take it, asking first when there is a price.</summary>
        internal void GarageTileClicked(int tile)
        {
            PauseMenu.Item item = menu.Focused;

            // A click while a purchase is waiting only cancels it.
            if (CancelShop())
                return;

            if (PauseMenu.IsGroup(item))
            {
                OpenGroup(item);
                // In a group the tile index doubles as a row index in the opened screen.
                if (tile >= 0 && tile < settingsRows.Count)
                {
                    settingsFocus = tile;
                    menu.FocusOn(settingsRows[tile]);
                }

                return;
            }

            // A strip is a list, so a screen with no dropdown has nothing to move toward
            if (!Steps(item))
            {
                NavigateSettings(0, 0, select: true);
                return;
            }

            PlayUi(ProceduralSounds.UiMove, FlashSeconds);

            // Underglow is chosen directly by index instead of being stepped toward.
            if (item == PauseMenu.Item.Underglow)
            {
                menu.ChooseUnderglow(tile);
                ApplyStylingFromMenu();
                return;
            }

            // Walk the cursor there along the shortest way round, taking whatever asks on the way
            int n = bayStrip.Tiles.Count;
            int now = StripNow(item);
            // Picks the shorter way round the strip. With 10 tiles, now at 8 and the tile at 1, (1
            // - 8 + 10) % 10 = 3, which is no more than 5, so it steps forward 8 → 9 → 0 → 1. A
            // tie at exactly half goes forward.
            int dir = (tile - now + n) % n <= n / 2 ? 1 : -1;
            // The guard caps the walk at one step per tile. A step that is refused, or that never
            // lands on the tile, can then not loop forever.
            for (int guard = 0; guard < n && StripNow(item) != tile; guard++)
                Step(menu.Focus, dir);
        }

        /// <summary>Backs out of the studio by closing the settings.</summary>
        internal void GarageBack() => CloseSettings();

        private bool StudioShown => studio != null && studio.StudioShown;
        private bool GarageBayOpen =>
            menu.Front
            && (IsGarageScreen(listScreen) || listScreen == ListScreen.Decor);

        private GaragePreview Studio()
        {
            if (studio != null)
                return studio;

            // Created on first use and then reused, so the preview is built only once.
            studio = gameObject.AddComponent<GaragePreview>();
            studio.Initialize(arena, inStudio: true);
            return studio;
        }

        private GarageStudioViewController StudioView()
        {
            if (studioView != null)
                return studioView;

            // Its own object under the HUD; dragging turns the car and the wheel zooms
            GameObject viewObject = new GameObject("GarageStudioUI");
            studioView = viewObject.AddComponent<GarageStudioViewController>();
            studioView.transform.SetParent(transform, false);
            studioView.Initialize(this);
            studioView.Dragged += drag =>
            {
                // Horizontal drag turns by 0.45 per unit and vertical drag by 0.006.
                studio?.Turn(drag.x * 0.45f, drag.y * 0.006f);
            };
            studioView.Zoomed += steps =>
            {
                studio?.Zoom(steps);
            };
            return studioView;
        }

        /// <summary>Shows the car being tuned, or hides the preview — on the decorating screen the
        /// view shows the garage itself rather than a car.</summary>
        private void ShowGarageStudio(bool open)
        {
            // The other preview is hidden only while it is not showing something else.
            if (garagePreviewFor == null)
                garagePreview?.Hide();

            bool overviewing = open && listScreen == ListScreen.Decor;

            VehicleEntry shownCar = open && !overviewing && menu.Drive >= 0 && menu.Drive < offeredCars.Count
                ? offeredCars[menu.Drive]
                : null;

            // The home garage shows its overview while the decorating screen is open
            HomeGarage home = GarageAtHome;
            if (home != null)
            {
                home.Overview = settingsOpen && listScreen == ListScreen.Decor;
                home.Showing  = null;
            }

            mainMenuViewController?.SetStudio(open);

            if (shownCar == null)
            {
                studio?.Hide();
                studioCar = null;
                studioRow = PauseMenu.Item.Start;
                studioView?.SetVisible(overviewing);
                // With no car, the view stays up only for the garage overview. studioView is shown
                // there, so it must already exist by then.
                if (overviewing) studioView.ShowStreet(Loc.T("YOUR GARAGE"));
                return;
            }

            GaragePreview shown = Studio();
            StudioKeys(shown);

            Color accent = arena.ColorOf(arena.LocalParticipant);
            UnderglowPreset glow = (UnderglowPreset)menu.Underglow;
            // Off maps to a clear colour, which TintHall reads as no glow.
            Color glowColour = glow == UnderglowPreset.Off ? Color.clear : VehicleStyling.UnderglowColor(glow, accent);
            ChangeCar(shown, shownCar);

            // Held back while the cycle is still putting the old one away — see ChangeCar
            if (ReferenceEquals(studioCar, shownCar))
            {
                // Parts not chosen on this screen come from the owned car's build, or stock
                CarBuild owned = OwnedShownCar != null ? Garage.Data.Build(OwnedShownCar) : StockBuild;
                studioBuild.Car         = shownCar.Id;
                studioBuild.Paint       = menu.Paint;
                studioBuild.Underglow   = menu.Underglow;
                studioBuild.Finish      = menu.PaintFinish;
                studioBuild.Pattern     = menu.Pattern;
                studioBuild.Decal       = menu.Decal;
                studioBuild.Rim         = owned.Rim;
                studioBuild.Glow        = owned.Glow;
                studioBuild.Plate       = owned.Plate;
                studioBuild.Stance      = owned.Stance;

                studioWorn = (menu.Paint, (PaintFinish)menu.PaintFinish,
                              (CarPattern)menu.Pattern, (CarDecal)menu.Decal,
                              VehicleStyling.Accent(glow, accent), glowColour);
            }

            shown.Show(
                studioCar,
                studioWorn.Item1,
                studioWorn.Item2,
                studioWorn.Item3,
                studioWorn.Item4,
                studioWorn.Item5,
                studioBuild);
            // The arrival runs at most once per request, and the flag is cleared even when it was
            // not set.
            if (arriving)
                shown.Arrive();
            arriving = false;
            shown.Underglow(studioWorn.Item6);
            shown.Celebrate(StyleItem(menu.Focused));
            TintHall(shown, shownCar, glowColour);

            // The camera only moves when the focused row changes. A free angle the player set is
            // kept while the focus stays on the same row.
            if (menu.Focused != studioRow)
            {
                studioRow = menu.Focused;
                shown.LookFrom(ShotOf(studioRow));
            }

            StudioView().SetVisible(true);
            ShowSheet(shownCar, shown);
        }

        /// <summary>Puts the shown car away and brings the next one in behind it — at once when
        /// there is nothing to morph, otherwise when the morph reaches its swap point.</summary>
        private void ChangeCar(GaragePreview shown, VehicleEntry car)
        {
            // The first call adopts the car straight away, so opening the studio never morphs from
            // nothing.
            studioCar ??= car;
            if (ReferenceEquals(studioCar, car))
                return;

            // When no morph is running, start one toward the new car's hall colour. Morph may
            // decline, and then the swap happens at once.
            if (!shown.Morphing)
            {
                shown.Morph(HallPaint(car));

                // Nothing to morph — the new car takes over on the spot
                if (!shown.Morphing)
                    studioCar = car;
                return;
            }

            // The old one is gone and the new one comes in
            if (shown.SwapNow)
            {
                studioCar = car;
                PlayUi(ProceduralSounds.PowerRestored, 0.16f);
                return;
            }

            shown.Morph(HallPaint(car));
        }

        /// <summary>The colour of the car's chosen paint job — gold for a car with none, and cyan
        /// when that paint has no colour of its own.</summary>
        private Color HallPaint(VehicleEntry car)
        {
            return car.Paints is { Length: > 0 }
                ? PaintColour(car.Paints[Mathf.Min(menu.Paint, car.Paints.Length - 1)])
                    is var colour && colour != default ? colour : new Color(0f, 0.94f, 1f)
                : Gold;
        }

        /// <summary>Recolours the showroom around the shown car — its paint through the walls, and
        /// the underglow through the arch, or a hue next to the paint when there is none.</summary>
        private void TintHall(
            GaragePreview shown,
            VehicleEntry car,
            Color glow)
        {
            (string, int, Color) look = (car.Id, menu.Paint, glow);
            // The hall is only re-tinted when the car, paint or glow changes. An unset state, with
            // a null id, counts as the first tint.
            if (look.Equals(hallTinted))
                return;

            bool first       = hallTinted.Item1 == null;
            hallTinted       = look;
            Color paint      = HallPaint(car);
            Color.RGBToHSV(paint, out float sweep, out float saturation, out float v);

            // The arch uses the glow. Without a glow, a washed-out paint (saturation below 0.3)
            // gets a fixed pink, and any other paint gets its hue moved round by 0.14 at full
            // colour.
            Color arch = glow.a > 0f
                ? glow
                : saturation < 0.3f
                    ? new Color(1f, 0.16f, 0.52f)
                    : Color.HSVToRGB(Mathf.Repeat(sweep + 0.14f, 1f), 0.95f, 1f);

            shown.HallTint(paint, arch, glow);
            shown.HallName(car.Name.ToUpperInvariant());

            // Every change after the first pulses — softer when it is still the same car
            if (!first)
                shown.HallPulse(look.Item1 == carTinted ? 0.5f : 1f);
            carTinted = look.Item1;

            // Scales the paint so its brightest channel is 1. The floor of 0.01 avoids dividing by
            // zero on black.
            float peak = Mathf.Max(paint.maxColorComponent, 0.01f);
            StudioView().SetAccent(new Color(paint.r / peak, paint.g / peak, paint.b / peak));
        }

        /// <summary>Which angle a garage menu item is looked at from — the body, the rims and the
        /// brakes at the wheels, the plate, the engine and the performance pack at the tail, the
        /// pattern, the decal and the paint section from the side, the underglow, the glow, the
        /// stance, the handling and the lights low to the ground, the drop, the finale and the
        /// effects from above.</summary>
        private static GaragePreview.StudioAngle ShotOf(PauseMenu.Item item) => item switch
        {
            PauseMenu.Item.Body or PauseMenu.Item.Rims or PauseMenu.Item.Brakes =>
                GaragePreview.StudioAngle.Wheel,
            PauseMenu.Item.Plate or PauseMenu.Item.Engine or PauseMenu.Item.Performance =>
                GaragePreview.StudioAngle.Rear,
            PauseMenu.Item.Pattern or PauseMenu.Item.Decal or PauseMenu.Item.PaintGroup =>
                GaragePreview.StudioAngle.Side,
            PauseMenu.Item.Lights or PauseMenu.Item.Underglow or PauseMenu.Item.Glow or
            PauseMenu.Item.Stance or PauseMenu.Item.Handling => GaragePreview.StudioAngle.Low,
            PauseMenu.Item.Drop or PauseMenu.Item.Finale or PauseMenu.Item.Effects =>
                GaragePreview.StudioAngle.High,
            _ => GaragePreview.StudioAngle.Front,
        };

        /// <summary>Fills the studio's sheet with the shown car's class, facts, price or standing,
        /// the player's credits and level, and its four stat bars — rebuilt only when the car, the
        /// paint, the focused item, the angle, the input device, the progress or the language
        /// changed.</summary>
        private void ShowSheet(VehicleEntry car, GaragePreview shown)
        {
            PauseMenu.Item item = menu.Focused;
            // Packs the car, the paint, the focused item, the angle and the device into one key,
            // then adds the progress version. The multipliers only spread the parts apart. A
            // collision just skips one redraw, because the key is only compared for equality.
            long signature = ((((car.Id.GetHashCode() * 31L + menu.Paint) * 128 + (int)item)
                             * 8 + (int)shown.Angle) * 2 + (PlayerDevice.Pad ? 1 : 0)) * 997
                             + PlayerProgress.Version;

            // The language is part of it, so switching it redraws the sheet
            signature = signature * 31L + Loc.Version;

            if (signature == studioSheetKey)
                return;
            studioSheetKey = signature;

            bool owned = PlayerProgress.OwnsCar(car);

            GarageStudioViewController.Sheet sheet = studioSheet;
            GarageShop.CarPrices prices = GarageShop.PricesOf(car.Id);

            sheet.Kind = GarageStats.Kind(car);
            sheet.Name = car.Name.ToUpperInvariant();

            // The slot is only mentioned when a home garage exists and the car is in one of its
            // bays.
            int bay = GarageAtHome != null ? Garage.Data.BayOf(car.Id) : -1;
            sheet.Facts = GarageStats.Facts(car) + (bay >= 0 ? " · " + Loc.F("SLOT {0}", bay + 1) : "");

            // Owned, for sale, or locked — the tag says which
            string tag;
            if (!owned)
            {
                if (prices != null && prices.Price > 0)
                {
                    if (PlayerProgress.Level >= prices.UnlockLevel)
                    {
                        tag = Loc.F("{0:N0} CR", prices.Price);
                        sheet.Standing = GarageStudioViewController.Standing.ForSale;
                    }
                    else
                    {
                        tag = Loc.F("LEVEL {0}", prices.UnlockLevel);
                        sheet.Standing = GarageStudioViewController.Standing.Locked;
                    }
                }
                else
                {
                    tag = Loc.T("NOT FOR SALE");
                    sheet.Standing = GarageStudioViewController.Standing.Locked;
                }
            }
            else
            {
                tag = Loc.T("OWNED");
                sheet.Standing = GarageStudioViewController.Standing.Owned;
            }

            sheet.Tag = tag;

            sheet.Credits = Loc.F("{0:N0} CR", PlayerProgress.Credits);
            sheet.Level   = Loc.F("LEVEL {0}", PlayerProgress.Level)
                          + (PlayerProgress.SignedIn ? "" : " · " + Loc.T("OFFLINE"));

            VehicleLevels levels = owned ? PlayerProgress.LevelsOf(car.Id) : VehicleLevels.Stock;
            sheet.Levels = Loc.F(
                "ENGINE {0} · BRAKES {1} · HANDLING {2}",
                levels.Engine, levels.Brakes, levels.Handling);

            // On an upgrade row of an owned car, the gains show what the next level would add
            VehicleLevels upgraded = levels;
            // Gains are only previewed below the level cap of 10, and only on owned cars.
            if (owned && PauseMenu.IsUpgrade(item)
                      && levels[UpgradeOf(item)] < 10)
            {
                upgraded = levels.With(UpgradeOf(item), levels[UpgradeOf(item)] + 1);
            }

            // Four stat bars. Each gain is the difference between the upgraded share and the
            // current share.
            for (int i = 0; i < 4; i++)
            {
                GarageStats.Stat bar = (GarageStats.Stat)i;
                sheet.Shares[i] = GarageStats.Share(car, levels,   bar);
                sheet.Gains[i]  = GarageStats.Share(car, upgraded, bar) - sheet.Shares[i];
                sheet.Values[i] = GarageStats.Value(car, levels,   bar);
                sheet.GainWords[i] = GarageStats.Gain(car, levels, upgraded, bar);
            }

            sheet.Angle = (int)shown.Angle;
            sheet.Keys  = PlayerDevice.Pad
                ? $"RB {Loc.T("ANGLE")} · RS {Loc.T("TURN")} · TRIGGERS {Loc.T("ZOOM")}"
                : $"C {Loc.T("ANGLE")} · DRAG {Loc.T("TURN")} · WHEEL {Loc.T("ZOOM")}";
            StudioView().Show(sheet);
        }

        /// <summary>Shows the rows, the key hints and the strip in the studio view — the strip is
        /// rebuilt only when something it shows has changed.</summary>
        private void ShowBayRows(string note, string keys, bool asking)
        {
            GarageStudioViewController view = StudioView();

            // What the rows are — your bay's, or one dropdown's own — and where to come out.
            string heading = ScreenTitle(listScreen).Replace(" · ", "  ›  ");
            view.ShowRows(
                heading,
                listScreen != ListScreen.Garage,
                settingsNames,
                settingsValues,
                settingsIcons,
                settingsSteps,
                settingsFocus);

            view.ShowFoot(keys ?? BayKeys(), asking);

            string noteText = Loc.Upper(note);
            // The photo count is part of the key so that a tile photo that finishes loading after
            // the strip was drawn rebuilds the strip and shows up.
            long stripSignature =
                ((settingsLabelled * 64L + settingsFocus) * 997 + PlayerProgress.Version
                + (noteText?.GetHashCode() ?? 0)) * 97
                + (studio != null ? studio.PhotosTaken : 0);

            if (stripSignature == studioStripKey)
                return;
            studioStripKey = stripSignature;

            FillStrip();
            view.ShowStrip(bayStrip, noteText, asking);
        }

        private string BayKeys()
        {
            PauseMenu.Item item = menu.Focused;
            string ok   = PlayerDevice.Pad ? "A" : "ENTER";
            string back = PlayerDevice.Pad ? "B" : "ESC";

            // The key hints list, in order, change on stepping rows, then buy, open or select,
            // then back.
            return (Steps(item) ? "‹ › " + Loc.T("CHANGE") + "  ·  " : "")
                 + (OffersPurchase ? ok + " " + Loc.T("BUY") + "  ·  "
                      : PauseMenu.IsGroup(item) ? ok + " " + Loc.T("OPEN") + "  ·  "
                      : Steps(item) ? ""
                      : ok + " " + Loc.T("SELECT") + "  ·  ")
                 + back + " " + Loc.T("BACK");
        }

        /// <summary>The studio's camera keys — the angle, turning the car and zooming.</summary>
        private void StudioKeys(GaragePreview shown)
        {
            // Camera keys are ignored while the app is unfocused or the player is typing a name or
            // code.
            if (!Application.isFocused || TypingName || TypingCode)
                return;

            Keyboard keyboard = Keyboard.current;
            Gamepad pad = Gamepad.current;

            // C and the right shoulder step to the next angle, the left shoulder to the one before
            int cut = 0;
            if (keyboard != null && keyboard.cKey.wasPressedThisFrame)
                cut = 1;
            if (pad != null && pad.rightShoulder.wasPressedThisFrame)
                cut = 1;
            // When both shoulders are pressed in the same frame, the left shoulder wins.
            if (pad != null && pad.leftShoulder.wasPressedThisFrame)
                cut = -1;

            if (cut != 0)
            {
                shown.LookFrom(NextAngle(shown.Angle, cut));
                PlayUi(ProceduralSounds.UiMove, 0.35f);
            }

            if (pad == null)
                return;

            Vector2 spin = pad.rightStick.ReadValue();
            // A dead zone of 0.2 on the stick, since 0.04 is its square. Turning is scaled by
            // unscaled time, so it still works while the game is paused.
            if (spin.sqrMagnitude > 0.04f)
                shown.Turn(spin.x * 160f * Time.unscaledDeltaTime, -spin.y * 1.4f * Time.unscaledDeltaTime);

            float zoom = pad.rightTrigger.ReadValue() - pad.leftTrigger.ReadValue();
            // The triggers add up against each other, with a dead zone of 0.1.
            if (Mathf.Abs(zoom) > 0.1f)
                shown.Zoom(zoom * 4f * Time.unscaledDeltaTime);
        }

        /// <summary>Steps along the six fixed angles, wrapping round — a free view starts again at
        /// the front.</summary>
        private static GaragePreview.StudioAngle NextAngle(GaragePreview.StudioAngle from, int step)
        {
            if (from == GaragePreview.StudioAngle.Free)
                return GaragePreview.StudioAngle.Front;

            // Adding 6 keeps a step of -1 from Front non-negative before the modulo. This relies
            // on the six fixed angles being numbered 0 to 5.
            return (GaragePreview.StudioAngle)(((int)from + step + 6) % 6);
        }

        // ── Centered pill: CYVIRO // CYBER PURSUIT + MATCH + TIMER + FLAG ──
        private void DrawTopCenterRevAndSpeed(MatchSession session)
        {
            // Nothing is drawn until the local player's vehicle and motor exist.
            if (arena.Vehicles == null || arena.Vehicles.Count <= LocalPlayer) return;
            VehicleMotor motor = arena.Vehicles[LocalPlayer].Motor;
            if (motor == null) return;

            // Cyber hyperspeed streaks backing the HUD
            DrawHyperspeedStreaks();

            // ── Branding across the top, in neon cyan ──
            Shadowed(
                new Rect(0f, 6f, screenWidth, 14f),
                Loc.T("CYVIRO // CYBER PURSUIT"),
                logoSubStyle,
                NeonCyanGlow,
                0.82f,
                1f);

            // Centered wide pill panel
            float pillWidth = 480f;
            float pillLeft  = (screenWidth - pillWidth) * 0.5f;
            Rect pill = new Rect(pillLeft, 22f, pillWidth, 34f);
            Pill(pill, NeonCyan, 0.92f);

            // LEFT inside pill: match mode
            string modeLabel = session.Rules.Mode == GameMode.Teams
                ? Loc.T("MATCH: TEAMS")
                : Loc.T("MATCH: PURSUIT");
            Shadowed(new Rect(pillLeft + 10f, 30f, 120f, 18f), modeLabel, matchPillStyle, NeonCyanGlow, 1f, 1f);

            // CENTER inside pill: match timer & score
            int  remaining   = Mathf.CeilToInt((float)session.Remaining);
            string timeText;
            if (session.Phase == MatchPhase.SuddenDeath)      timeText = Loc.T("OVERTIME");
            else if (session.LiveFlag)                     timeText = Loc.T("LIVE FLAG");
            else                                           timeText = $"{remaining / 60:00}:{remaining % 60:00}";

            string scoreText;
            if (session.Rules.TeamPlay)
                scoreText = $"{session.TeamScore(0)} - {session.TeamScore(1)} · {timeText}";
            else
            {
                int playerScore = session.ScoreFor(LocalPlayer);
                scoreText = Loc.F("SCORE {0} · {1}", playerScore, timeText);
            }
            // The last 30 seconds and overtime are drawn in magenta.
            Color timeColor = session.Phase == MatchPhase.SuddenDeath || remaining <= 30 ? NeonMagenta : Color.white;
            Shadowed(new Rect(pillLeft + 130f, 29f, 210f, 20f), scoreText, telemetryVal, timeColor, 1f, 1f);

            // RIGHT inside pill: flag status
            string flagText;
            Color flagColor;
            // The flag text depends on who holds the flag: the local player, someone else, or
            // nobody.
            if (session.CarrierId.HasValue)
            {
                if (session.CarrierId.Value == LocalPlayer)
                {
                    flagText = Loc.T("DELIVER FLAG");
                    flagColor = NeonCyanGlow;
                }
                else
                {
                    flagText = Loc.T("⚠\uFE0F IN PURSUIT");
                    flagColor = NeonMagenta;
                }
            }
            else
            {
                flagText = Loc.T("RACE TO FLAG");
                flagColor = TokyoAmber;
            }
            Shadowed(new Rect(pillLeft + pillWidth - 135f, 30f, 125f, 18f), flagText, matchWarningStyle, flagColor, 1f, 1f);

            // Stunt / combat callouts under the bar
            DrawStuntAlerts(motor, (screenWidth - 260f) * 0.5f, 62f, 260f);
        }
    }
}
