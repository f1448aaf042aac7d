/*
 * Tracks a "heat" score for whichever participant holds the flag and turns it into star levels,
 * announcements and rewards. Each physics step, FixedUpdate first reads new match-history entries
 * and cashes in heat on a flag capture. It then checks whether the carrier changed, paying a
 * bounty to an enemy who took the flag from a carrier with heat, and resets heat. Last, it adds
 * heat for the current carrier from time, speed and nearby opponents. A rise in stars is announced
 * once per level, and a siren pulses at three or more stars. Initialize must supply the arena
 * before any of this runs.
 */
using System.Collections.Generic;
using Cyviro.Core;
using UnityEngine;

namespace Cyviro
{
    public sealed class CarrierHeat : MonoBehaviour
    {
        /// <summary>
        /// Rises only while a carrier is held. ResetHeat returns it to zero on each carrier change
        /// or capture, and AddHeatPoints never lets it go below zero.
        /// </summary>
        public float HeatPoints { get; private set; }
        public float PossessionTime { get; private set; }
        public float EvasionScore { get; private set; }
        /// <summary>
        /// Best star count reached across all possessions. ResetHeat leaves it and
        /// TotalBountiesClaimed untouched, so both keep counting for the component's lifetime.
        /// </summary>
        public int MaxHeatAchieved { get; private set; }
        public int TotalBountiesClaimed { get; private set; }

        /// <summary>
        /// Heat needed for each star. At the minimum rate of 1 point per second, the first star
        /// takes 20 s and the fifth takes 200 s.
        /// </summary>
        public const float Star1Threshold = 20f;
        public const float Star2Threshold = 45f;
        public const float Star3Threshold = 80f;
        public const float Star4Threshold = 130f;
        public const float Star5Threshold = 200f;

        /// <summary>
        /// Returns the highest threshold reached, checked from five down. For example, 50 heat is
        /// past 45 but not 80, giving 2 stars.
        /// </summary>
        public int HeatStars
        {
            get
            {
                if (HeatPoints >= Star5Threshold) return 5;
                if (HeatPoints >= Star4Threshold) return 4;
                if (HeatPoints >= Star3Threshold) return 3;
                if (HeatPoints >= Star2Threshold) return 2;
                if (HeatPoints >= Star1Threshold) return 1;
                return 0;
            }
        }

        public string HeatTitle
        {
            get
            {
                switch (HeatStars)
                {
                    case 5: return Loc.T("MOST WANTED");
                    case 4: return Loc.T("CODE RED");
                    case 3: return Loc.T("APEX FUGITIVE");
                    case 2: return Loc.T("PRIORITY TARGET");
                    case 1: return Loc.T("WANTED");
                    default: return Loc.T("FLAG CARRIER");
                }
            }
        }

        private PrototypeArena arena;
        /// <summary>
        /// -1 means "no carrier" and matches the default FixedUpdate uses when the session has
        /// none, so a first step with no carrier counts as no change.
        /// </summary>
        private int lastCarrierId = -1;
        /// <summary>
        /// Highest star level already announced for the current carrier. It also sets the bounty
        /// size passed to OnCarrierChanged.
        /// </summary>
        private int lastMilestoneStars;
        private float nextSirenPulse;
        private SirenDuty sirenDuty;
        /// <summary>
        /// Count of session events already handled. Because it starts at zero, the first step reads
        /// whatever history is already recorded.
        /// </summary>
        private int seenEvents;

        public void Initialize(PrototypeArena owner)
        {
            arena = owner;
            ResetHeat();
        }

        public void ResetHeat()
        {
            HeatPoints = 0f;
            PossessionTime = 0f;
            EvasionScore = 0f;
            lastMilestoneStars = 0;
            nextSirenPulse = 0f;
            sirenDuty = default(SirenDuty);
        }

        /// <summary>
        /// Adds or removes heat, clamps at zero and updates MaxHeatAchieved. It does not announce
        /// stars, so a jump is announced on the next FixedUpdate as one event at the new level,
        /// skipping any levels passed over.
        /// </summary>
        public void AddHeatPoints(float points)
        {
            HeatPoints = Mathf.Max(0f, HeatPoints + points);
            int stars = HeatStars;
            if (stars > MaxHeatAchieved) MaxHeatAchieved = stars;
        }

