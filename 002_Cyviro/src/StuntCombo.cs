using UnityEngine;
using Cyviro.Core;

namespace Cyviro
{
    /// <summary>
    /// Per-driver stunt combo multiplier and banking.
    /// 
    /// KEY RULES:
    /// 1. COMBO CHAIN: Each registered stunt adds a chain hit; the multiplier rises by one
    ///    per hit: 1x -> 2x -> 3x -> 4x -> 5x (Max).
    /// 2. BREAK: BreakCombo drops the chain and zeroes out the accumulated combo points.
    /// 3. OVERDRIVE AWARD: Banked combos charge the Overdrive meter; larger combos award more.
    /// 4. TOTALS: Banked scores add to the driver's stunt totals.
    /// </summary>
    public sealed class StuntCombo : MonoBehaviour
    {
        public const float BaseDecaySeconds = 3f;
        public const int MaxMultiplier = 5;

        public int ComboScore { get; private set; }
        public int CurrentChainCount { get; private set; }
        /// <summary>Current combo multiplier, 1 to 5</summary>
        public int Multiplier { get; private set; } = 1;
        public int MaxMultiplierAchieved { get; private set; } = 1;
        public float RemainingTime { get; private set; }
        public StuntKind LastStunt { get; private set; }
        /// <summary>
        /// The combo counts as active only with at least one hit and time left; BreakCombo and
        /// FixedUpdate do nothing otherwise.
        /// </summary>
        public bool IsActive => CurrentChainCount > 0 && RemainingTime > 0f;

        // Banking metrics
        public int TotalCombosBanked { get; private set; }
        public int TotalStuntScore { get; private set; }

        private VehicleActor actor;
        private bool wasInFlowState;

        public void Initialize(VehicleActor owner)
        {
            actor = owner;
            ResetCombo();
        }

        public void ResetCombo()
        {
            Multiplier = 1;
            ComboScore = 0;
            CurrentChainCount = 0;
            RemainingTime = 0f;
            wasInFlowState = false;
        }

        /// <summary>
        /// Registers a stunt in the current chain.
        /// </summary>
        public void RegisterStunt(StuntKind kind, int basePoints = 100)
        {
            CurrentChainCount++;
            // Multiplier rises with each chain hit, maxing at 5x
            Multiplier = Mathf.Clamp(CurrentChainCount, 1, 5);
            if (Multiplier > MaxMultiplierAchieved) MaxMultiplierAchieved = Multiplier;

            LastStunt = kind;
            // Every hit resets the window to a fixed 3 s.
            RemainingTime = 3.0f;

            // Points scale with the multiplier at hit time, e.g. five 100-point hits give
            // 100+200+300+400+500 = 1500.
            int scaledPoints = basePoints * Multiplier;
            ComboScore += scaledPoints;

            // Charge the Overdrive meter per individual hit
            actor?.Overdrive?.AddCharge(scaledPoints * 0.0001f);

            // For the local player: play a combo chime, and on first reaching 5x refill the boost
            if (actor != null && actor.Arena != null && actor.ParticipantId == actor.Arena.LocalParticipant)
            {
                AudioClip comboChime = ProceduralSounds.ComboChime(Multiplier);
                if (actor.Motor != null && actor.Motor.Body != null)
                    actor.Arena?.Feedback?.PlayCueAt(actor.Motor.Body.position, comboChime, 0.85f, 1.0f);

                // wasInFlowState makes the refill and callout fire once per chain; only ResetCombo
                // clears it.
                if (Multiplier >= 5 && !wasInFlowState)
                {
                    wasInFlowState = true;

                    // Boost refill on reaching max combo
                    actor.Motor?.RefillBoost();
                    if (actor.Motor != null && actor.Motor.Body != null)
                        actor.Arena?.Feedback?.Sparks(actor.Motor.Body.position + Vector3.up * 0.5f, 1.2f, default, 2);

                    // Play the announcer tag over the chime
                    actor.Arena?.Feedback?.PlayAnnouncer(ProceduralSounds.AnnouncerMaxCombo, 0.95f);

                    var hud = actor.Arena?.GetComponent<PrototypeHud>();
                    hud?.ShowCallout(Loc.T("★★★★★ MAX COMBO FLOW STATE! ★★★★★"), new Color(0.2f, 1f, 0.85f), true, Loc.T("Instant Nitrous Refill + Max Overdrive Charge!"));
                }
            }
        }

