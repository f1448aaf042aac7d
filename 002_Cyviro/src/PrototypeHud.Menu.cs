using System;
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
        void DrawPowerUpStack(MatchSession session)
        {
            if (arena.Pickups == null) return;
            var left = 24f;
            var top = screenHeight - 96f - 20f;
            var held = session.HeldPowerUp(LocalPlayer);
            // Null when the local slot has no vehicle yet, as when spectating or between rosters;
            // the OFFLINE branch below covers that case.
            var mine = arena.Vehicles != null && arena.Vehicles.Count > LocalPlayer ? arena.Vehicles[LocalPlayer] : null;
            var mod = mine != null ? mine.Overdrive : null;
            var pad = PlayerDevice.Pad;

            // ---- left: the gadget in the hand — Q fires it ----
            var card = new Rect(left, top, 96f, 96f);
            // The card text takes the held gadget's catalog color, and falls back to cyan when
            // nothing is held or the pickup has no catalog entry.
            var heldColor = (held != null ? arena.EntryFor(held) : null) is { } hold ? hold.Color : NeonCyan;
            if (powerupHexCyan != null) { GUI.color = held != null ? Color.white : new Color(1f, 1f, 1f, FlashSeconds); GUI.DrawTexture(card, powerupHexCyan); GUI.color = Color.white; }
            else Panel(card, NeonCyan);
            Shadowed(new Rect(left + 10f, top + 8f, 76f, 14f), Loc.T("GADGET"), telemetrySub, NeonCyan, 0.9f);
            if (held != null)
            {
                // The name is rebuilt only when the held id's hash changes, so a gadget kept for
                // many frames costs one localized lookup rather than one per frame.
                if (heldPowerUpLine.Stale(held.Id.GetHashCode())) heldPowerUpLine.Set(PowerUpName(held.Id));
                Shadowed(new Rect(left + 6f, top + 32f, 84f, 22f), heldPowerUpLine.Text, telemetryVal, heldColor);
                var ready = new Rect(left + 12f, top + 96f - 28f, 72f, 18f);
                MicroPill(ready, NeonCyanGlow, 0.95f);
                Shadowed(ready, pad ? Loc.T("READY [B]") : Loc.T("READY [E]"), telemetrySub, Color.white);
            }
            else
            {
                // Nothing in the hand: say so, and keep the button in view — the slot is where it
                // will be the moment a pickup lands.
                Shadowed(new Rect(left + 6f, top + 32f, 84f, 20f), Loc.T("EMPTY"), telemetryLabel, CyberMuted, 0.65f, 1f);
                var ready = new Rect(left + 12f, top + 96f - 28f, 72f, 18f);
                MicroPill(ready, default, 0.5f);
                Shadowed(ready, Loc.T("NO ITEM"), telemetrySub, CyberSub, 0.65f);
            }

            // ---- right: the overdrive — the ability and its charge ----
            var modLeft = left + 96f + 8f;
            var modCard = new Rect(modLeft, top, 96f, 96f);
            // The art is drawn at full strength only while the overdrive is running or charged.
            // Charge is compared to 0.99 rather than 1 so a value that settles just under full
            // still reads as ready.
            if (powerupHexMagenta != null) { GUI.color = mod != null && (mod.Active || mod.Charge >= 0.99f) ? Color.white : new Color(1f, 1f, 1f, 0.55f); GUI.DrawTexture(modCard, powerupHexMagenta); GUI.color = Color.white; }
            else Panel(modCard, NeonMagenta);
            Shadowed(new Rect(modLeft + 10f, top + 8f, 76f, 14f), Loc.T("OVERDRIVE"), telemetrySub, NeonMagenta, 0.9f);
            if (mod != null)
            {
                var name = mod.AbilityName;
                // The cache key mixes the ability name's hash with the active flag, so turning the
                // overdrive on or off forces a rebuild even when the name stays the same.
                var modKey = (name != null ? name.GetHashCode() : 0) + (mod.Active ? 1 : 0);
                if (overdriveLine.Stale(modKey)) overdriveLine.Set(string.IsNullOrEmpty(name) ? Loc.T("PULSE") : Loc.Upper(name));
                Shadowed(new Rect(modLeft + 6f, top + 32f, 84f, 22f), overdriveLine.Text, telemetryVal, NeonMagentaGlow);
                var btn = new Rect(modLeft + 12f, top + 96f - 28f, 72f, 18f);
                if (mod.Active)
                {
                    // The seconds are rounded up, so 0.2 s left shows "1s" and the readout never
                    // reads 0 while the overdrive is still active.
                    var s = Mathf.CeilToInt(mod.TimeRemaining);
                    MicroPill(btn, NeonMagentaGlow, 1f);
                    Shadowed(btn, Loc.F("ACTIVE {0}s", s), telemetrySub, Color.white);
                }
                else if (mod.Charge >= 0.99f)
                {
                    // The alpha swings between 0.5 and 1.0, about 2.5 times a second, to draw the
                    // eye to a ready overdrive.
                    var pulse = Mathf.Sin(Time.time * 16f) * 0.25f + 0.75f;
                    MicroPill(btn, NeonMagentaGlow, pulse);
                    Shadowed(btn, pad ? Loc.T("READY [RT]") : Loc.T("READY [F]"), telemetrySub, Color.white);
                }
                else
                {
                    // Charge is taken as a fraction from 0 to 1, so 0.437 shows as "44%".
                    var pct = Mathf.RoundToInt(mod.Charge * 100f);
                    MicroPill(btn, default, PopupStack);
                    Shadowed(btn, string.Format("{0}%", pct), telemetrySub, NeonMagenta, 0.85f);
                }
            }
            else
            {
                // No vehicle for you (spectating, or the round is between rosters): say that
                // outright — don't park a "0%" button that can never fill.
                Shadowed(new Rect(modLeft + 6f, top + 32f, 84f, 20f), Loc.T("OFFLINE"), telemetryLabel, CyberMuted, 0.65f, 1f);
            }

            // ---- any debuff on you, stacked above ----
            var effects = session.ActiveEffects(LocalPlayer);
            // Debuff pills start 32 above the cards and climb 30 for each one shown, so a third
            // pill sits at top - 92.
            var y = top - 32f;
            for (var i = 0; i < effects.Count; i++)
            {
                var fx = effects[i];
                // The carrier marker and neutral effects are not debuffs. They are skipped without
                // moving y, so no gap is left in the stack.
                if (ReferenceEquals(fx.Definition, session.Rules.CarrierEffect) || fx.Definition.Neutral) continue;
                var left2 = Mathf.CeilToInt((float)fx.Remaining(session.Elapsed));
                // A spin-out isn't a "power-up" — say what actually happened to you, by the
                // effect's tags.
                var label = (fx.Definition.Tags & PowerUpDefinition.IncapacitatedTag) != 0 ? Loc.T("SHUT DOWN")
                    : (fx.Definition.Tags & PowerUpDefinition.SpunOutTag) != 0 ? Loc.T("SPUN OUT")
                    : PowerUpName(fx.Definition.Id);
                var pill = new Rect(left, y, 200f, 26f);
                // Shutdowns and spin-outs are painted magenta so they stand apart from ordinary
                // effects, which stay cyan.
                var color = (fx.Definition.Tags & (PowerUpDefinition.IncapacitatedTag | PowerUpDefinition.SpunOutTag)) != 0 ? NeonMagenta : NeonCyan;
                Pill(pill, color);
                Shadowed(new Rect(pill.x + 10f, pill.y + 4f, pill.width - ThreatRange, 16f), label, telemetryLabel, color, 0.95f);
                Shadowed(new Rect(pill.xMax - 40f, pill.y + 4f, 34f, 16f), string.Format("{0}s", left2), telemetryVal, Color.white, 0.95f);
                y -= 30f;
            }
        }

        /// <summary>Seats in the quick-match room for a mode — so a full room is that many, no fewer.</summary>
        static int QuickMatchSeats(GameMode mode) => NetSession.SeatsFor(mode);

        /// <summary>What a mode is played in, for a sentence — "racing" is not "capture the flag".</summary>
        static string ModeInWords(GameMode mode) => mode switch
        {
            GameMode.LastCarRunning    => Loc.T("last car running"),
            GameMode.Wreck   => Loc.T("demolition"),
            GameMode.Teams    => Loc.T("flag capture · teams"),
            _                => Loc.T("flag capture"),
        };

        /// <summary>Play now with online players: ask for a quick match in this mode (leaving a room
        /// for another mode), then open the room's seats. An empty seat becomes a bot once the wait
        /// runs out.</summary>
        internal void OpenQuickMatch()
        {
            // Play-now is the online door — in a mode with nobody online it has nothing to start
            // (the card says so; this second check keeps the rule in one place).
            if (!MatchRules.PlaysOnline(menu.Mode))
            {
                // This is a refusal click only. No room is asked for and the screen is not
                // changed.
                PlayUi(ProceduralSounds.UiBack, FlashSeconds);
                return;
            }
            // The place card rebuilds the quick match to match.
            if (menu.PlaceChanged)
            {
                // The override is cleared so the newly picked catalog place is used, not a
                // previously built one.
                arena.Catalog.Select(menu.Place);
                PrototypeArena.CustomArenaOverride = null;
            }
            PrototypeArena.ChooseMode(menu.Mode);
            // A quick match goes *this* mode. If a room for another mode is open, leave it.
            var cur = NetSession.Current;
            // A new request goes out only when there is no quick room, or the open one is for a
            // different mode. An open room in the same mode is reopened instead of being requested
            // again.
            if (cur == null || cur.QuickSeats == 0 || cur.QuickMode != menu.Mode)
            {
                cur?.Leave();
                NetSession.Notice = null;
                // The day's place travels with this request, else the chosen place's title.
                var day = DayPlaceEntry(DayPlaces.Today);
                if (day != null) ArenaCatalog.SessionChoice = day.Label;
                // The wait is drawn between 2 and 4 seconds, so clients asking at the same moment
                // do not all time out together.
                NetSession.QuickMatch(menu.Mode, day != null ? day.Title : ChosenPlaceTitle(), TimeSpan.FromSeconds(2.0 + 2.0 * patience.NextDouble()), open: true);
            }
            menu.SelectOnline(1);
            onlineWas = 1;
            quickFrom = listScreen;
            // Focus starts on the first seat. The player's own seat is counted in quickFilled, so
            // an arrival announces only someone else.
            quickFocus = 0;   // fresh: nobody in yet, so no one to adopt
            quickFilled = 1;  // the seat the player brought — anyone *else* arriving is news
            OpenSettings(PauseMenu.Item.Multiplayer, ListScreen.Quick);
        }

        /// <summary>Step back out, into the room before it</summary>
        void LeaveQuickMatch()
        {
            PlayAlone();   // leaves the room, falls back to the panel: one door in, one door out
            NetSession.Notice = null;
            PlayUi(ProceduralSounds.UiBack, 0.5f);   // the exit click, wherever leaving is picked from
            listScreen = quickFrom;
            // "Back" on the room list lands on the Multiplayer row it opened from, like a list does.
            settingsLabelled = -1;
            CollectSettingsRows();
            // The row is found again after the rows are rebuilt. If the Multiplayer row is
            // missing, FindIndex gives -1 and the Max turns that into row 0.
            settingsFocus = Mathf.Max(0, settingsRows.FindIndex(r => menu.Items[r] == PauseMenu.Item.Multiplayer));
        }

        /// <summary>Rows on the room screen: every seat, then LEAVE</summary>
        int QuickRows => QuickRoomSeats() + 1;

        /// <summary>Seats the room has: what the game said when it asked, else the seats it would ask for</summary>
        int QuickRoomSeats()
        {
            var net = NetSession.Current;
            // The seat count the server reported wins. Until it arrives, the mode's default is
            // used so the layout does not jump.
            return net != null && net.QuickSeats > 0 ? net.QuickSeats : QuickMatchSeats(menu.Mode);
        }

        /// <summary>↑/↓ among the seats and LEAVE (the wrap; confirm clicks the row)</summary>
        void NavigateQuick(int vertical, bool select)
        {
            if (vertical != 0)
            {
                // Adding QuickRows - 1 steps up by one without going negative, so moving up from
                // row 0 wraps to LEAVE.
                quickFocus = (quickFocus + (vertical > 0 ? 1 : QuickRows - 1)) % QuickRows;
                PlayUi(ProceduralSounds.UiMove, 0.4f);
            }
            if (select) QuickClick(quickFocus);
        }

        /// <summary>One seat or LEAVE. A seat is only a card; LEAVE is the exit click and the panel.</summary>
        void QuickClick(int row)
        {
            // Seat rows do nothing when chosen. Only the last row acts.
            if (row == QuickRows - 1) LeaveQuickMatch();
        }

        void RefreshQuickView()
        {
            var net = NetSession.Current;
            // When the room is gone, the view drops back to the screen it came from and marks the
            // settings labels for a rebuild.
            if (net == null || net.QuickSeats == 0) { listScreen = quickFrom; settingsLabelled = -1; return; }
            var seats = net.QuickSeats;
            var seated = net.Seated;
            // The host always sits in seat 0. A client uses the slot the session gave it.
            var me = net.Hosts ? 0 : net.QuickSlot;
            // How many of them have an answer now — more one frame than the last is a name,
            // and a name is news.
            var filled = 0;
            // The player's own seat always counts as filled, even before the server echoes the
            // name.
            for (var i = 0; i < seats; i++) if (i == me || (i < seated.Count && seated[i].Length > 0)) filled++;
            if (filled > quickFilled)
            {
                // Focus moves to the highest-numbered filled seat of someone else, which is taken
                // as the newest arrival.
                for (var i = seats - 1; i >= 0; i--)
                    if (i != me && i < seated.Count && seated[i].Length > 0) { quickFocus = i; break; }
                PlayUi(ProceduralSounds.UiConfirm, 0.7f);
            }
            quickFilled = filled;
            // The countdown to the bots, and to the start once the room is full.
            var bots = net.BotsIn;
            var starts = net.StartsIn;
            // The searching last word animates: three dots stepping by the half second — a room
            // that's visibly trying, not one that froze.
            var beat = (int)(Time.unscaledTime * 2f) % 3;
            // The key holds everything that changes the text, including the dot beat and the
            // language version. Rows are rebuilt only when one of these changes.
            var key = (filled, seats, beat, Mathf.CeilToInt(bots), Mathf.CeilToInt(starts), net.Connecting, quickFocus, NetSession.Notice, Loc.Version);
            // The row-count check forces a rebuild if the lists were cleared or the seat count
            // changed without a change to the key.
            if (key.Equals(quickKey) && quickNames.Count == seats + 1) {
                // Same state: the rows repaint as they are.
                settingsViewController.Refresh(quickNames, quickValues, quickFocus, PlayerDevice.Pad, quickNote, rowIcons: quickIcons);
                return;
            }
            quickKey = key;
            var dots = new string('.', 1 + beat);
            quickNames.Clear(); quickValues.Clear(); quickIcons.Clear();
            for (var i = 0; i < seats; i++)
            {
                var name = i < seated.Count ? seated[i] : "";
                if (i == me) name = PlayerName.Current; // by name, wherever it was set — the label speaks
                var taken = name.Length > 0;
                quickNames.Add(taken ? name.ToUpperInvariant() : Loc.T("SEARCHING") + dots);
                quickIcons.Add(taken ? "user" : "search");
                quickValues.Add(i == me ? Loc.T("YOU")
                    : taken ? (i == 0 ? Loc.T("HOST · IN") : Loc.T("IN"))
                    : net.Connecting ? Loc.T("OPEN SEAT")
                    : bots >= 0f ? Loc.F("A BOT IN {0} S", Mathf.CeilToInt(bots))
                    : Loc.T("OPEN SEAT"));
            }
            quickNames.Add(Loc.T("LEAVE")); quickIcons.Add("logout"); quickValues.Add(Loc.T("BACK TO THE PANEL"));
            // The clamp is needed because a room that shrank can leave focus past the last row.
            quickFocus = Mathf.Clamp(quickFocus, 0, QuickRows - 1);
            // The room's own notice first, else what the room is doing now.
            quickNote = NetSession.Notice ?? (net.Connecting ? Loc.F("Finding a {0} room online", ModeInWords(net.QuickMode)) + dots
                : starts >= 0f ? Loc.F("Full: starting in {0}", Mathf.CeilToInt(starts))
                : bots >= 0f ? Loc.F("{0} of {1} in · bots take the empty seats in {2}:{3:00}", filled, seats, Mathf.FloorToInt(bots / 60f), Mathf.FloorToInt(bots % 60f))
                : Loc.F("{0} of {1} in · waiting for the room", filled, seats) + dots);
            settingsViewController.Refresh(
                quickNames, quickValues, quickFocus, PlayerDevice.Pad, quickNote,
                rowIcons: quickIcons);
        }
    }
}