        private void FixedUpdate()
        {
            if (arena == null || arena.Session == null) return;
            MatchSession session = arena.Session;
            int carrierId = session.CarrierId.GetValueOrDefault(-1);
            IReadOnlyList<MatchEvent> history = session.History;
            // RecordedEvents - seenEvents is the number of events since the last step, capped at
            // the history length so the start index is never negative. For example, 105 recorded,
            // 100 seen and 64 kept reads indices 59 to 63. A zero or negative count runs no
            // iterations.
            int append = Mathf.Min(session.RecordedEvents - seenEvents, history.Count);
            for (int i = history.Count - append; i < history.Count; i++)
            {
                MatchEvent ev = history[i];
                if (ev.Kind == MatchEventKind.FlagCaptured && ev.ParticipantId.HasValue)
                    CashInGetaway(ev.ParticipantId.Value);
            }
            seenEvents = session.RecordedEvents;

            // This runs after capture handling. A capture seen in this step has already reset
            // lastMilestoneStars to zero through CashInGetaway, so the carrier change that follows
            // pays no bounty. OnCarrierChanged must run before ResetHeat because it needs the old
            // id and star count.
            if (carrierId != lastCarrierId)
            {
                OnCarrierChanged(lastCarrierId, carrierId, lastMilestoneStars);
                lastCarrierId = carrierId;
                ResetHeat();
            }

            // Heat only builds while a valid carrier with a body exists and the session is in
            // play.
            if (carrierId < 0 || !session.InPlay) return;
            if (carrierId >= arena.Vehicles.Count) return;
            VehicleActor carrier = arena.Vehicles[carrierId];
            if (carrier == null || carrier.Motor == null || carrier.Motor.Body == null) return;

            float dt = Time.fixedDeltaTime;
            PossessionTime += dt;

            // Accumulate heat scaling over time and speed
            float heatPerSecond = dt * 1.0f; // 1.0 point per second at minimum
            // heatPerSecond already holds this step's increment scaled by dt: 1.0 per second base,
            // 0.6 more above speed 20 and 1.8 more with an opponent near. That is at most 3.4
            // points per second, which reaches the first star in about 5.9 s.
            if (Mathf.Abs(carrier.Motor.Speed) > 20f)
            {
                heatPerSecond += dt * 0.6f; // bonus heat for driving at high speed
            }

            // Check proximity of adversaries
            Vector3 carrierPos = carrier.Motor.Body.position;
            bool adversaryClose = false;
            // Stops at the first non-teammate within 16 m (256 is 16 squared), comparing squared
            // distances to avoid a square root. Teammates of the carrier never count.
            for (int i = 0; i < arena.Vehicles.Count; i++)
            {
                VehicleActor v = arena.Vehicles[i];
                if (v == null || v == carrier || v.Motor == null || v.Motor.Body == null) continue;
                if (session.AreTeammates(carrierId, v.ParticipantId)) continue;
                float distSq = (v.Motor.Body.position - carrierPos).sqrMagnitude;
                if (distSq < 256f) // < 16m
                {
                    adversaryClose = true;
                    break;
                }
            }

            if (adversaryClose)
            {
                heatPerSecond += dt * 1.8f; // significant bonus for evading a close chaser
                // EvasionScore grows at the same 1.8 per second as this bonus, and only while an
                // opponent is close.
                EvasionScore += dt * 1.8f;
            }

            HeatPoints += heatPerSecond;
            int stars = HeatStars;
            if (stars > MaxHeatAchieved) MaxHeatAchieved = stars;

            // Heat never falls during a possession, so each star level is announced at most once
            // per carrier until ResetHeat zeroes lastMilestoneStars.
            if (stars > lastMilestoneStars)
            {
                lastMilestoneStars = stars;
                OnStarEscalated(carrierId, stars, carrier.Motor.Body.position);
            }

            // Periodic escalated siren while at 3+ heat.
            float duty = sirenDuty.Gain(Time.time, stars >= 3);
            // A pulse needs a positive duty from sirenDuty and the pulse time to have passed.
            // Since ResetHeat sets nextSirenPulse to zero, the first pulse comes as soon as the
            // duty allows. After that it repeats every 4.5 s at four or more stars, with a higher
            // pitch, or every 7 s below that.
            if (duty > 0f && Time.time >= nextSirenPulse)
            {
                nextSirenPulse = Time.time + (stars >= 4 ? 4.5f : 7f);
                arena.Feedback?.PlayCueAt(carrierPos, ProceduralSounds.PoliceSiren, 0.5f, stars >= 4 ? 1.15f : 1f);
            }
        }

