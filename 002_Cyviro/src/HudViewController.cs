/*
 * Drives the game's UI Toolkit HUD from a single root element: Initialize loads the layout, panel
 * settings and stylesheets, then looks up every named element once and keeps them in fields.
 * UpdateTelemetry is the per-tick entry point that reads the match session and the player's
 * vehicle and pushes speed, timer, scores, objective, ability ring, gadget slot, Seeker warning
 * and standings into those elements. Most readouts keep the last value they wrote and only touch
 * an element when that value changes, which keeps layout work down. Other game code calls the Show
 * methods directly for callouts, briefings, the kill feed, pickups and news.
 */
using System.Collections.Generic;
using
Cyviro.Core;
using
UnityEngine;
using
UnityEngine.UIElements;
using
UnityEngine.UIElements.Experimental;

namespace
Cyviro
{
    /// <summary>
    /// Handles the UIToolkit rendering of the game HUD, including speedometers, minimap, telemetries and callouts.
    /// </summary>
    public sealed class HudViewController : MonoBehaviour
    {
        // --- MATCH RULE BRIEFING & KEYS ---
        VisualElement briefing;
        VisualElement briefingLines;
        Label briefingKicker;
        Label briefingTitle;
        string briefingShown;

        VisualElement ballKeys;
        (string, string)[] ballKeysShown;

        VisualElement newsTicker;
        Label newsHeadline;

        void BindBriefing()
        {
            // Any of these names can be absent from the layout; ShowBriefing checks only
            // `briefing` before using the other three.
            briefing = root.Q<VisualElement>("briefing");
            briefingLines = root.Q<VisualElement>("briefing-lines");
            briefingKicker = root.Q<Label>("briefing-kicker");
            briefingTitle = root.Q<Label>("briefing-title");
        }

        /// <summary>
        /// Prototype race titles win first, then three fixed modes, and only then the Throwdown
        /// test, so a mode matching one of the first three never reaches IsThrowdown. Anything
        /// unmatched falls back to FREE-FOR-ALL.
        /// </summary>
        public static string ModeName(GameMode mode)
        {
            var title = PrototypeArena.RaceTitle(mode);
            if(title != null) return title;
            switch(mode)
            {
                case GameMode.LastCarRunning: return Loc.T("LAST CAR RUNNING");
                case GameMode.Wreck: return Loc.T("WRECK");
                case GameMode.Teams: return Loc.T("TEAMS");
            }
            if(MatchRules.IsThrowdown(mode)) return Loc.T("THROWDOWN");
            switch(mode)
            {
                case GameMode.Hitball: return Loc.T("HITBALL");
                case GameMode.Zombies: return Loc.T("HITZOM");
                default: return Loc.T("FREE-FOR-ALL");
            }
        }

        public void ShowBriefing(string kicker, string title, string[] lines)
        {
            if(briefing == null) return;
            // The key joins kicker, title and every line, so a repeated call with the same text
            // costs nothing. Passing null lines gives a null key, which hides the panel. If
            // nothing has been shown yet, a null call returns at the next check without touching
            // the class.
            var key = lines == null ? null : kicker + title + string.Join("|", lines);
            if(key == briefingShown) return;
            briefingShown = key;
            // The class is set before the early return so that a null call still hides the panel.
            briefing.EnableInClassList("briefing-shown", lines != null);
            if(lines == null) return;
            briefingKicker.text = kicker;
            briefingTitle.text = title;
            briefingLines.Clear();
            foreach(var line in lines)
            {
                var label = new Label(line) { pickingMode = PickingMode.Ignore };
                label.AddToClassList("briefing-line");
                briefingLines.Add(label);
            }
        }

        /// <summary>
        /// Looks up the container on first use rather than at bind time. The comparison is by array
        /// reference, so passing the same array again is skipped, while a new array with equal
        /// content rebuilds every row.
        /// </summary>
        public void ShowBallKeys((string key, string action)[] keys)
        {
            if(ballKeys == null)
                ballKeys = root.Q<VisualElement>("ball-keys");
            if(ballKeys == null || keys == ballKeysShown) return;
            ballKeysShown = keys;
            ballKeys.EnableInClassList("ball-keys-shown", keys != null);
            if(keys == null) return;
            ballKeys.Clear();
            // Each row is a keycap label followed by its action label, and both ignore pointer
            // input so clicks fall through the HUD.
            foreach(var (key, action) in keys)
            {
                var row = new VisualElement { pickingMode = PickingMode.Ignore };
                row.AddToClassList("ball-key-row");
                var cap = new Label(key) { pickingMode = PickingMode.Ignore };
                cap.AddToClassList("keycap");
                cap.AddToClassList("f-b");
                row.Add(cap);
                var label = new Label(action) { pickingMode = PickingMode.Ignore };
                label.AddToClassList("key-label");
                label.AddToClassList("f-b");
                row.Add(label);
                ballKeys.Add(row);
            }
        }

        /// <summary>
        /// Both elements are looked up lazily and cached. If either is missing the call does
        /// nothing, and a later call looks them up again.
        /// </summary>
        public void ShowNews(string headline)
        {
            if(newsTicker == null)
                newsTicker = root.Q<VisualElement>("news-ticker");
            if(newsHeadline == null)
                newsHeadline = root.Q<Label>("news-headline");
            if(newsTicker == null || newsHeadline == null) return;
            newsHeadline.text = headline;
            newsTicker.EnableInClassList("news-ticker-shown", true);
        }

        public void HideNews()
        {
            // Only removes the shown class; the headline text stays in place for the next
            // ShowNews.
            newsTicker?.EnableInClassList("news-ticker-shown", false);
        }

        // --- SYNTHWAVE NEON GADGET INVENTORY & LANDING ---
        VisualElement gadgetSlot, gadgetIcon, slotBurst;
        Label gadgetName, gadgetKey;
        // The slot frame and the gadget's segmented sign
        NeonCanvas slotFrame, slotSign;
        /// <summary>
        /// Flicker state for the gadget sign. RenderSlot reads it every frame, Ignite starts it
        /// when a gadget lands or an effect starts, and PowerDown starts its fade when the slot
        /// empties.
        /// </summary>
        readonly NeonFlicker slotFlicker = new NeonFlicker(1, 71);
        /// <summary>
        /// Frame tint while nothing is held. SlotRest replaces it with the radar frame colour.
        /// </summary>
        Color slotRest = new Color(0.35f, 0.6f, 0.9f);
        /// <summary>
        /// Floor for the frame's light level, so the slot frame never goes fully dark while the
        /// sign flickers.
        /// </summary>
        const float SlotIdle = 0.16f;
        /// <summary>
        /// Swap keeps these in step with the class actually on the pickup icon and on the flyer, so
        /// the old icon class can be removed before the new one is added.
        /// </summary>
        string pickupIconClass = "icon-emp";
        string flyerIconClass = "icon-emp";
        /// <summary>
        /// landFlash decays from 1 to 0 in RenderSlot after a landing. A non-zero signGoesAt is the
        /// unscaled time at which the sign is blanked.
        /// </summary>
        float landFlash, signGoesAt;
        /// <summary>
        /// Last number written by Left. The value -1 forces the next call to rewrite the text.
        /// </summary>
        int workingLeft = -1;

        VisualElement pickupWrapper, pickupCard, pickupIcon, pickupFlyer;
        Label pickupName, pickupSummary;
        /// <summary>
        /// The gadget whose card is on screen and flying toward the slot. It stays null when no
        /// flight is pending.
        /// </summary>
        PowerUpDefinition flying;
        /// <summary>
        /// Unscaled time at which the flight ends and the slot may take the gadget, or 0 when
        /// nothing is flying.
        /// </summary>
        float pickupLandsAt;
        IVisualElementScheduledItem pickupFly, pickupGone;
        ValueAnimation<float> flight;
        const int FlyDelayMs = 1300;
        const int FlyMs = 420;

        Label abilityLabel, abilityKey;
        PowerUpDefinition working;
        VehicleActor driverOf;
        HumanDriver driver;
        /// <summary>
        /// Starts as a string so the very first held value (even null) counts as a change. The `is
        /// string` test in UpdateHeld uses this to show an already-held gadget straight away,
        /// without a flight.
        /// </summary>
        object cachedHeld = "";

        /// <summary>
        /// A state machine across frames. A newly held gadget first plays its pickup card and
        /// returns without updating cachedHeld, so later frames keep arriving here. They wait until
        /// pickupLandsAt has passed, then commit the gadget to the slot, ignite the sign and pop
        /// the slot. If the held gadget changes mid-flight, the flight is cancelled and the new
        /// value is handled on the same call.
        /// </summary>
        void UpdateHeld(PowerUpDefinition held)
        {
            // Dropping or swapping the gadget while its card flies cancels the flight, which also
            // clears flying, so the code below treats the new value on its own.
            if(flying != null && !ReferenceEquals(held, flying))
            {
                CancelPickupFlight();
                HidePickup();
            }
            if(ReferenceEquals(held, cachedHeld)) return;
            // A new gadget shows its card first and lands in the slot when the card has flown there
            if(held != null && !(cachedHeld is string) && flying == null)
            {
                // The card's summary comes from the arena's entry for this gadget; a missing arena
                // or entry gives a null summary, which ShowPickup shows as empty text.
                ShowPickup(held, hud?.ArenaComponent?.EntryFor(held)?.Describe(), true);
                flying = held;
                return;
            }
            // Still in the air: for example, picked up at t=10.0 the card lands at 11.72, and
            // every call before then returns here.
            if(flying != null && Time.unscaledTime < pickupLandsAt) return;
            // Decides whether to pop the slot and flash on landing. A gadget set directly (first
            // frame, or no flight started) lights without the pop.
            var landed = flying != null;
            flying = null;
            pickupLandsAt = 0f;
            cachedHeld = held;
            ShowHeld(held);
            if(held == null) return;
            slotFlicker.Ignite(Time.unscaledTime, 0f);
            if(!landed) return;
            Pop(gadgetSlot, gadgetKey);
            landFlash = 1f;
        }

        void BindSlot()
        {
            if(gadgetSlot != null)
            {
                slotFrame = new NeonCanvas(NeonCanvas.Form.Card, 20f, 3.4f, 44f, 41, 0.78f) { Tint = slotRest };
                gadgetSlot.Insert(0, slotFrame);
            }
            if(gadgetIcon == null) return;
            slotSign = new NeonCanvas(NeonCanvas.Form.Sign, 0f, 0f, 30f, 43, 0.78f) { Body = false };
            gadgetIcon.Add(slotSign);
        }

        /// <summary>Tints the slot's frame: the radar's own colour while it waits for a pickup</summary>
        void SlotRest(Color frame)
        {
            slotRest = new Color(frame.r, frame.g, frame.b);
            if(slotFrame != null && cachedHeld is not PowerUpDefinition) slotFrame.Tint = slotRest;
        }

        /// <summary>
        /// Called every frame after UpdateHeld. It resolves the player's HumanDriver only when the
        /// vehicle changes, picks between a held gadget and a running effect, updates the text,
        /// then drives the flicker levels and renders the frame and sign canvases.
        /// </summary>
        void RenderSlot(MatchSession session, VehicleActor player)
        {
            var now = Time.unscaledTime;
            // Falls at 4 per second, so a landing flash of 1 fades out in 0.25 s of unscaled time.
            landFlash = Mathf.MoveTowards(landFlash, 0f, Time.unscaledDeltaTime * 4f);
            if(!ReferenceEquals(player, driverOf))
            {
                driverOf = player;
                driver = player != null ? player.GetComponent<HumanDriver>() : null;
            }
            // Throw charge is read only while a gadget is actually held; -1 marks "no charge" for
            // the frame formulas below.
            var releaseCharge = driver != null && cachedHeld is PowerUpDefinition ? driver.Charge : -1f;
            var share = 1f;
            // The running-effect readout appears only when the slot is empty and no card is flying
            // in, so it never replaces a held gadget.
            var powerUp = cachedHeld is PowerUpDefinition || flying != null ? null : Working(session, player, out share);
            // ShowWorking or ShowHeld runs only when the effect changes, not every frame. When an
            // effect ends and nothing is held, the slot returns to its empty look.
            if(!ReferenceEquals(powerUp, working))
            {
                working = powerUp;
                workingLeft = -1;
                if(powerUp != null) ShowWorking(powerUp);
                else if(cachedHeld is not PowerUpDefinition) ShowHeld(null);
            }
            if(working != null) Left(share);
            // After a beat the sign switches off and the word is what is left of the work
            if(signGoesAt > 0f && now >= signGoesAt)
            {
                signGoesAt = 0f;
                slotSign?.SetSign(null, NeonPowerUps.Box);
            }
            // The same flicker level drives the sign and, floored at SlotIdle, the frame.
            var level = slotFlicker.Level(0, now, false);
            if(slotSign != null)
            {
                slotSign.SetLevel(0, level);
                slotSign.Flash = landFlash;
                slotSign.Render(now);
            }
            if(slotFrame == null) return;
            slotFrame.SetLevel(0, Mathf.Max(level, SlotIdle));
            // While charging a throw, the frame fills from 0.06 to 1 with the charge (charge 0.5
            // gives 0.53). While an effect runs it shows the share left, never below 0.02.
            // Otherwise it is fully lit.
            slotFrame.Lit = releaseCharge >= 0f ? Mathf.Lerp(0.06f, 1f, releaseCharge) : working != null ? Mathf.Max(0.02f, share) : 1f;
            // At full charge the flash wobbles between 0.05 and 0.55 at 18 radians per second.
            // Otherwise only half the landing flash shows on the frame.
            slotFrame.Flash = Mathf.Max(landFlash * 0.5f, releaseCharge >= 1f ? 0.3f + 0.25f * Mathf.Sin(now * 18f) : 0f);
            slotFrame.Focus = Mathf.Max(0f, releaseCharge);
            if(slotSign != null) slotSign.Focus = Mathf.Max(0f, releaseCharge);
            slotFrame.Render(now);
        }

        /// <summary>
        /// The effect, if any, that is doing something about the player's right now. The driver has been
        /// flashing the name into the slot every time one began; this finally says it is still running,
        /// and for how much longer.
        /// </summary>
        PowerUpDefinition Working(MatchSession session, VehicleActor player, out float share)
        {
            share = 1f;
            var arena = hud?.ArenaComponent;
            if(session == null || player == null || arena == null) return null;
            // Armed thrusters take precedence over session effects. Their share is gas out of 3.5,
            // so 1.75 gas reads as 0.5.
            if(player.TryGetComponent<CarThrusters>(out var thrusters) && thrusters.Armed)
            {
                share = Mathf.Clamp01(thrusters.Gas / 3.5f);
                return arena.PowerUpById("Thrusters");
            }
            // Takes the first active effect whose definition is one of its power-up's own effect
            // objects. Effects that belong to no arena power-up are skipped.
            var effects = session.ActiveEffects(player.ParticipantId);
            for(var i = 0; i < effects.Count; i++)
            {
                var powerUp = arena.PowerUpById(effects[i].Definition.Id);
                if(powerUp == null) continue;
                for(var j = 0; j < powerUp.Effects.Count; j++)
                    if(ReferenceEquals(powerUp.Effects[j], effects[i].Definition))
                    {
                        // Share is the time remaining over the full duration, with the duration
                        // floored at 0.01 to keep the division finite. For example, 3 s left of 8
                        // gives 0.375.
                        share = (float)(effects[i].Remaining(session.Elapsed) / System.Math.Max(0.01, effects[i].Definition.Duration));
                        return powerUp;
                    }
            }
            return null;
        }

        /// <summary>
        /// Repaints the slot in the effect's colour and shows its sign. The key cap appears only
        /// for Thrusters, showing LT on a pad and G otherwise.
        /// </summary>
        void ShowWorking(PowerUpDefinition powerUp)
        {
            var colour = ColourOf(powerUp);
            if(slotSign != null)
            {
                slotSign.SetSign(NeonPowerUps.Sign(powerUp.Id), NeonPowerUps.Box);
                slotSign.Tint = colour;
            }
            // It has its own clock now; cancelling the hand-back lets it run out of words
            signGoesAt = 0f;
            slotFlicker.Ignite(Time.unscaledTime, 0f);
            if(slotFrame != null) slotFrame.Tint = colour;
            if(gadgetName != null) gadgetName.style.color = colour;
            if(gadgetKey == null) return;
            // Only Thrusters gets a key cap while working; for every other effect the cap is
            // hidden.
            var charge = powerUp.Id == "Thrusters";
            gadgetKey.text = PlayerDevice.Pad ? "LT" : "G";
            gadgetKey.style.display = charge ? DisplayStyle.Flex : DisplayStyle.None;
            gadgetKey.style.borderLeftColor = gadgetKey.style.borderRightColor = gadgetKey.style.borderBottomColor = gadgetKey.style.borderTopColor = colour;
        }

        /// <summary>What is left of the push being made; shown for as long as the work is on</summary>
        void Left(float share)
        {
            if(gadgetName == null) return;
            // Thrusters and power-ups with no effects show the share as a percentage. Others show
            // whole seconds of their first effect.
            var seconds = working.Id == "Thrusters" || working.Effects.Count == 0;
            // Seconds are rounded up, so share 0.42 of an 8 s effect is ceil(3.36) = 4 and reads
            // 4S until the last moment. The percentage uses ordinary rounding.
            var left = seconds ? Mathf.RoundToInt(share * 100f) : Mathf.CeilToInt(share * (float)working.Effects[0].Duration);
            // The label text is rewritten only when the shown number moves.
            if(left == workingLeft) return;
            workingLeft = left;
            gadgetName.text = seconds ? Loc.F("{0} {1}%", PrototypeHud.PowerUpName(working.Id), left)
                                      : Loc.F("{0} {1}S", PrototypeHud.PowerUpName(working.Id), left);
        }

        /// <summary>
        /// A held gadget shows its sign, name and key cap in its own colour. Null shows EMPTY in
        /// grey, hides the key and powers the sign down; RenderSlot blanks the sign 0.2 s later
        /// through signGoesAt.
        /// </summary>
        void ShowHeld(PowerUpDefinition held)
        {
            var colour = held != null ? ColourOf(held) : Color.white;
            if(slotSign != null && held != null)
            {
                slotSign.SetSign(NeonPowerUps.Sign(held.Id), NeonPowerUps.Box);
                slotSign.Tint = colour;
                signGoesAt = 0f;
            }
            else if(held == null) { slotFlicker.PowerDown(Time.unscaledTime); signGoesAt = Time.unscaledTime + 0.2f; }
            // An empty slot goes back to the radar colour stored by SlotRest.
            if(slotFrame != null) slotFrame.Tint = held != null ? colour : slotRest;
            if(gadgetName != null)
            {
                gadgetName.text = held != null ? PrototypeHud.PowerUpName(held.Id) : Loc.T("EMPTY");
                gadgetName.style.color = held != null ? colour : new Color(0.65f, 0.65f, 0.7f);
            }
            if(gadgetKey == null) return;
            // The use key is B on a pad and E otherwise; it is shown only while something is held.
            gadgetKey.text = PlayerDevice.Pad ? "B" : "E";
            gadgetKey.style.display = held != null ? DisplayStyle.Flex : DisplayStyle.None;
            gadgetKey.style.borderLeftColor = gadgetKey.style.borderRightColor = gadgetKey.style.borderBottomColor = gadgetKey.style.borderTopColor = colour;
        }

        /// <summary>A gadget's own colour</summary>
        Color ColourOf(PowerUpDefinition powerUp)
        {
            return hud?.ArenaComponent?.EntryFor(powerUp)?.Color ?? Color.white;
        }

        /// <summary>
        /// The caller's field always names the class currently on the element, which lets one icon
        /// class be swapped for another without clearing unrelated classes.
        /// </summary>
        static void Swap(VisualElement element, ref string current, string next)
        {
            element.RemoveFromClassList(current);
            current = next;
            element.AddToClassList(next);
        }

        /// <summary>
        /// Fills the card with the gadget's icon, name, colour and summary, then either hides it
        /// after 1.8 s or, when it flies, schedules the flight after 1.3 s. Any earlier flight or
        /// pending hide is cancelled first so two timers never race.
        /// </summary>
        public void ShowPickup(PowerUpDefinition powerUp, string summary, bool flies)
        {
            if(pickupWrapper == null || pickupCard == null || powerUp == null) return;
            CancelPickupFlight();
            var colour = ColourOf(powerUp);
            var icon = GadgetIconClass(powerUp.Id);
            Swap(pickupIcon, ref pickupIconClass, icon);
            pickupIcon.style.unityBackgroundImageTintColor = colour;
            pickupName.text = PrototypeHud.PowerUpName(powerUp.Id);
            pickupName.style.color = colour;
            pickupName.style.textShadow = new TextShadow { color = new Color(colour.r, colour.g, colour.b, 0.8f), blurRadius = 12f };
            pickupSummary.text = summary ?? "";
            pickupCard.style.borderTopColor = pickupCard.style.borderBottomColor = colour;
            pickupWrapper.style.display = DisplayStyle.Flex;
            pickupWrapper.style.opacity = 1f;
            // The card is set to 80% scale and restored to full on a later scheduler tick, so the
            // two sizes land in separate style updates.
            pickupCard.style.scale = new Scale(new Vector3(0.8f, 0.8f, 1f));
            pickupCard.schedule.Execute(() => pickupCard.style.scale = new Scale(Vector3.one));
            if(!flies)
            {
                // The handle is kept so that CancelPickupFlight can pause this hide if a new card
                // arrives first.
                pickupGone = pickupWrapper.schedule.Execute(HidePickup).StartingIn(1800);
                return;
            }
            // The card sits for a beat and then it goes: out of the window and into the slot
            pickupLandsAt = Time.unscaledTime + (FlyDelayMs + FlyMs) / 1000f;
            pickupFly = pickupWrapper.schedule.Execute(() => Fly(icon, colour)).StartingIn(FlyDelayMs);
        }

        /// <summary>
        /// Puts a copy of the icon over the card's icon, hides the card, and animates the copy to
        /// the slot's icon along a raised arc. Both ends are measured when the flight starts, so
        /// layout changes during the 420 ms are not followed.
        /// </summary>
        void Fly(string icon, Color colour)
        {
            if(pickupFlyer == null || pickupIcon == null || gadgetIcon == null) return;
            // Both ends in this panel's coordinates; resolution and safe area have already been taken account of
            var from = Local(pickupIcon.worldBound);
            var to = Local(gadgetIcon.worldBound);
            Swap(pickupFlyer, ref flyerIconClass, icon);
            pickupFlyer.style.unityBackgroundImageTintColor = colour;
            Place(pickupFlyer, from, 0f, 1f);
            pickupFlyer.style.display = DisplayStyle.Flex;
            // The card fades out while the flyer takes over its icon.
            HidePickup();
            // t runs from 0 to 1 over 420 ms with cubic ease-in. At t = 0.5 the flyer is 70 units
            // above the straight path and 1.4 times the interpolated size, and at both ends it
            // sits exactly on the boxes.
            flight = pickupFlyer.experimental.animation.Start(0f, 1f, FlyMs, (element, t) =>
            {
                Place(element, Lerp(from, to, t), 70f * Mathf.Sin(t * Mathf.PI), 1f + 0.4f * Mathf.Sin(t * Mathf.PI));
            }).Ease(Easing.InCubic).OnCompleted(() => pickupFlyer.style.display = DisplayStyle.None);
        }

        /// <summary>
        /// Position and size are interpolated separately; t = 0 gives a and t = 1 gives b.
        /// </summary>
        static Rect Lerp(Rect a, Rect b, float t)
        {
            return new Rect(Vector2.Lerp(a.position, b.position, t), Vector2.Lerp(a.size, b.size, t));
        }

        /// <summary>
        /// Centres the element on the box's centre at the scaled size, then lifts it by rise. For a
        /// 60 by 60 box centred at (100, 200) with grow 1.4 and rise 70, the element is 84 wide at
        /// left 58, top 88.
        /// </summary>
        static void Place(VisualElement element, Rect box, float rise, float grow)
        {
            var size = box.size * grow;
            element.style.left = box.center.x - size.x / 2f;
            element.style.top = box.center.y - size.y / 2f - rise;
            element.style.width = size.x;
            element.style.height = size.y;
        }

        /// <summary>
        /// Only the corner is mapped into the root's space; the size is carried over unchanged.
        /// </summary>
        Rect Local(Rect world)
        {
            return new Rect(root.WorldToLocal(world.position), world.size);
        }

        /// <summary>
        /// Fades to zero first and removes the card from layout 220 ms later. That scheduled item
        /// replaces pickupGone, so a cancel pauses the latest hide.
        /// </summary>
        void HidePickup()
        {
            if(pickupWrapper == null) return;
            pickupWrapper.style.opacity = 0f;
            // Display is turned off only after the fade so the card does not vanish mid-fade.
            pickupGone = pickupWrapper.schedule.Execute(() => pickupWrapper.style.display = DisplayStyle.None).StartingIn(220);
        }

        /// <summary>
        /// Cancels the flight without landing anything in the slot.
        /// </summary>
        void CancelPickupFlight()
        {
            // Pausing both scheduled items stops a queued flight and a queued hide. Clearing
            // flying and pickupLandsAt makes UpdateHeld treat the slot as idle.
            pickupFly?.Pause();
            pickupGone?.Pause();
            if(flight != null && flight.isRunning) flight.Stop();
            if(pickupFlyer != null) pickupFlyer.style.display = DisplayStyle.None;
            flying = null;
            pickupLandsAt = 0f;
        }

        /// <summary>
        /// Plays the use effect: the burst ring takes the gadget's colour, grows from 1 to 2.3
        /// times its size and fades out over 450 ms, while the slot itself pops.
        /// </summary>
        public void ShowUse(PowerUpDefinition powerUp)
        {
            if(slotBurst == null || powerUp == null) return;
            var colour = ColourOf(powerUp);
            slotBurst.style.borderLeftColor = slotBurst.style.borderRightColor = slotBurst.style.borderTopColor = slotBurst.style.borderBottomColor = colour;
            slotBurst.experimental.animation.Start(0f, 1f, 450, (element, t) =>
            {
                element.style.scale = new Scale(Vector3.one * (1f + 1.3f * t));
                element.style.opacity = 1f - t;
            }).Ease(Easing.OutCubic);
            Pop(gadgetSlot, null);
        }

        /// <summary>
        /// Either argument may be null. The slot-pop class is held for 120 ms and the key flash for
        /// 450 ms, and each is removed by its own scheduled item.
        /// </summary>
        static void Pop(VisualElement slot, VisualElement key)
        {
            if(slot != null)
            {
                slot.AddToClassList("slot-pop");
                slot.schedule.Execute(() => slot.RemoveFromClassList("slot-pop")).StartingIn(120);
            }
            if(key == null) return;
            key.AddToClassList("slot-key-flash");
            key.schedule.Execute(() => key.RemoveFromClassList("slot-key-flash")).StartingIn(450);
        }

        /// <summary>
        /// Maps a power-up id to its icon class; any unlisted id, including null, falls back to
        /// icon-emp.
        /// </summary>
        internal static string GadgetIconClass(string powerUpId)
        {
            switch(powerUpId)
            {
                case "Overdrive": return "icon-overdrive";
                case "Rammer": return "icon-rammer";
                case "Boost Refill": return "icon-nitro";
                case "Disrupter": return "icon-disrupter";
                case "Pulse": return "icon-pulse";
                case "Seeker": return "icon-seeker";
                case "Slick": return "icon-slick";
                case "Thrusters": return "icon-thrusters";
                case "Mirror": return "icon-mirror";
                case "Decoy": return "icon-decoy";
                case "Anchor": return "icon-anchor";
                case "Repair": return "icon-repair";
                case "Mine": return "icon-mine";
                case "Magnet": return "icon-magnet";
                case "Sledgehammer": return "icon-hammer";
                default: return "icon-emp";
            }
        }

        // --- THE SEEKER WARNING ---
        // The only warning a Seeker gives before it arrives.
        VisualElement seekerWarning, seekerPlate, seekerArrow;
        Label seekerDistance;
        /// <summary>
        /// Last distance in metres written to the label; -1 forces a rewrite.
        /// </summary>
        int seekerShown = -1;
        bool seekerOn;

        static readonly Color SeekerColour = new Color(0.15f, 0.9f, 0.85f);

        /// <summary>
        /// Radius in panel units of the ring that the arrow travels around the screen centre.
        /// </summary>
        const float ArrowRadius = 300f;
        /// <summary>
        /// Pulses per second of the warning plate: BeatFar at 120 m or more, BeatNear at 12 m or
        /// less.
        /// </summary>
        const float BeatFar = 1.5f, BeatNear = 9f;

        void BindWarnings()
        {
            seekerWarning = root?.Q<VisualElement>("seeker-warning");
            seekerPlate = root?.Q<VisualElement>("seeker-plate");
            seekerArrow = root?.Q<VisualElement>("seeker-arrow");
            seekerDistance = root?.Q<Label>("seeker-distance");
            // The arrow is drawn by DrawArrow whenever the element repaints, not by a texture.
            if(seekerArrow != null) seekerArrow.generateVisualContent += DrawArrow;
        }

        /// <summary>
        /// Fills an arrowhead pointing to the top of the element: tip at top centre, the two bottom
        /// corners, and a notch that rises 32% of the height from the bottom middle.
        /// </summary>
        static void DrawArrow(MeshGenerationContext context)
        {
            var rect = context.visualElement.contentRect;
            var painter = context.painter2D;
            painter.fillColor = SeekerColour;
            painter.BeginPath();
            painter.MoveTo(new Vector2(rect.center.x, rect.yMin));
            painter.LineTo(new Vector2(rect.xMax, rect.yMax));
            painter.LineTo(new Vector2(rect.center.x, rect.yMax - rect.height * 0.32f));
            painter.LineTo(new Vector2(rect.xMin, rect.yMax));
            painter.ClosePath();
            painter.Fill();
        }

        /// <summary>
        /// Shows the warning only while play is live and the arena reports an incoming throw at
        /// this player. It then updates the distance text, pulses the plate faster as the throw
        /// closes in, and places the arrow on a ring in the direction of the aim point.
        /// </summary>
        void UpdateWarnings(MatchSession session, VehicleActor player)
        {
            if(seekerWarning == null) return;
            var arena = hud?.ArenaComponent;
            var aimed = Vector3.zero;
            var distance = 0f;
            // Short-circuit order matters: Incoming is only asked once every earlier part is
            // present, and aimed and distance keep their zero defaults otherwise.
            var on = player != null && arena != null && arena.Throws != null && session != null && session.InPlay
                     && arena.Throws.Incoming(player.ParticipantId, out aimed, out distance);
            if(on != seekerOn)
            {
                seekerOn = on;
                // Resetting the shown distance makes the text rewrite on the first frame of each
                // new warning.
                seekerShown = -1;
                seekerWarning.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
                if(seekerArrow != null) seekerArrow.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
            }
            if(!on) return;
            var meters = Mathf.RoundToInt(distance);
            if(meters != seekerShown && seekerDistance != null)
            {
                seekerShown = meters;
                seekerDistance.text = Loc.F("{0} M · HARD TURN + {1} TO SLIP IT", meters, TouchUi.On ? Loc.T("HANDBRAKE") : PlayerDevice.Pad ? "X" : "SPACE");
            }
            // Distance is mapped from 12 to 120 m onto 9 down to 1.5. At 66 m the blend is 0.5,
            // giving 5.25 pulses per second.
            var beat = Mathf.Lerp(BeatNear, BeatFar, Mathf.InverseLerp(12f, 120f, distance));
            // The absolute sine peaks twice per sine cycle, so opacity swings between 0.6 and 1
            // exactly `beat` times per second.
            if(seekerPlate != null) seekerPlate.style.opacity = 0.6f + 0.4f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * beat * Mathf.PI));
            if(seekerArrow == null) return;
            // Directions are taken from the chase camera when there is one so the arrow matches
            // what the player sees, and from the car otherwise.
            var eye = arena.ChaseCamera != null ? arena.ChaseCamera.transform : player.transform;
            var forward = Vector3.ProjectOnPlane(eye.forward, Vector3.up);
            var toward = Vector3.ProjectOnPlane(aimed - player.Motor.Body.position, Vector3.up);
            // Both directions are flattened onto the ground. If either is close to zero length,
            // the arrow points straight down the screen (180°) instead of using an undefined
            // angle.
            var aside = forward.sqrMagnitude > 1e-3f && toward.sqrMagnitude > 1e-3f ? Vector3.SignedAngle(forward, toward, Vector3.up) : 180f;
            // The ring is around the centre of the screen
            var centre = root.layout.size / 2f;
            var radians = aside * Mathf.Deg2Rad;
            // 0° puts the arrow above the centre and 90° to its right. For example, 90° gives left
            // = centre.x + 300 − 28 and top = centre.y − 28, with the arrow rotated to point
            // right.
            seekerArrow.style.left = centre.x + Mathf.Sin(radians) * ArrowRadius - 28f;
            seekerArrow.style.top = centre.y - Mathf.Cos(radians) * ArrowRadius - 28f;
            seekerArrow.style.rotate = new Rotate(aside);
        }

        UIDocument uiDocument;
        VisualElement root;
        PrototypeHud hud;
        bool isInitialized;
        /// <summary>
        /// Element lookups made by TryGetScreenRect, cached by name. A failed lookup is cached as
        /// null and is not retried.
        /// </summary>
        readonly Dictionary<string, VisualElement> named = new Dictionary<string, VisualElement>();

        /// <summary>
        /// Every character in this set is laid out once at startup by WarmGlyphs.
        /// </summary>
        const string GlyphSet = " !\"#$%&'()*+,-./0123456789:;<=>?@ABCDEFGHIJKLMNOPQRSTUVWXYZ[\\]^_`abcdefghijklmnopqrstuvwxyz{|}~§°²·ÇÖ×ÜçöüĞğİıŞş–—…‹›→↗↵■▲▶▼◀●★";

        /// <summary>
        /// hud must be set before EnsureUIDocument because that applies hud's theme to the new
        /// tree. BindElements needs the root it produces, and UpdateTelemetry does nothing until
        /// isInitialized is true.
        /// </summary>
        public void Initialize(PrototypeHud parentHud)
        {
            hud = parentHud;
            EnsureUIDocument();
            BindElements();
            isInitialized = true;
            SetVisible(true);
        }

        void EnsureUIDocument()
        {
            uiDocument = GetComponent<UIDocument>();
            // Reuses a UIDocument already on the object and adds one only when there is none.
            if(uiDocument == null) uiDocument = gameObject.AddComponent<UIDocument>();

            // Load Asset & Panel Settings
            var hudAsset = Resources.Load<VisualTreeAsset>("UI/HudOverlay");
            if(hudAsset != null) uiDocument.visualTreeAsset = hudAsset;
            
            // Loaded settings always win. The runtime fallback is built only when nothing was
            // loaded and the document has no settings of its own.
            var panelSettings = Resources.Load<PanelSettings>("UI/CyviroPanelSettings");
            if(panelSettings != null)
                uiDocument.panelSettings = panelSettings;
            else if(uiDocument.panelSettings == null)
            {
                var runtimeSettings = ScriptableObject.CreateInstance<PanelSettings>();
                runtimeSettings.scaleMode = PanelScaleMode.ScaleWithScreenSize;
                // Scales against 1920 by 1080 with width and height weighted equally, and keeps
                // the scene visible behind the HUD by not clearing colour.
                runtimeSettings.referenceResolution = new Vector2Int(1920, 1080);
                runtimeSettings.screenMatchMode = PanelScreenMatchMode.MatchWidthOrHeight;
                runtimeSettings.match = 0.5f;      // blend width/height instead of hard-fitting one axis
                runtimeSettings.clearColor = false;
                runtimeSettings.clearDepthStencil = true;
                uiDocument.panelSettings = runtimeSettings;
            }
            // Sorting order 80 decides where this panel stacks against other UI documents.
            uiDocument.sortingOrder = 80;

            root = uiDocument.rootVisualElement;

            // Populate the structural tree manually if empty
            if(hudAsset != null && root != null && root.childCount == 0) hudAsset.CloneTree(root);
            // Theming, text setup and touch fitting all run on the freshly cloned tree, before the
            // elements are bound.
            hud?.Theme(root);
            UiText.Apply(root);
            // Fits the hud-root element for touch screens and passes three element names to
            // TouchUi.Fit.
            TouchUi.Fit(root?.Q<VisualElement>("hud-root"), "pickup-flyer", "seeker-arrow", "news-ticker");

            // Load & attach custom visual token, layout & overlay stylesheets explicitly
            var tokens = Resources.Load<StyleSheet>("UI/SynthwaveTokens");
            // The Contains checks keep a second Initialize from adding the same sheet twice.
            if(tokens != null && root != null && !root.styleSheets.Contains(tokens)) root.styleSheets.Add(tokens);

            var hudSheet = Resources.Load<StyleSheet>("UI/HudOverlay");
            if(hudSheet != null && root != null && !root.styleSheets.Contains(hudSheet)) root.styleSheets.Add(hudSheet);

            if(root != null)
            {
                // Pins the root to fill the whole panel whatever the loaded layout says.
                root.style.width = new Length(100, LengthUnit.Percent);
                root.style.height = new Length(100, LengthUnit.Percent);
                root.style.position = Position.Absolute;
                root.style.left = 0;
                root.style.top = 0;
                root.style.right = 0;
                root.style.bottom = 0;
                // Don't discover rare callout words mid-match; lay them out once, offscreen
                WarmGlyphs();
            }
        }

        /// <summary>Every glyph callouts/tooltips can throw at the player, laid out while nothing is watching</summary>
        void WarmGlyphs()
        {
            // One offscreen label per text style (plain, timer, bold, bold italic), each holding
            // the whole glyph set, so every glyph is laid out in each style before play.
            var holder = new VisualElement { pickingMode = PickingMode.Ignore };
            holder.style.position = Position.Absolute;
            // At x = −10000 the labels sit well outside the panel.
            holder.style.left = -10000f;
            foreach(var cls in new[] { (string)null, "match-timer-label", "f-b", "f-bi" })
            {
                var warm = new Label(GlyphSet);
                if(cls != null) warm.AddToClassList(cls);
                holder.Add(warm);
            }
            // Detached once every label has been measured: they are never needed again
            holder.RegisterCallback<GeometryChangedEvent>(_ => holder.schedule.Execute(holder.RemoveFromHierarchy));
            root.Add(holder);
        }

        /// <summary>
        /// Binds by element name. Any name missing from the layout leaves its field null. The three
        /// Bind helpers run after the slot, icon and key fields are set, because BindSlot builds on
        /// gadgetSlot and gadgetIcon.
        /// </summary>
        void BindElements()
        {
            if(root == null) return;
            radarDistrictName = root.Q<Label>("radar-district-name");
            mapFrame = root.Q<VisualElement>("radar-display-frame");
            matchModeLabel = root.Q<Label>("match-mode-label");
            scoreCyanLabel = root.Q<Label>("score-cyan-label");
            scorePinkLabel = root.Q<Label>("score-pink-label");
            matchTimerLabel = root.Q<Label>("match-timer-label");
            matchObjectiveLabel = root.Q<Label>("match-objective-label");
            standingsCard = root.Q<VisualElement>("standings-card");
            // Exactly four standings rows, matching the size of the standings arrays and the cap
            // in UpdateStandings.
            for(var i = 0; i < 4; i++)
            {
                standingPositions[i] = root.Q<Label>($"standing-pos-{i}");
                standingNames[i] = root.Q<Label>($"standing-name-{i}");
                standingScores[i] = root.Q<Label>($"standing-score-{i}");
            }
            centerCalloutWrapper = root.Q<VisualElement>("center-callout-wrapper");
            calloutPrimaryText = root.Q<Label>("callout-primary-text");
            countdownWrapper = root.Q<VisualElement>("countdown-wrapper");
            countdownNumber = root.Q<Label>("countdown-number");
            countdownSub = root.Q<Label>("countdown-sub");
            calloutSecondaryText = root.Q<Label>("callout-secondary-text");
            gadgetSlot = root.Q<VisualElement>("gadget-slot");
            gadgetIcon = root.Q<VisualElement>("gadget-icon");
            gadgetName = root.Q<Label>("gadget-name");
            gadgetKey = root.Q<Label>("gadget-key");
            slotBurst = root.Q<VisualElement>("slot-burst");
            // The key cap starts hidden; ShowHeld and ShowWorking show it when there is something
            // to press.
            if(gadgetKey != null) gadgetKey.style.display = DisplayStyle.None;
            pickupWrapper = root.Q<VisualElement>("pickup-wrapper");
            pickupCard = root.Q<VisualElement>("pickup-card");
            pickupIcon = root.Q<VisualElement>("pickup-icon");
            pickupName = root.Q<Label>("pickup-name");
            pickupSummary = root.Q<Label>("pickup-summary");
            pickupFlyer = root.Q<VisualElement>("pickup-flyer");
            abilityLabel = root.Q<Label>("ability-label");
            abilityKey = root.Q<Label>("ability-key");
            // On a touch screen the ability ring is itself the button
            var ring = root.Q<VisualElement>("ability-ring");
            if(ring != null && TouchControls.Wanted)
            {
                ring.pickingMode = PickingMode.Position;
                ring.RegisterCallback<PointerDownEvent>(_ =>
                {
                    if(TouchUi.On) TouchUi.Press(UnityEngine.InputSystem.Key.F);
                });
            }
            controlsHintWrapper = root.Q<VisualElement>("controls-hint-wrapper");
            controlsHintLabel = root.Q<Label>("controls-hint-label");
            telemetrySpeedVal = root.Q<Label>("telemetry-speed-val");
            telemetryGearVal = root.Q<Label>("telemetry-gear-val");
            // The speed ring is built even if the speedo element is missing, so ShowCharge always
            // has a target. It is only displayed when attached here.
            speedRing = new SpeedRing();
            var speedo = root.Q<VisualElement>("speedo-ring");
            if(speedo != null)
            {
                abilityTube = new NeonCanvas(NeonCanvas.Form.Ring, -4f, 3f, 34f, 53, 0.78f) { Body = false };
                speedTube = new NeonCanvas(NeonCanvas.Form.Ring, 7f, 5.5f, 34f, 47, 0.78f) { Body = false };
                // Added in this order, the ability tube sits under the speed tube and the charge
                // arc is drawn over both.
                speedo.Add(abilityTube);
                speedo.Add(speedTube);
                speedo.Add(speedRing);
            }
            BindSlot();
            BindWarnings();
            BindBriefing();
            boostGaugeFill = root.Q<VisualElement>("boost-gauge-fill");
            gForceLabel = root.Q<Label>("g-force-label");
            var rear = root.Q<VisualElement>("rear-view-wrapper");
            // The rear view is built only when its wrapper exists; UpdateTelemetry calls it
            // through a null check.
            if(rear != null) rearView = new RearView(rear, 8);
        }

        Label radarDistrictName;
        VisualElement mapFrame;
        Label matchModeLabel, scoreCyanLabel, scorePinkLabel, matchTimerLabel, matchObjectiveLabel;
        VisualElement standingsCard;
        VisualElement centerCalloutWrapper;
        Label calloutPrimaryText, calloutSecondaryText;
        /// <summary>
        /// Unscaled time at which UpdateTelemetry starts fading the callout.
        /// </summary>
        float calloutHideTime;
        VisualElement controlsHintWrapper;
        Label controlsHintLabel;
        Label telemetrySpeedVal, telemetryGearVal;
        SpeedRing speedRing;
        NeonCanvas speedTube, abilityTube;
        readonly NeonFlicker speedFlicker = new NeonFlicker(1, 61, false, false);
        readonly NeonFlicker abilityFlicker = new NeonFlicker(1, 67, false, false);
        /// <summary>
        /// Set once by UpdateTelemetry so the tubes ignite on the first update.
        /// </summary>
        bool struck;
        /// <summary>
        /// Starts true so the first update with no Overdrive hides the ability tube.
        /// </summary>
        bool abilityShown = true;
        VisualElement boostGaugeFill;
        Label gForceLabel;
        RearView rearView;
        string cachedDistrict;
        string cachedAbility;
        /// <summary>
        /// Initial values are chosen to differ from the first real reading, so the first update
        /// writes every label. The language reset sets several of them back to int.MinValue to
        /// force a rewrite.
        /// </summary>
        int shownWreck = int.MinValue;
        int cachedSpeed = -999;
        int cachedGLat = int.MinValue;
        int cachedGLon = int.MinValue;
        int cachedBadge = int.MinValue;
        string cachedGear = "";
        int cachedMinutes = -1;
        /// <summary>
        /// Loc.Version last seen. Any difference triggers the word rebuild at the top of
        /// UpdateTelemetry.
        /// </summary>
        int shownLanguage = -1;
        int cachedSeconds = -1;
        string cachedTimerStr = "";
        int cachedScoreCyan = -1;
        int cachedScorePink = -1;
        float cachedBoostRatio = -1f;

        /// <summary>
        /// Frame the map and the gadget slot with the arena's colours.
        /// </summary>
        public void SetMapColours(Color panel, Color frame)
        {
            // Does nothing, including leaving the slot rest colour alone, if the map frame was not
            // bound.
            if(mapFrame == null) return;
            mapFrame.style.backgroundColor = panel;
            mapFrame.style.borderTopColor = mapFrame.style.borderBottomColor = mapFrame.style.borderLeftColor = mapFrame.style.borderRightColor = frame;
            SlotRest(frame);
            if(radarDistrictName != null)
                radarDistrictName.style.color = Color.Lerp(Color.white, new Color(frame.r, frame.g, frame.b), 0.35f);
        }

        public void SetVisible(bool visible)
        {
            if(root != null) root.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>
        /// Reads only the inline display style that SetVisible writes.
        /// </summary>
        public bool IsVisible => root != null && root.style.display == DisplayStyle.Flex;

        VisualElement countdownWrapper;
        Label countdownNumber, countdownSub;
        /// <summary>
        /// Last number shown: 3, 2, 1, 0 for GO, or int.MinValue when hidden.
        /// </summary>
        int countdownShown = int.MinValue;
        /// <summary>
        /// Launch prompt stage: 0 none, 1 no charge yet, 2 charging, 3 charged.
        /// </summary>
        int countdownLaunch;

        /// <summary>
        /// The countdown you can play against: 3, 2, 1, GO timed from the session's own clock, with
        /// the launch charge said out loud so it can be worked for the whole of it.
        /// </summary>
        void UpdateCountdown(MatchSession session, VehicleMotor motor)
        {
            // Shown during the countdown phase and for the first second of play, so GO stays up
            // for 1.0 s of session time.
            if(countdownWrapper == null || countdownNumber == null) return;
            var holding = session.Phase == MatchPhase.Countdown;
            var visible = holding || (session.Phase == MatchPhase.Playing && session.Elapsed < 1.0);
            // Rounded up, so 2.3 s left shows 3 and 0.4 s shows 1. Zero means GO once play has
            // started.
            var value = visible ? (holding ? Mathf.CeilToInt((float)session.CountdownRemaining) : 0) : int.MinValue;
            // The launch stage is tracked only for an External motor outside Hitball. A charge
            // under 0.05 asks the player to hold the gas, under 1 says it is charging, and a full
            // charge says keep it down.
            var launch = holding && motor != null && motor.External && session.Rules.Mode != GameMode.Hitball
                         ? (motor.LaunchCharge < 0.05f ? 1 : motor.LaunchCharge < 1f ? 2 : 3) : 0;
            // Rewrites only when the number or the launch stage moves. A stage change alone
            // updates the text without the pop.
            if(value == countdownShown && launch == countdownLaunch) return;
            var changed = value != countdownShown;
            countdownShown = value;
            countdownLaunch = launch;
            countdownWrapper.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
            if(!visible) return;
            // 3 and above are pink, 2 is amber, and 1 and GO are cyan.
            var colour = value is 0 or 1 ? new Color(0f, 0.94f, 1f) : value == 2 ? new Color(1f, 0.72f, 0f) : new Color(1f, 0.16f, 0.52f);
            countdownNumber.text = value == 0 ? Loc.T("GO!") : value.ToString();
            countdownNumber.style.color = colour;
            countdownNumber.style.textShadow = new TextShadow { color = new Color(colour.r, colour.g, colour.b, 0.85f), blurRadius = 18f };
            if(countdownSub != null)
            {
                countdownSub.text = launch == 3 ? Loc.T("LAUNCH CHARGED // KEEP IT DOWN")
                                    : launch == 2 ? Loc.T("CHARGING THE LAUNCH")
                                    : launch == 1 ? Loc.T("HOLD THE GAS // LAUNCH AT GO")
                                    : value == 2 ? Loc.T("SYSTEMS ENGAGED // PRIMED")
                                    : value == 1 ? Loc.T("CLUTCH READY // FINAL COUNT")
                                    : value == 0 ? Loc.T("ALL CLEAR // GREEN LIGHT")
                                    : Loc.T("ENGINES PRIMED // STANDBY");
                countdownSub.style.borderTopColor = countdownSub.style.borderBottomColor = colour;
            }
            // The figure pops on each new beat and eases back
            if(changed)
            {
                countdownNumber.style.scale = new Scale(new Vector3(0.7f, 0.7f, 1f));
                countdownNumber.schedule.Execute(() => countdownNumber.style.scale = new Scale(Vector3.one));
            }
        }

        /// <summary>
        /// Returns an element's box in screen pixels. Panel units are scaled by the screen width
        /// over the panel width for both axes; a 1920-unit panel on a 3840-pixel screen doubles
        /// every value.
        /// </summary>
        public bool TryGetScreenRect(string name, out Rect rect)
        {
            rect = default;
            if(!named.TryGetValue(name, out var element)) named[name] = element = root?.Q<VisualElement>(name);
            var width = root?.panel?.visualTree.layout.width ?? 0f;
            // Fails before the first layout (width 0 or a NaN bound) and for unknown names.
            if(element == null || width <= 0f || float.IsNaN(element.worldBound.width)) return false;
            var inPixels = Screen.width / width;
            var bound = element.worldBound;
            rect = new Rect(bound.x * inPixels, bound.y * inPixels, bound.width * inPixels, bound.height * inPixels);
            // Boxes no wider than one pixel count as not found.
            return rect.width > 1f;
        }

        /// <summary>
        /// Labels are added as the feed grows and are reused afterwards, never removed.
        /// </summary>
        readonly List<Label> feedLabels = new List<Label>();
        VisualElement feedBox, abilitiesShown, ringShown;

        /// <summary>
        /// lines is read by index and matched to labels in order. A line older than lifetime is
        /// hidden, and labels beyond the current line count are given an infinite age so they hide
        /// too.
        /// </summary>
        public void ShowFeed(IReadOnlyList<(string text, float at)> lines, float lifetime)
        {
            if(feedBox == null) feedBox = root?.Q<VisualElement>("feed-box");
            if(feedBox == null) return;
            while(feedLabels.Count < lines.Count)
            {
                var label = new Label { pickingMode = PickingMode.Ignore };
                label.enableRichText = true;
                label.AddToClassList("feed-line");
                label.AddToClassList("f-b");
                feedBox.Add(label);
                feedLabels.Add(label);
            }
            var now = Time.unscaledTime;
            for(var i = 0; i < feedLabels.Count; i++)
            {
                var age = i < lines.Count ? now - lines[i].at : float.MaxValue;
                var show = age < lifetime;
                feedLabels[i].style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
                if(show)
                {
                    // The text is reassigned only when it differs, which skips relayout for
                    // unchanged lines.
                    if(feedLabels[i].text != lines[i].text) feedLabels[i].text = lines[i].text;
                    // Fades over the last 1.5 s of life: with lifetime 6, a line aged 5.25 is at
                    // opacity 0.5, and younger lines are clamped to 1.
                    feedLabels[i].style.opacity = Mathf.Clamp01((lifetime - age) / BeatFar);
                }
            }
        }

        /// <summary>
        /// Each call replaces the current callout and restarts its timer. UpdateTelemetry sets
        /// opacity to zero at calloutHideTime and hides the card 0.3 s later.
        /// </summary>
        public void ShowCallout(string primary, string secondary, Color color, bool big, float duration = 2.5f)
        {
            if(centerCalloutWrapper == null) return;
            centerCalloutWrapper.style.opacity = 1f;
            if(calloutPrimaryText != null)
            {
                calloutPrimaryText.text = primary;
                calloutPrimaryText.style.color = color;
                calloutPrimaryText.style.textShadow = new TextShadow { color = new Color(color.r, color.g, color.b, 0.8f), blurRadius = 12f };
                calloutPrimaryText.EnableInClassList("callout-big", big);
            }
            if(calloutSecondaryText != null)
            {
                calloutSecondaryText.text = secondary ?? "";
                // The secondary line is removed from layout when empty so the card shrinks to the
                // primary text.
                calloutSecondaryText.style.display = string.IsNullOrEmpty(secondary) ? DisplayStyle.None : DisplayStyle.Flex;
            }
            centerCalloutWrapper.style.display = DisplayStyle.Flex;
            calloutHideTime = Time.unscaledTime + duration;

            // Subtle pop-in scale animation
            var card = centerCalloutWrapper.Q<VisualElement>("callout-card");
            if(card != null)
            {
                card.style.scale = new Scale(new Vector3(0.85f, 0.85f, 1f));
                card.schedule.Execute(() => card.style.scale = new Scale(Vector3.one));
            }
        }

        /// <summary>Dips the keys so the track can be seen clearly, without losing them</summary>
        public void VeilControlsHint(bool veiled)
        {
            if(controlsHintWrapper != null) controlsHintWrapper.EnableInClassList("controls-hint-veiled", veiled);
        }

        /// <summary>
        /// Reading the inline style first skips a style write when nothing changes; a null element
        /// is ignored.
        /// </summary>
        static void SetShown(VisualElement element, bool shown)
        {
            // Only when it changes
            var display = shown ? DisplayStyle.Flex : DisplayStyle.None;
            if(element != null && element.style.display != display) element.style.display = display;
        }

        /// <summary>
        /// The per-tick entry point. It needs Initialize first and a non-null session, and a null
        /// player actor leaves the vehicle readouts untouched. The slot, Seeker warning and
        /// standings are updated last, after the held gadget has been read.
        /// </summary>
        public void UpdateTelemetry(MatchSession session, VehicleActor playerActor, Vector2 gForce, string districtName)
        {
            if(!isInitialized || root == null || session == null) return;
            // A change of language rebuilds the cached words on the next tick
            if(shownLanguage != Loc.Version)
            {
                shownLanguage = Loc.Version;
                // Sets the cached keys of word-bearing readouts to values no reading produces, so
                // they re-render in the new language on this same tick.
                shownWreck = cachedBadge = cachedMinutes = countdownShown = int.MinValue;
                seekerShown = -1;
                System.Array.Fill(standingKeys, -1);
            }
            // The first frame of a match lights the tubes up
            if(!struck)
            {
                // The speed tube lights 0.25 s and the ability tube 0.55 s after ignition.
                struck = true;
                speedFlicker.Ignite(Time.unscaledTime, 0.25f);
                abilityFlicker.Ignite(Time.unscaledTime, 0.55f);
            }

            // Callout vanish timer
            if(centerCalloutWrapper != null && centerCalloutWrapper.style.display == DisplayStyle.Flex && Time.unscaledTime >= calloutHideTime)
            {
                centerCalloutWrapper.style.opacity = 0f;
                if(Time.unscaledTime >= calloutHideTime + 0.3f)
                {
                    centerCalloutWrapper.style.display = DisplayStyle.None;
                }
            }
            UpdateCountdown(session, playerActor != null ? playerActor.Motor : null);
            if(playerActor != null) rearView?.Show(playerActor, session);

            // District names are compared by reference, so a new string instance with the same
            // text is upper-cased and assigned again.
            if(radarDistrictName != null && !string.IsNullOrEmpty(districtName) && !ReferenceEquals(districtName, cachedDistrict))
            {
                cachedDistrict = districtName;
                radarDistrictName.text = StreetTracker.Caps(districtName);
            }

            var motor = playerActor != null ? playerActor.Motor : null;
            if(motor != null)
            {
                // The absolute speed is multiplied by 3.6, the factor from metres per second to
                // kilometres per hour, so reversing also reads positive.
                var speed = Mathf.RoundToInt(Mathf.Abs(motor.Speed) * 3.6f);
                if(speed != cachedSpeed)
                {
                    cachedSpeed = speed;
                    if(telemetrySpeedVal != null) telemetrySpeedVal.text = speed.ToString();
                }
                var gear = VehiclePresentation.GearOf(motor);
                if(gear != cachedGear)
                {
                    cachedGear = gear;
                    if(telemetryGearVal != null) telemetryGearVal.text = gear;
                }
                // The tube is scaled to boost top speed, with a floor of 1 against division by
                // zero. It is tinted with the boost colour once the speed is more than 1 above
                // normal top speed.
                var top = Mathf.Max(1f, motor.Tuning.BoostTopSpeed * 3.6f);
                speedRing?.ShowCharge(motor.LaunchCharge);
                if(speedTube != null && speedRing != null)
                {
                    var now = Time.unscaledTime;
                    speedTube.Lit = Mathf.Clamp01(Mathf.Abs(motor.Speed) * 3.6f / top);
                    speedTube.Tint = speed > motor.Tuning.TopSpeed * 3.6f + 1f ? speedRing.Boost : speedRing.Fill;
                    speedTube.SetLevel(0, speedFlicker.Level(0, now, true));
                    speedTube.Render(now);
                }

                // A zero boost capacity shows an empty gauge. The width changes only when the
                // ratio moves by more than 1%.
                var boostRatio = motor.Tuning.BoostCapacity > 0f ? Mathf.Clamp01(motor.BoostEnergy / motor.Tuning.BoostCapacity) : 0f;
                if(Mathf.Abs(boostRatio - cachedBoostRatio) > 0.01f)
                {
                    cachedBoostRatio = boostRatio;
                    if(boostGaugeFill != null) boostGaugeFill.style.width = Length.Percent(boostRatio * 100f);
                }

                // G-forces are cached in hundredths, matching the two decimals shown.
                var gLatInt = Mathf.RoundToInt(gForce.x * 100f);
                var gLonInt = Mathf.RoundToInt(gForce.y * 100f);
                if(gForceLabel != null && (gLatInt != cachedGLat || gLonInt != cachedGLon))
                {
                    cachedGLat = gLatInt;
                    cachedGLon = gLonInt;
                    // Negative values already carry their own minus sign, so only non-negative
                    // values get a plus. For example, 0.3 shows +0.30 and −0.456 shows −0.46.
                    gForceLabel.text = Loc.F("G-LAT: {0}{1:0.00}   G-LON: {2}{3:0.00}",
                        (gLatInt >= 0 ? "+" : ""), gLatInt / 100.0f, (gLonInt >= 0 ? "+" : ""), gLonInt / 100.0f);
                }
            }

            // Match Timer Rendering (Split MM : SS with explicit zero padding)
            var seconds = Mathf.CeilToInt(hud != null && hud.ArenaComponent != null && hud.ArenaComponent.Racing != null
                        ? hud.ArenaComponent.RaceTimeLeft : (float)session.Remaining);
            // −1 and −2 stand for overtime and live flag; otherwise the value is whole minutes.
            // 125 s left shows 02:05, and 124.2 s rounds up to the same.
            var min = session.Phase == MatchPhase.SuddenDeath ? -1 : session.LiveFlag ? -2 : seconds / 60;
            var sec = seconds % 60;
            if(min != cachedMinutes || sec != cachedSeconds)
            {
                cachedMinutes = min;
                cachedSeconds = sec;
                cachedTimerStr = min == -1 ? Loc.T("OVERTIME") : min == -2 ? Loc.T("LIVE FLAG") : $"{min:00}:{sec:00}";
                if(matchTimerLabel != null) matchTimerLabel.text = cachedTimerStr;
            }

            // Dynamic Match Mode & Scoreboard Rendering
            var teams = session.Rules.TeamPlay;
            if(matchModeLabel != null)
                matchModeLabel.text = ModeName(session.Rules.Mode);

            // The cyan and pink caches hold whichever pair the active branch shows: team scores,
            // race place and field size, or own score and best rival score.
            if(teams)
            {
                var greenScore = session.TeamScore(0);
                var amberScore = session.TeamScore(1);
                if(greenScore != cachedScoreCyan || amberScore != cachedScorePink)
                {
                    cachedScoreCyan = greenScore;
                    cachedScorePink = amberScore;
                    if(scoreCyanLabel != null)
                        scoreCyanLabel.text = greenScore.ToString();
                    if(scorePinkLabel != null)
                        scorePinkLabel.text = amberScore.ToString();
                }
            }
            else if(hud != null && hud.ArenaComponent != null && hud.ArenaComponent.Racing != null)
            {
                // A race's score is its place
                var race = hud.ArenaComponent.Racing;
                var racers = session.Participants.Count;
                // A single racer has no place, and place 0 clears both labels.
                var place = racers > 1 ? race.PlaceOf(hud.LocalPlayerIndex) : 0;
                if(place != cachedScoreCyan || racers != cachedScorePink)
                {
                    cachedScoreCyan = place; cachedScorePink = racers;
                    if(scoreCyanLabel != null) scoreCyanLabel.text = place > 0 ? $"P{place}" : "";
                    if(scorePinkLabel != null) scorePinkLabel.text = place > 0 ? $"/{racers}" : "";
                }
            }
            else
            {
                var playerParticipant = hud != null ? hud.LocalPlayerIndex : 0;
                var playerScore = session.ScoreFor(playerParticipant);
                var rivalScore = 0;
                // The pink score is the highest among all other participants, or 0 when the player
                // is alone.
                for(int i = 0; i < session.Participants.Count; i++)
                {
                    if(session.Participants[i].ParticipantId != playerParticipant)
                        rivalScore = Mathf.Max(rivalScore, session.ScoreFor(session.Participants[i].ParticipantId));
                }
                if(playerScore != cachedScoreCyan || rivalScore != cachedScorePink)
                {
                    cachedScoreCyan = playerScore;
                    cachedScorePink = rivalScore;
                    if(scoreCyanLabel != null) scoreCyanLabel.text = playerScore.ToString();
                    if(scorePinkLabel != null) scorePinkLabel.text = rivalScore.ToString();
                }
            }

            // Objective Label Rendering
            var wrecking = hud != null && hud.ArenaComponent != null ? hud.ArenaComponent.Wrecking : null;
            // The race line takes priority over the horde line, which takes priority over the ball
            // line. Any of them replaces the wreck and flag objectives.
            var race2 = hud != null && hud.ArenaComponent != null ? (hud.ArenaComponent.RaceLine() ?? hud.ArenaComponent.HordeLine() ?? hud.ArenaComponent.BallLine()) : null;
            if(matchObjectiveLabel != null && race2 != null)
            {
                // Only assigned when the line has changed
                if(matchObjectiveLabel.text != race2) matchObjectiveLabel.text = race2;
            }
            else if(matchObjectiveLabel != null && wrecking != null)
            {
                var player = hud.LocalPlayerIndex;
                var down = wrecking.IsWrecked(player);
                var arena = hud.ArenaComponent;
                if(arena.Throwdown)
                {
                    // The arena hands back its own change key along with the line, and the label
                    // is rewritten only when that key moves.
                    var line = arena.IslandObjective(player, out var key);
                    if(key != shownWreck) { shownWreck = key; matchObjectiveLabel.text = line; }
                }
                else if(arena.LastCar)
                {
                    var health = Mathf.CeilToInt((float)wrecking.HealthOf(player));
                    var atRisk = !arena.InsideClosing(arena.Vehicles[player].Motor.Body.position);
                    // Packs the running count, in-or-out of the closing area and health into one
                    // number: 3 running, inside, health 75 gives 31075. −1 is used while the
                    // player is a ghost.
                    var key = down ? -1 : wrecking.Running * 10000 + (atRisk ? 2000 : 1000) + health;
                    if(key != shownWreck)
                    {
                        shownWreck = key;
                        matchObjectiveLabel.text = down ? Loc.T("GHOST · PUSH THEM OUT") : atRisk ? Loc.F("OUTSIDE THE AREA · HEALTH {0}", health) : Loc.F("HEALTH {0} · {1} RUNNING", health, wrecking.Running);
                    }
                }
                else
                {
                    var inside = !down && arena.InHotZone(arena.Vehicles[player].Motor.Body.position);
                    // A wrecked player is stored as −(seconds until back + 1), so 2.4 s rounds up
                    // to 3 and is stored as −4, read back as "BACK IN 3". Being in the hot zone
                    // adds 1000 to health.
                    var key = down ? -(Mathf.CeilToInt((float)wrecking.BackIn(player, session.Elapsed)) + 1) : Mathf.CeilToInt((float)wrecking.HealthOf(player)) + (inside ? 1000 : 0);
                    if(key != shownWreck)
                    {
                        shownWreck = key;
                        matchObjectiveLabel.text = down ? Loc.F("WRECKED · BACK IN {0}", -key - 1) : inside ? Loc.F("HEALTH {0} · HOT ZONE X{1:0}", key - 1000, 2f) : Loc.F("HEALTH {0} · HIT TO SCORE", key);
                    }
                }
            }
            else if(matchObjectiveLabel != null)
            {
                // Flag objective: the text is chosen by who carries the flag, the local player,
                // someone else, or nobody.
                var playerParticipant = hud != null ? hud.LocalPlayerIndex : 0;
                var carrier = session.CarrierId;
                if(carrier != null && carrier == playerParticipant)
                    matchObjectiveLabel.text = Loc.T("DELIVER THE FLAG");
                else if(carrier != null)
                    matchObjectiveLabel.text = Loc.T("INTERCEPT CARRIER");
                else
                    matchObjectiveLabel.text = Loc.T("RACE TO THE FLAG");
            }

            // Overdrive is ignored in ball modes, which also hides the ability readouts below.
            var drive = playerActor != null && !session.Rules.Balls ? playerActor.Overdrive : null;

            // Ball modes have neither the abilities nor the ring
            var balls = session.Rules.Balls;
            // Both containers are looked up lazily on first use and then cached.
            SetShown(abilitiesShown ?? (abilitiesShown = root.Q<VisualElement>("abilities-container")), !balls);
            SetShown(ringShown ?? (ringShown = root.Q<VisualElement>("ability-ring")), !balls);

            // Runs before RenderSlot so the slot sees this tick's held gadget.
            UpdateHeld(session.HeldPowerUp(hud != null ? hud.LocalPlayerIndex : 0, 0));

            if(drive != null && !balls)
            {
                var full = !drive.Active && drive.Charge >= 0.99f;
                // One number holds the whole state. While active it is −(seconds left rounded up)
                // − 1, so 3.2 s gives −5 and reads "ON 4S". A charge of 0.99 or more gives 100,
                // meaning ready. Otherwise it is the rounded percentage capped at 99, so an
                // almost-full bar never reads as ready.
                var badge = drive.Active ? -Mathf.CeilToInt(drive.TimeRemaining) - 1
                          : full ? 100
                          : Mathf.Min(99, Mathf.RoundToInt(drive.Charge * 100f));
                // A change of ability name also rewrites the label, even when the badge number
                // stays the same.
                if(abilityLabel != null && (badge != cachedBadge || drive.AbilityName != cachedAbility))
                {
                    var name = drive.AbilityName ?? Loc.T("ABILITY");
                    abilityLabel.text = badge < 0 ? Loc.F("{0} · ON {1}S", name, -badge - 1)
                                        : badge == 100 ? name
                                        : Loc.F("{0} · {1}%", name, badge);
                    abilityLabel.EnableInClassList("ability-ring-ready", badge == 100 || badge < 0);
                    if(abilityKey != null)
                    {
                        abilityKey.text = TouchUi.On ? "TAP" : PlayerDevice.Pad ? "RT" : "F";
                        abilityKey.style.display = badge == 100 ? DisplayStyle.Flex : DisplayStyle.None;
                    }
                    // The key flashes once, on the change into the ready state.
                    if(badge == 100 && cachedBadge != 100) Pop(null, abilityKey);
                    cachedBadge = badge;
                    cachedAbility = drive.AbilityName;
                }
                // While ready, the key's opacity pulses between 0.55 and 1, three peaks per
                // second.
                if(full && abilityKey != null)
                    abilityKey.style.opacity = 0.55f + 0.45f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * Mathf.PI * 3f));
                if(abilityTube != null && speedRing != null)
                {
                    var now = Time.unscaledTime;
                    // While active, the tube drains over the last 5 s of the remaining time. While
                    // charging, it shows the charge.
                    abilityTube.Lit = drive.Active ? Mathf.Clamp01(drive.TimeRemaining / 5f) : drive.Charge;
                    abilityTube.Tint = speedRing.Ability;
                    // The tube flickers while not full. It is dimmed to 45% while charging and at
                    // full brightness when ready or active.
                    abilityTube.SetLevel(0, abilityFlicker.Level(0, now, !full) * (full || drive.Active ? 1f : 0.45f));
                    abilityTube.Render(now);
                }
            }
            if(abilityTube != null && abilityShown != (drive != null))
            {
                abilityShown = drive != null;
                abilityTube.style.display = abilityShown ? DisplayStyle.Flex : DisplayStyle.None;
            }
            // The slot and warnings run on every tick, even with no player actor; both handle a
            // null player.
            RenderSlot(session, playerActor);
            UpdateWarnings(session, playerActor);
            UpdateStandings(session);
        }

        readonly Label[] standingPositions = new Label[4], standingNames = new Label[4], standingScores = new Label[4];
        /// <summary>
        /// One key per row. −1 never matches a real key, so rows reset to −1 are rewritten.
        /// </summary>
        readonly int[] standingKeys = { -1, -1, -1, -1 };

        /// <summary>
        /// Fills up to four rows in the order of session.Participants, numbered by row. A row is
        /// rewritten only when its participant, its "you" marker or its score changes.
        /// </summary>
        void UpdateStandings(MatchSession session)
        {
            if(session.Participants == null) return;
            var count = Mathf.Min(4, session.Participants.Count);
            for(var i = 0; i < count; i++)
            {
                var entry = session.Participants[i];
                var score = session.ScoreFor(entry.ParticipantId);
                var you = hud != null && entry.ParticipantId == hud.LocalPlayerIndex;
                // Packs the participant, whether it is the local player, and the score.
                // Participant 2 as the local player with 35 points gives (2×2+1)×10000+35 = 50035.
                var key = (entry.ParticipantId * 2 + (you ? 1 : 0)) * 10000 + score;
                if(standingKeys[i] == key) continue;                 // unmoved rows cost no layout
                standingKeys[i] = key;
                if(standingPositions[i] != null) standingPositions[i].text = (i + 1).ToString();
                if(standingNames[i] != null) standingNames[i].text = you ? Loc.T("YOU") : Loc.F("RUNNER {0}", entry.ParticipantId + 1);
                if(standingScores[i] != null) standingScores[i].text = score.ToString();
            }
        }

        /// <summary>The launch charge drawn as a gold arc around the speedometer, plus the ring's colours from the stylesheet</summary>
        sealed class SpeedRing : VisualElement
        {
            /// <summary>
            /// The arc starts at 135° and can sweep 270° clockwise, leaving a 90° gap at the
            /// bottom.
            /// </summary>
            const float Start = 135f;
            const float Sweep = 270f;
            const float Width = 7f;
            /// <summary>
            /// The charge is quantised to 1/180 steps, so small changes do not each cause a
            /// repaint.
            /// </summary>
            const float Steps = 180f;

            /// <summary>
            /// Colours can be overridden from the stylesheet through these custom properties; until
            /// then the defaults below apply.
            /// </summary>
            static readonly CustomStyleProperty<Color> FillColour = new CustomStyleProperty<Color>("--ring-fill");
            static readonly CustomStyleProperty<Color> BoostColour = new CustomStyleProperty<Color>("--ring-boost");
            static readonly CustomStyleProperty<Color> ChargeColour = new CustomStyleProperty<Color>("--ring-charge");
            static readonly CustomStyleProperty<Color> AbilityColour = new CustomStyleProperty<Color>("--ring-ability");

            float charged;
            Color gold = new Color(1f, 0.72f, 0f);

            public Color Fill { get; private set; } = new Color(0f, 0.94f, 1f);
            public Color Boost { get; private set; } = new Color(1f, 0.165f, 0.52f);
            public Color Ability { get; private set; } = new Color(1f, 0.165f, 0.52f);

            /// <summary>
            /// Fills its parent, ignores pointer input, draws through Draw and re-reads its colours
            /// whenever styles resolve.
            /// </summary>
            public SpeedRing()
            {
                pickingMode = PickingMode.Ignore;
                AddToClassList("speedo-ring-art");
                style.position = Position.Absolute;
                style.left = style.top = style.right = style.bottom = 0f;
                generateVisualContent += Draw;
                RegisterCallback<CustomStyleResolvedEvent>(_ => Resolve());
            }

            /// <summary>
            /// Only the properties the stylesheet defines are replaced; the others keep their
            /// current values. A repaint follows so the arc picks up the new charge colour.
            /// </summary>
            void Resolve()
            {
                var custom = customStyle;
                if(custom.TryGetValue(FillColour, out var fill)) Fill = fill;
                if(custom.TryGetValue(BoostColour, out var boost)) Boost = boost;
                if(custom.TryGetValue(ChargeColour, out var charge)) gold = charge;
                if(custom.TryGetValue(AbilityColour, out var ability)) Ability = ability;
                MarkDirtyRepaint();
            }

            /// <summary>
            /// A charge of 0.503 steps to 91/180 ≈ 0.506. Equal steps below full skip the repaint,
            /// while a full charge repaints on every call.
            /// </summary>
            public void ShowCharge(float charge)
            {
                var stepped = Mathf.Round(Mathf.Clamp01(charge) * Steps) / Steps;
                // A full charge keeps repainting so that it can pulse
                if(stepped == charged && stepped < 1f) return;
                charged = stepped;
                MarkDirtyRepaint();
            }

            void Draw(MeshGenerationContext context)
            {
                // Nothing is drawn at zero charge.
                if(charged <= 0.002f) return;
                var rect = contentRect;
                var painter = context.painter2D;
                painter.lineCap = LineCap.Round;
                painter.lineWidth = Width * 0.6f;
                var colour = gold;
                // At full charge the gold's alpha pulses between 55% and 100% of its value, three
                // peaks per second, through the repaints ShowCharge keeps requesting.
                if(charged >= 1f) colour.a *= 0.55f + 0.45f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * Mathf.PI * 3f));
                painter.strokeColor = colour;
                painter.BeginPath();
                // The radius sits 18.2 units inside the smaller half-dimension, and the line is
                // 4.2 wide. The end angle grows with the charge up to the full 270° sweep.
                painter.Arc(rect.center, Mathf.Min(rect.width, rect.height) / 2f - Width * 2.6f, Start, Start + Sweep * charged, ArcDirection.Clockwise);
                painter.Stroke();
            }
        }
    }
}
