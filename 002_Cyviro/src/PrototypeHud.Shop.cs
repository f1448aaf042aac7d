/*
 * Builds the detail line under each pause-menu row and runs the garage shop's buy flow for cars
 * and upgrade levels. A purchase moves through shopState. AskPurchase checks the last heard
 * progress record and either posts a refusal through ShopSays or sets Asking. ShopKeys then sends
 * select to Buy and any direction to CancelShop. Buy sets Buying and hands PlayerProgress a
 * callback, and Bought applies the reply and posts the outcome. ShopFoot reads that state to draw
 * the footer, and the last part puts the arena look's and contrast level's classes on UI panels.
 */
using System;
using Cyviro.Core;
using Cyviro.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace Cyviro
{
    public sealed partial class PrototypeHud : MonoBehaviour
    {
        /// <summary>
        /// The Start row's text depends on which list screen is open, and key hints are added only
        /// when no pad is in use. Rows with no case of their own go through a chain of helper
        /// lookups where the first non-null result wins.
        /// </summary>
        string RowDetail(PauseMenu.Item item)
        {
            switch (item)
            {
                case PauseMenu.Item.Start:
                    switch (listScreen)
                    {
                        case ListScreen.Race: return Loc.T("Against bots, right now, on the route below");
                        case ListScreen.Zombie: return Loc.T("Three minutes, your car, the dead in every street");
                        case ListScreen.Demolition: return Loc.T("Against bots, right now: wreck them first");
                        case ListScreen.Flag: return Loc.T("Against bots, right now: take the flag and keep it");
                        case ListScreen.Custom: return Loc.T("Against bots, with everything below as you set it");
                        default: return Loc.T("With these settings");
                    }
                case PauseMenu.Item.MapPick: return Loc.T("Any street on Earth: the match starts there");
                case PauseMenu.Item.Multiplayer: return Loc.T("Online, with whoever is playing now");
                case PauseMenu.Item.Private: return Loc.T("Host a game with a code, or join one");
                case PauseMenu.Item.Mode: return Loc.T("Which way this mode is played");
                case PauseMenu.Item.Route:
                    // RouteEnter's text follows the separator, so the row shows its meaning and
                    // its route on one line.
                    return Loc.T("The race's streets") + "  ·  " + RouteEnter();
                case PauseMenu.Item.Laps: return Loc.T("Times round the circuit");
                case PauseMenu.Item.Cars: return Loc.T("Cars in the match, bots included");
                case PauseMenu.Item.Place:
                    return Loc.T("‹ › the game's places") + "  ·  "
                        + Loc.F("{0}: anywhere on the map", PlayerDevice.Pad ? "A" : "Enter");
                case PauseMenu.Item.Vehicle: return Loc.T("Your car's class online, where every car is the game's own");
                case PauseMenu.Item.Drive: return DriveDetail();
                case PauseMenu.Item.Bay: return Loc.T("Your garage's slot whose car you drive and dress");
                case PauseMenu.Item.Decorate: return Loc.T("Your garage: its shell, its neon, its lights, what stands in it");
                case PauseMenu.Item.Paint: return Loc.T("Its colour");
                case PauseMenu.Item.Underglow: return StyleDetail(item, Loc.T("The light under your car"));
                case PauseMenu.Item.PaintFinish: return StyleDetail(item, Loc.T("How your paint takes the light"));
                case PauseMenu.Item.Pattern: return StyleDetail(item, Loc.T("Over the paint, in your underglow's colour"));
                case PauseMenu.Item.Decal: return StyleDetail(item, Loc.T("On the doors and the bonnet"));
                case PauseMenu.Item.Drop: return StyleDetail(item, Loc.T("Goes off over the drop zone when you deliver the flag"));
                case PauseMenu.Item.Finale: return StyleDetail(item, Loc.T("Goes off when you cross a race's finish line, or win a match"));
                case PauseMenu.Item.Look: return Loc.T("How the city looks: its colours, sky and lights");
                case PauseMenu.Item.Online: return Loc.T("Alone, online, or on this network");
                case PauseMenu.Item.Sound:
                    return Loc.T("All the sound together") + (PlayerDevice.Pad ? "" : "  ·  " + Loc.F("key {0}", "V"));
                case PauseMenu.Item.EffectsLevel: return Loc.T("Cars, hits, power-ups and the menus");
                case PauseMenu.Item.MusicLevel:
                    return Loc.T("The soundtrack") + (PlayerDevice.Pad ? "" : "  ·  " + Loc.F("key {0}", "K"));
                case PauseMenu.Item.AmbientLevel: return Loc.T("The city, the rain and the thunder");
                case PauseMenu.Item.Contrast: return Loc.T("The picture, the HUD's panels and its text, at any time");
                case PauseMenu.Item.Weather:
                    return Loc.T("Clear, rain or fog") + (PlayerDevice.Pad ? "" : "  ·  " + Loc.F("key {0}", "U"));
                case PauseMenu.Item.Traffic:
                    return Loc.T("The city's own cars on the streets") + (PlayerDevice.Pad ? "" : "  ·  " + Loc.F("key {0}", "T"));
                // The bot difficulty's integer value indexes BotLevelDetail, so that table's order
                // has to follow the difficulty values.
                case PauseMenu.Item.Difficulty: return Loc.T(BotLevelDetail[(int)BotDriver.Difficulty]);
                case PauseMenu.Item.Steer: return Loc.T("What steers your car");
                case PauseMenu.Item.Sensitivity: return Loc.T("How far the mouse turns the wheel");
                case PauseMenu.Item.Rumble: return Loc.T("The pad shakes on hits and bumps");
                case PauseMenu.Item.NewsRadio: return Loc.F("Synthwave's news crew reads the match out ({0})", "O");
                case PauseMenu.Item.Display: return Loc.T("Window or full screen");
                case PauseMenu.Item.View: return Loc.T("Where the camera sits");
                case PauseMenu.Item.Shake: return Loc.T("How hard the camera shakes on a hit");
                case PauseMenu.Item.AmbientOcclusion: return Loc.T("Soft dark where walls meet  ·  high costs more speed");
                case PauseMenu.Item.MotionBlur: return Loc.T("The street streaks past at speed and on a boost");
                case PauseMenu.Item.FrameRate: return Loc.T("Auto: the screen's rate if the game keeps up, else a steady 60  ·  fewer pixels in heavy spots");
                case PauseMenu.Item.Update: return Loc.T("A new version is ready");
                case PauseMenu.Item.Install: return Loc.T("Into Applications, where it updates itself");
                case PauseMenu.Item.Home:
                    return Loc.F("The street your garage stands on  ·  {0} picks another", "Enter");
                case PauseMenu.Item.GarageSize:
                    return Loc.F("A bigger garage holds more cars  ·  {0} moves in, and your street loads again", "Enter");
                case PauseMenu.Item.Licences: return Loc.T("Where the map data comes from, and its terms");
                case PauseMenu.Item.Account:
                    // The account row's hint follows the sign-in state, checked in order: browser
                    // open, linked, Steam, and anything else.
                    if (PlayerProgress.Now == PlayerProgress.State.InBrowser) return Loc.T("Choose it again to reopen the browser");
                    if (PlayerProgress.Now == PlayerProgress.State.Linked) return Loc.T("Your level is kept with your Unity account");
                    return PlayerProgress.Now == PlayerProgress.State.Steam
                        ? Loc.T("Link a Unity account too, to play on devices without Steam")
                        : Loc.T("A Unity account keeps your level on every device");
                case PauseMenu.Item.Quit: return Loc.T("Back to the desktop");
                default:
                    // Each helper is tried in turn. If none answers, the row gets an empty detail
                    // rather than null.
                    return DecorDetail(item) ?? GroupDetail(item) ?? UpgradeDetail(item)
                        ?? BetaDetail(item) ?? MineDetail(item) ?? VideoDetail(item) ?? LanguageDetail(item) ?? "";
            }
        }

        /// <summary>
        /// The value of a row as shown: the label with its fixed prefix removed, in upper case.
        /// </summary>
        public static string SettingValue(PauseMenu.Item item, string label)
        {
            // A null label becomes empty so the Replace calls below never run on null.
            label = label ?? "";
            // Every prefix is removed wherever it appears in the label, not only at its start. For
            // example, "Weather: Rain" becomes "Rain" and "Camera shake High" becomes "High"
            // before upper-casing.
            foreach (string prefix in new[] { "Garage: ", "Underglow: ", "Finish: ", "Pattern: ", "Decal: ", "Drop: ", "Finale: ",
                "Weather: ", "Traffic: ", "Bots: ", "Steer: ", "Display: ", "Camera: ", "Camera shake ", "Ambient occlusion ",
                "Motion blur ", "Frame rate: ", "Rumble ", "News radio " })
                label = label.Replace(prefix, "");
            // The Quit row shows no value at all.
            return item == PauseMenu.Item.Quit ? "" : Loc.Upper(label);
        }

        /// <summary>
        /// The range check comes first, so a Drive index outside the offered list counts as not
        /// owned instead of throwing.
        /// </summary>
        bool OwnsCarAt(int index) =>
            index >= 0 && index < offeredCars.Count && PlayerProgress.OwnsCar(offeredCars[index]);

        /// <summary>The id of the car the Drive list shows, if the player owns it.</summary>
        string OwnedShownCar => OwnsCarAt(menu.Drive) ? offeredCars[menu.Drive].Id : null;

        // The shop is open on the front menu's garage screen with its settings shown.
        bool ShopOpen => menu.Front && settingsOpen && IsGarageScreen(listScreen);

        /// <summary>
        /// Null when the Drive index falls outside the offered cars. Callers treat that as no car
        /// to sell.
        /// </summary>
        VehicleEntry ShownCar => menu.Drive >= 0 && menu.Drive < offeredCars.Count ? offeredCars[menu.Drive] : null;

        // Outside the shop, the Drive list steps past cars the player does not own.
        void PastUnowned(int direction)
        {
            // Inside the shop, unowned cars stay in the list so they can be bought.
            if (ShopOpen) return;
            // The loop stops once the Drive index lands on an owned car, or after one step per
            // offered car, so a list with no owned car cannot loop forever.
            for (int stop = 0; stop < offeredCars.Count && !OwnsCarAt(menu.Drive); stop++) menu.Change(direction);
        }

        // Lands the Drive list back on an owned car when it shows one that is not.
        void KeepOwnCar()
        {
            // An owned car is left where it is. Otherwise OfferCars sets the list again.
            if (OwnsCarAt(menu.Drive)) return;
            OfferCars();
        }

        /// <summary>
        /// The row's position in UpgradeRows is cast to Upgrade, and later to GarageShop.Part, so
        /// all three must keep the same order. A row missing from the array gives -1.
        /// </summary>
        static Upgrade UpgradeOf(PauseMenu.Item row) =>
            (Upgrade)Array.IndexOf(PauseMenu.UpgradeRows, row);

        /// <summary>
        /// True for the Drive row showing an unowned car, or for an upgrade row once the shown car
        /// is owned, and only while the shop is open.
        /// </summary>
        bool OffersPurchase => ShopOpen && ((menu.Focused == PauseMenu.Item.Drive && ShownCar != null
            && !OwnsCarAt(menu.Drive)) || (PauseMenu.IsUpgrade(menu.Focused) && OwnsCarAt(menu.Drive)));

        void AskPurchase(PauseMenu.Item row)
        {
            var car = ShownCar;
            if (!ShopOpen || car == null) return;
            // Eligibility is checked locally against the last progress record heard, before
            // anything is sent.
            var record = PlayerProgress.LastHeard();
            GarageShop.Answer answer;
            // A car with no price entry is priced at 0.
            if (row == PauseMenu.Item.Drive) { answer = GarageShop.CanBuyCar(record, car.Id); shopPrice = GarageShop.PricesOf(car.Id)?.Price ?? 0; }
            else
            {
                var part = (GarageShop.Part)UpgradeOf(row);
                // The level asked for is the stored level plus one. For example, a stored engine
                // level of 3 asks about level 4.
                shopLevel = GarageShop.LevelOf(record, car.Id, part) + 1;
                answer = GarageShop.CanUpgrade(record, car.Id, part, shopLevel);
                shopPrice = GarageShop.UpgradePrice(car.Id, part, shopLevel);
            }
            // The car alongside becomes this one before the question, so the yes/no later
            // answers about it whatever has since been moved in the menu.
            (shopCar, shopRow) = (car, row);
            // A refusal is shown straight away. Signed out, the shop cannot be reached. Otherwise
            // the question is raised and the select sound plays.
            if (answer != GarageShop.Answer.Bought) ShopSays(Words(answer, record));
            else if (!PlayerProgress.SignedIn) ShopSays(Loc.T("Offline: the shop is on Unity's servers. Sign in from Settings · Account"));
            else { shopState = ShopState.Asking; PlayUi(ProceduralSounds.UiSelect, PopupStack); }
            menu.Touch();
        }

        // While the question is up, select buys and any direction cancels; nothing else
        // gets through.
        bool ShopKeys(int vertical, int horizontal, bool select)
        {
            // While a purchase is in flight, every key is swallowed until the reply comes.
            if (shopState == ShopState.Buying) return true;
            // Returning false lets the normal menu handling take the keys.
            if (shopState != ShopState.Asking) return false;
            if (select) Buy();
            else if (vertical != 0 || horizontal != 0) CancelShop();
            return true;
        }

        /// <summary>
        /// Returns whether a question was dismissed, so the caller knows whether the key was used.
        /// Only the Asking state can be cancelled.
        /// </summary>
        bool CancelShop()
        {
            if (shopState != ShopState.Asking) return false;
            shopState = ShopState.None;
            PlayUi(ProceduralSounds.UiBack, 0.5f);
            menu.Touch();
            return true;
        }

        void Buy()
        {
            // Buying is set before the request so ShopKeys blocks input while it is pending.
            shopState = ShopState.Buying;
            PlayUi(ProceduralSounds.UiConfirm, 0.7f);
            // The fields are copied to locals so the callback reports on what was bought, even if
            // the fields change before the reply.
            var car = shopCar;
            var row = shopRow;
            var level = shopLevel;
            // A car goes through BuyCar. An upgrade row goes through BuyUpgrade with the level
            // captured when asked.
            if (row == PauseMenu.Item.Drive)
                PlayerProgress.BuyCar(car.Id, answer => Bought(answer, car, row, level));
            else
                PlayerProgress.BuyUpgrade(car.Id, UpgradeOf(row), level, answer => Bought(answer, car, row, level));
            menu.Touch();
        }

        /// <summary>
        /// Applies the shop's reply. A null answer means no reply arrived.
        /// </summary>
        void Bought(GarageShop.Answer? answer, VehicleEntry car, PauseMenu.Item row, int level)
        {
            // The answer may come once the menu is closed and this hud no longer exists.
            if (this == null) return;
            // Cleared first. Each branch below then sets Said through ShopSays.
            shopState = ShopState.None;
            // A null answer means the shop never replied; a non-null answer other than Bought is
            // a refusal and is worded like one from AskPurchase.
            if (answer == GarageShop.Answer.Bought)
            {
                if (row == PauseMenu.Item.Drive)
                {
                    // The new car joins the garage data before the showroom is rebuilt, so the
                    // rebuilt list sees it as owned.
                    Garage.Data.Add(car.Id);
                    // The chosen paint is kept only if the Drive list still shows this car.
                    // Otherwise paint index 0 is saved.
                    VehicleChoice.Save(car.Id, menu.Drive < offeredCars.Count && offeredCars[menu.Drive] == car ? menu.Paint : 0);
                    // The showroom is reloaded and offered again so the list reflects the new
                    // ownership.
                    offeredCars = VehicleChoice.Showroom();
                    OfferCars();
                    WearOwnStyling();
                    ShopSays(Loc.F("{0} is yours", car.Name));
                    SteamAchievements.Unlock("NEW_CAR");
                }
                else
                {
                    // VehicleChoice is told of the upgrade only when the upgraded car is the one
                    // currently chosen.
                    if (car.Id == VehicleChoice.Id) VehicleChoice.Upgraded();
                    // Any upgrade row that is neither Engine nor Brakes is worded as Handling.
                    ShopSays(row == PauseMenu.Item.Engine ? Loc.F("Engine level {0} fitted", level)
                        : row == PauseMenu.Item.Brakes ? Loc.F("Brakes level {0} fitted", level)
                        : Loc.F("Handling level {0} fitted", level));
                    SteamAchievements.Unlock("FIRST_UPGRADE");
                }
                PlayUi(ProceduralSounds.UiConfirm, 0.9f);
            }
            else if (answer != null) ShopSays(Words(answer.Value, PlayerProgress.LastHeard()));
            else ShopSays(Loc.F("No answer from the shop: {0}", PlayerProgress.Problem ?? Loc.T("try again")));
            menu.Touch();
        }

        void ShopSays(string words)
        {
            // Said is timed from unscaled time, so the message still expires while the game is
            // paused. ShopFoot clears it after ShopSaysFor.
            shopState = ShopState.Said;
            shopWords = words;
            shopSaidAt = Time.unscaledTime;
        }

        string Words(GarageShop.Answer answer, ProgressRecord record)
        {
            switch (answer)
            {
                // The shortfall uses the price stored by AskPurchase. For example, a 1,500 CR car
                // with 1,200 credits reads "300 CR more".
                case GarageShop.Answer.NotEnoughCredits: return Loc.F("Not enough credits: {0:N0} CR more", shopPrice - record.Credits);
                // The unlock level falls back to 1 when the car has no price entry.
                case GarageShop.Answer.TooEarly: return Loc.F("Sold from level {0}", GarageShop.PricesOf(shopCar?.Id)?.UnlockLevel ?? 1);
                case GarageShop.Answer.NotForSale: return Loc.T("Not for sale: this one is won, not bought");
                case GarageShop.Answer.AlreadyOwned: return Loc.T("It is yours already");
                case GarageShop.Answer.NotOwned: return Loc.T("Buy the car first, then its upgrades");
                // When shopLevel is above 10, the stored level was already 10, so there is nothing
                // left to buy. Any other NotNextLevel means a level was skipped.
                case GarageShop.Answer.NotNextLevel: return shopLevel > 10 ? Loc.T("Fully upgraded") : Loc.T("One level at a time");
                default: return Loc.T("The shop does not sell it");
            }
        }

        // The garage pane's footer: the question while it is up, then the shop's answer
        // for a while.
        (string, string) ShopFoot(bool pad)
        {
            // The Said message expires here, when the footer is read, rather than on a timer.
            if (shopState == ShopState.Said && Time.unscaledTime - shopSaidAt > ShopSaysFor) shopState = ShopState.None;
            switch (shopState)
            {
                case ShopState.Asking:
                    // The question names the car for the Drive row, or the part and the level
                    // being asked about.
                    var name = shopRow == PauseMenu.Item.Drive ? shopCar.Name
                        : shopRow == PauseMenu.Item.Engine ? Loc.F("engine level {0}", shopLevel)
                        : shopRow == PauseMenu.Item.Brakes ? Loc.F("brakes level {0}", shopLevel) : Loc.F("handling level {0}", shopLevel);
                    // What the player keeps, from current credits. For example, 5,000 credits and
                    // a 1,500 price leave 3,500.
                    var left = PlayerProgress.Credits - shopPrice;
                    var keys = pad ? "A" : "ENTER";
                    var nokeys = pad ? "B" : "ESC";
                    // The first item is the question and the second is the key hint line.
                    return (Loc.F("Buy {0} for {1:N0} CR? You keep {2:N0}.", name, shopPrice, left),
                        keys + " " + Loc.T("BUY") + "  ·  " + nokeys + " " + Loc.T("NOT NOW"));
                case ShopState.Buying: return (Loc.T("Buying…"), "");
                case ShopState.Said: return (shopWords, null);
                default: return (null, null);
            }
        }

        bool ShopAsking => shopState == ShopState.Asking;

        // The Drive list's buy row, whether the car alongside is bought or sold.
        string DriveDetail()
        {
            var car = ShownCar;
            // The checks run in order: no car or an owned car, no price, level lock, shop closed,
            // then the price itself.
            if (car == null || OwnsCarAt(menu.Drive)) return Loc.T("The car you drive against bots");
            var prices = GarageShop.PricesOf(car.Id);
            // A missing price entry, or a price of zero or less, means the car cannot be bought.
            if (prices == null || prices.Price <= 0) return Loc.T("Not for sale: won, not bought");
            if (PlayerProgress.Level < prices.UnlockLevel) return Loc.F("Sold from level {0}", prices.UnlockLevel);
            if (!ShopOpen) return Loc.T("For sale in the main menu's Garage");
            return Loc.F("For sale · {0:N0} CR · {1} buys it", prices.Price, PlayerDevice.Pad ? "A" : "Enter");
        }

        // A level row's value: its level out of the highest.
        string UpgradeValue(PauseMenu.Item row)
        {
            // An unowned or missing car shows stock levels rather than any stored ones.
            var levels = OwnsCarAt(menu.Drive) ? PlayerProgress.LevelsOf(ShownCar?.Id) : VehicleLevels.Stock;
            // 10 is the highest level, the same limit used by Words and UpgradeDetail.
            return Loc.F("Lv {0} / {1}", levels[UpgradeOf(row)], 10);
        }

        // The row's detail: what the next level buys on the car alongside, bought or not.
        string UpgradeDetail(PauseMenu.Item row)
        {
            // Null for rows that are not upgrades lets RowDetail's chain go on. The empty string
            // for no car ends it.
            if (!PauseMenu.IsUpgrade(row)) return null;
            var car = ShownCar;
            if (car == null) return "";
            if (!OwnsCarAt(menu.Drive)) return Loc.T("Buy the car first, then its upgrades");
            // For example, a stored handling level of 10 gives 11 here, which reads as fully
            // upgraded.
            var next = PlayerProgress.LevelsOf(car.Id)[UpgradeOf(row)] + 1;
            if (next > 10) return Loc.T("Fully upgraded");
            var price = GarageShop.UpgradePrice(car.Id, (GarageShop.Part)UpgradeOf(row), next);
            var words = row == PauseMenu.Item.Brakes ? Loc.T("more stopping")
                : row == PauseMenu.Item.Engine ? Loc.T("more torque and top speed") : Loc.T("more lock and grip");
            // Outside the shop, only the pointer to the Garage is shown, not the computed price.
            if (!ShopOpen) return Loc.T("Upgrades are sold in the main menu's Garage");
            return Loc.F("Level {0}: {1} · {2:N0} CR · {3} buys it · not online yet", next, words, price,
                PlayerDevice.Pad ? "A" : "Enter");
        }

        // The icon row by row, so a row and what it buys stay one symbol.
        static string UpgradeIcon(PauseMenu.Item row) =>
            row == PauseMenu.Item.Engine ? "settings"
            : row == PauseMenu.Item.Brakes ? "activity"
            : row == PauseMenu.Item.Handling ? "steering-wheel"
            : null;

        // The Drive list's state line: what the car alongside is, and where it stands.
        string PerformanceValue()
        {
            var levels = OwnsCarAt(menu.Drive) ? PlayerProgress.LevelsOf(ShownCar?.Id) : VehicleLevels.Stock;
            // Vehicle 1 is Muscle, 2 is Interceptor, and any other value is Tuner.
            var kind = menu.Vehicle == 1 ? Loc.T("Muscle") : menu.Vehicle == 2 ? Loc.T("Interceptor") : Loc.T("Tuner");
            // For example, "Tuner · 3·1·2" means engine 3, brakes 1 and handling 2.
            return $"{kind} · {levels.Engine}·{levels.Brakes}·{levels.Handling}";
        }

        /// <summary>Put the look's classes on a panel's children and remember which it was.</summary>
        public void Theme(VisualElement root)
        {
            // Nothing happens without a root, an arena or a look.
            if (root == null || arena == null || arena.Look == null) return;
            // The class is "look-" plus the look asset's name in lower case.
            var look = "look-" + arena.Look.name.ToLowerInvariant();
            foreach (var child in root.Children()) child.AddToClassList(look);
            // The root is recorded in themed, and the contrast classes are applied straight away.
            themed.Add(root);
            ContrastOn(root);
        }

        static void ContrastOn(VisualElement root)
        {
            foreach (var child in root.Children())
            {
                // At most one contrast class is on at a time. Level 0 clears both.
                child.EnableInClassList("contrast-1", ContrastLevel.Now == 1);
                child.EnableInClassList("contrast-2", ContrastLevel.Now == 2);
            }
        }

        /// <summary>
        /// Without a look, the HUD falls back to a faint white edge, a white accent and clear caps.
        /// </summary>
        Color Edge => arena.Look != null ? arena.Look.HudEdge : new Color(1f, 1f, 1f, 0.16f);
        Color Accent => arena.Look != null ? arena.Look.HudAccent : Color.white;
        Color Caps => arena.Look != null ? arena.Look.HudCaps : Color.clear;
    }
}