        /// <summary>
        /// Plays per-level sounds and bursts at the carrier's position and shows a HUD callout.
        /// Levels 1 and 3 show a callout to everyone, with other players seeing the carrier's name.
        /// Levels 2 and 4 show one only to the local carrier, and level 5 shows the same callout to
        /// all. The HUD is looked up on the arena and skipped if absent.
        /// </summary>
        private void OnStarEscalated(int carrierId, int stars, Vector3 position)
        {
            bool isLocal = carrierId == arena.LocalParticipant;
            PrototypeHud hud = arena.GetComponent<PrototypeHud>();
            // Falls back to a "Car #id" label when the id is outside the vehicle list.
            string carrierName = carrierId < arena.Vehicles.Count ? arena.Vehicles[carrierId].name : Loc.F("Car #{0}", carrierId);

            switch (stars)
            {
                case 1:
                    arena.Feedback?.PlayCueAt(position, ProceduralSounds.RadioChirp, 0.8f, 1.1f);
                    if (isLocal)
                    {
                        hud?.ShowCallout(Loc.T("★ HEAT LEVEL 1: WANTED"), new Color(1f, 0.85f, 0.2f), false, Loc.T("Evasion builds bounty"));
                    }
                    else
                    {
                        hud?.ShowCallout(Loc.F("★ BOUNTY TARGET: {0} (HEAT 1)", carrierName), new Color(1f, 0.85f, 0.2f), false);
                    }
                    break;

                case 2:
                    arena.Feedback?.PlayCueAt(position, ProceduralSounds.RadioChirp, 0.85f, 1.25f);
                    arena.Feedback?.BurstAt(position, 8f, new Color(1f, 0.75f, 0.15f));
                    if (isLocal)
                    {
                        hud?.ShowCallout(Loc.T("★★ HEAT LEVEL 2: PRIORITY TARGET"), new Color(1f, 0.75f, 0.15f), false, Loc.T("+36% Steal Bounty"));
                    }
                    break;

                case 3:
                    arena.Feedback?.PlayCueAt(position, ProceduralSounds.PoliceSiren, 0.85f, 1f);
                    arena.Feedback?.BurstAt(position, 10f, new Color(1f, 0.45f, 0.15f));
                    if (isLocal)
                    {
                        hud?.ShowCallout(Loc.T("★★★ HEAT LEVEL 3: APEX FUGITIVE"), new Color(1f, 0.45f, 0.15f), true, Loc.T("Pursuers coordinating pincers!"));
                    }
                    else
                    {
                        hud?.ShowCallout(Loc.F("★★★ APEX TARGET: {0} (+54% BOUNTY)", carrierName), new Color(1f, 0.45f, 0.15f), false);
                    }
                    break;

                case 4:
                    arena.Feedback?.PlayCueAt(position, ProceduralSounds.PoliceSiren, 0.95f, 1.2f);
                    arena.Feedback?.PlayAnnouncer(ProceduralSounds.AnnouncerThreat, 0.95f);
                    arena.Feedback?.BurstAt(position, 12f, new Color(1f, 0.25f, 0.2f));
                    if (isLocal)
                    {
                        hud?.ShowCallout(Loc.T("★★★★ HEAT LEVEL 4: CODE RED"), new Color(1f, 0.25f, 0.2f), true, Loc.T("Heavy Pursuit Inbound!"));
                    }
                    break;

                case 5:
                    arena.Feedback?.PlayAnnouncer(ProceduralSounds.AnnouncerMostWanted, 1f);
                    arena.Feedback?.PlayCueAt(position, ProceduralSounds.PoliceSiren, 1f, 1f);
                    arena.Feedback?.BurstAt(position, 16f, new Color(1f, 0.15f, 0.15f));
                    hud?.ShowCallout(Loc.T("★★★★★ MAX HEAT: MOST WANTED ★★★★★"), new Color(1f, 0.15f, 0.15f), true, Loc.T("Maximum Bounty: Instant Overdrive & Boost!"));
                    break;
            }
        }