        /// <summary>
        /// Immediately breaks the combo and zeroes out accumulated score.
        /// </summary>
        public void BreakCombo()
        {
            if (!IsActive) return;

            // Show the break callout only to the local player
            if (actor != null && actor.Arena != null && actor.ParticipantId == actor.Arena.LocalParticipant && CurrentChainCount >= 2)
            {
                var hud = actor.Arena?.GetComponent<PrototypeHud>();
                hud?.ShowCallout(Loc.T("COMBO BROKEN!"), new Color(0.85f, 0.25f, 0.2f), false, Loc.F("{0}x Stunt Chain Lost", CurrentChainCount));

                // Play glass impact SFX + announcer tag
                if (actor.Motor != null && actor.Motor.Body != null)
                    actor.Arena?.Feedback?.PlayCueAt(actor.Motor.Body.position, ProceduralSounds.GlassShatter, 0.7f, 0.9f);
                actor.Arena?.Feedback?.PlayAnnouncer(ProceduralSounds.AnnouncerComboBreaker, 0.9f);
            }

            ResetCombo();
        }

        private void FixedUpdate()
        {
            if (actor == null || !IsActive) return;

            // Bank accumulated combos once the match has concluded
            if (actor.Arena != null && actor.Arena.Session != null)
            {
                if (actor.Arena.Session.Phase == MatchPhase.MatchEnded)
                {
                    BankCombo();
                    return;
                }
                // Outside play the timer does not run, so the combo neither decays nor banks until
                // play resumes.
                if (!actor.Arena.Session.InPlay) return; // Freeze decay while not in play
            }

            float fixedDt = Time.fixedDeltaTime;
            // Above 22 m/s the timer decays slower
            float speedDecayBonus = (actor.Motor != null && Mathf.Abs(actor.Motor.Speed) > 22f) ? 0.8f : 1.0f;
            RemainingTime -= fixedDt * speedDecayBonus;

            if (RemainingTime <= 0f)
            {
                BankCombo(); // bank on expiry
            }
        }

        /// <summary>
        /// Commits accumulated combo score, charges the Overdrive meter, and resets the combo.
        /// </summary>
        public void BankCombo()
        {
            // A chain with no points is cleared without adding to totals or showing a callout.
            if (ComboScore <= 0)
            {
                ResetCombo();
                return;
            }

            TotalStuntScore += ComboScore;
            TotalCombosBanked++;

            // Award is score × 0.00035, capped at 1, e.g. 1500 points give 0.525 (53%); 2858 or
            // more gives the full 1.0.
            float overdriveMeterAward = Mathf.Clamp01(ComboScore * 0.00035f);
            actor?.Overdrive?.AddCharge(overdriveMeterAward);

            if (actor != null && actor.Arena != null && actor.ParticipantId == actor.Arena.LocalParticipant && CurrentChainCount >= 2)
            {
                var hud = actor.Arena?.GetComponent<PrototypeHud>();
                hud?.ShowCallout(Loc.F("★ COMBO BANKED: +{0:N0} PTS ★", ComboScore), new Color(1f, 0.85f, 0.2f), true,
                    Loc.F("+{0}% Overdrive Awarded!", Mathf.RoundToInt(overdriveMeterAward * 100f)));

                // Play the bank SFX
                if (actor.Motor != null && actor.Motor.Body != null)
                    actor.Arena?.Feedback?.PlayCueAt(actor.Motor.Body.position, ProceduralSounds.ComboBank, 0.9f, 1.2f);
            }

            // Reset happens last so the callout above still reads this chain's score and count.
            ResetCombo();
        }
    }
}