        /// <summary>
        /// Pays a bounty when the flag passes to a valid vehicle that is not a teammate of the
        /// previous carrier, scaled by the star level announced for that carrier. Nothing happens
        /// if there was no previous carrier, if it never reached one star, or if the flag was
        /// dropped (new id -1).
        /// </summary>
        private void OnCarrierChanged(int oldCarrierId, int newCarrierId, int stars)
        {
            if (oldCarrierId < 0 || stars < 1) return; // No bounty if heat wasn't built

            PrototypeHud hud = arena.GetComponent<PrototypeHud>();
            string oldCarrierName = oldCarrierId < arena.Vehicles.Count ? arena.Vehicles[oldCarrierId].name : Loc.F("Car #{0}", oldCarrierId);

            // Did an enemy claim the flag?
            if (newCarrierId >= 0 && newCarrierId < arena.Vehicles.Count &&
                newCarrierId != oldCarrierId && arena.Session != null &&
                !arena.Session.AreTeammates(oldCarrierId, newCarrierId))
            {
                // The count goes up before the target's motor is checked, so a claim is counted
                // even when no rewards are handed out.
                TotalBountiesClaimed++;
                VehicleActor target = arena.Vehicles[newCarrierId];
                if (target != null && target.Motor != null && target.Motor.Body != null)
                {
                    Vector3 pos = target.Motor.Body.position;

                    // Award full boost tank refill
                    target.Motor.RefillBoost();

                    // Award overdrive charge: 18% per heat star (max 90% at heat 5)
                    float overdriveAward = Mathf.Clamp01(0.18f * stars);
                    // Overdrive is 18% per star; for example, 3 stars gives 0.54, shown as "+54%".
                    // Stars never exceed five, so the award stays at or below 0.9.
                    target.Overdrive?.AddCharge(overdriveAward);

                    // Award Takedown Combo
                    target.Combo?.RegisterStunt(StuntKind.Takedown, 350 + (stars * 50));

                    // The takedown combo above is worth 350 plus 50 per star, which is 500 at
                    // three stars. The burst radius likewise grows by 2 per star.
                    arena.Feedback?.BurstAt(pos, 10f + stars * 2f, new Color(1f, 0.85f, 0.15f));
                    arena.Feedback?.Sparks(pos, 1.0f);
                    arena.Feedback?.PlayCueAt(pos, ProceduralSounds.PowerRestored, 1f, 1.3f);
                    arena.Feedback?.PlayAnnouncer(ProceduralSounds.AnnouncerBounty, 0.95f);

                    // Only one callout is shown: the new carrier sees its reward, the old carrier
                    // sees its loss, and anyone else sees who took whose bounty.
                    if (newCarrierId == arena.LocalParticipant)
                    {
                        arena.ChaseCamera?.Shake(0.5f);
                        hud?.ShowCallout(Loc.F("★ BOUNTY CLAIMED: +{0}% OVERDRIVE ★", Mathf.RoundToInt(overdriveAward * 100f)), new Color(1f, 0.85f, 0.15f), true, Loc.F("{0}★ Heat Takedown + Nitrous Refill!", stars));
                    }
                    else if (oldCarrierId == arena.LocalParticipant)
                    {
                        hud?.ShowCallout(Loc.F("BOUNTY LOST ({0}★ HEAT RESET)", stars), new Color(1f, 0.35f, 0.2f), false);
                    }
                    else
                    {
                        string targetName = newCarrierId < arena.Vehicles.Count ? arena.Vehicles[newCarrierId].name : Loc.F("Car #{0}", newCarrierId);
                        hud?.ShowCallout(Loc.F("{0} CLAIMED {1}'S {2}★ BOUNTY!", targetName, oldCarrierName, stars), new Color(1f, 0.85f, 0.15f), false);
                    }
                }
            }
        }

        /// <summary>
        /// Reads stars before resetting. At two or more stars it grants full overdrive with a
        /// callout. It banks the combo for any id inside the vehicle list, and resets heat in every
        /// case, even for an out-of-range id. FixedUpdate calls it for each new FlagCaptured event
        /// that names a participant.
        /// </summary>
        public void CashInGetaway(int carrierId)
        {
            int stars = HeatStars;
            if (arena != null && arena.Vehicles != null && carrierId >= 0 && carrierId < arena.Vehicles.Count)
            {
                VehicleActor v = arena.Vehicles[carrierId];
                // High heat cash-in bonus
                if (stars >= 2)
                {
                    v?.Overdrive?.AddCharge(1.0f);
                    arena.GetComponent<PrototypeHud>()?.ShowCallout(Loc.F("★ CLEAN GETAWAY: {0}★ HEAT CASHED IN! ★", stars), new Color(0.2f, 1f, 0.55f), true, Loc.T("Full Overdrive Awarded!"));
                }
                // Secure banked combo multiplier
                v?.Combo?.BankCombo();
            }
            ResetHeat();
        }
    }
}
