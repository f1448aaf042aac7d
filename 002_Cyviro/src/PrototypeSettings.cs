using Cyviro.Core;

namespace Cyviro {
    /// <summary>Assets > Create > Cyviro > Prototype Settings. Match rules and countdown.</summary>
    [UnityEngine.CreateAssetMenu(menuName = "Cyviro/Prototype Settings")]
    public sealed class PrototypeSettings : UnityEngine.ScriptableObject {
        /// <summary>
        /// The editor's own default count; CreateRules takes the count it is given rather than
        /// reading this field.
        /// </summary>
        [UnityEngine.Range(1, 8)]
        public int ParticipantCount = 4;
        public GameMode Mode;
        public bool AllBots;
        [UnityEngine.Min(1)]
        public int ScoreLimit = 3;
        [UnityEngine.Min(1)]
        public float MatchSeconds = 420;
        /// <summary>
        /// Seconds a Wreck or Hitzom match runs for: shorter than a flag match's
        /// 7 minutes, 3 for the first playable.
        /// </summary>
        [UnityEngine.Tooltip("A Wreck or Hitzom match's length (docs/MODES-PLAN.md: 3 minutes for the first playable).")]
        [UnityEngine.Min(1)]
        public float WreckSeconds = 180;

        /// <summary>
        /// The ball's match length: the per-GDD 5-minute default while the play
        /// is unmeasured.
        /// </summary>
        public const float BallSeconds = 300;

        /// <summary>
        /// A mode's match length: the ball's, Wreck's for the Wreck-like modes,
        /// an hour for a race, otherwise <see cref="MatchSeconds"/>.
        /// </summary>
        public float SecondsFor(GameMode mode) => mode == GameMode.Hitball ? BallSeconds
            : mode == GameMode.Wreck || mode == GameMode.Zombies || MatchRules.IsThrowdown(mode) || mode == GameMode.LastCarRunning ? WreckSeconds
            : MatchRules.IsRace(mode) ? 3600 : MatchSeconds;

        /// <summary>
        /// Floors keep the timings above zero, where a zero value could fire a rule on the same
        /// step it begins.
        /// </summary>
        [UnityEngine.Min(0.1f)]
        public float CapturePause = 2.5f;
        /// <summary>Seconds a new carrier cannot be stolen back (rules §12).</summary>
        [UnityEngine.Min(0.1f)]
        public float StealImmunity = 1.5f;

        /// <summary>
        /// Steal immunity as the match defines it (more pairs to even up across a
        /// crowd, automatic from 5 vehicles). At
        /// most four vehicles, or with count scaling off, it is
        /// <see cref="StealImmunity"/>.
        /// </summary>
        public float ImmunityFor(int participants) => participants > 4 && ImmunityCountExponent > 0
            ? StealImmunity * UnityEngine.Mathf.Pow(participants / 4f, ImmunityCountExponent)
            : StealImmunity;
        /// <summary>Minimum closing speed for a hit to transfer the flag (rules §12).</summary>
        [UnityEngine.Min(0.1f)]
        [UnityEngine.Tooltip("The closing speed a hit on the carrier needs to take the flag (m/s; the asset's 9 halved to 4.5, Valmevio 2026-11-03).")]
        public float StealSpeed = 6;
        /// <summary>
        /// The closing speed a hit needs to steal Street Race's boost — higher than
        /// the flag's, which takes a committed ram instead of a nudge.
        /// </summary>
        [UnityEngine.Min(0.1f)]
        [UnityEngine.Tooltip("The closing speed a hit in Street Race needs to take boost from the car hit (m/s): the flag's 9 until it was halved.")]
        public float BoostStealSpeed = 9;
        /// <summary>
        /// Boost handed to a car that takes the flag: a new carrier still on fumes
        /// would otherwise lose the flag straight back.
        /// </summary>
        [UnityEngine.Min(0)]
        [UnityEngine.Tooltip("Seconds of boost given to a car that steals the flag, out of the tuning's boost capacity. Aggression should pay: it rewards the ram and lets the new carrier leave the scrum instead of losing the flag straight back. 0 turns it off.")]
        public float StealBoost = 1.0f;
        /// <summary>
        /// Speed multiplier while carrying (ADR 0002: a handling change, not a timer
        /// — rules §12). 3% for the first playable: small by intent, because the
        /// flag must not hamper the carrier.
        /// </summary>
        [UnityEngine.Range(0.5f, 1)]
        public float CarrierSpeedMultiplier = 0.97f;
        /// <summary>
        /// Charge recharge multiplier while carrying. 0.8 for the first playable.
        /// </summary>
        [UnityEngine.Range(0, 1)]
        public float CarrierRechargeMultiplier = 0.8f;
        /// <summary>
        /// <see cref="ImmunityFor"/>'s exponent: beyond four vehicles immunity
        /// is StealImmunity x (vehicles / 4)^power. 0 keeps it fixed.
        /// </summary>
        [UnityEngine.Range(0, 1.5f)]
        [UnityEngine.Tooltip("Steal immunity grows with more than four vehicles by (vehicles / 4) to this power, so a new carrier can break away from a bigger pack. 0 keeps it fixed.")]
        public float ImmunityCountExponent = 0.5f;
        /// <summary>
        /// Seconds after a steal before the car it was taken from may steal it back
        /// (anti-hunting; rules §12). 0 turns the rule off.
        /// </summary>
        [UnityEngine.Min(0)]
        [UnityEngine.Tooltip("Seconds after a steal before the car it was taken from may steal it back (no tag-backs). 0 turns it off.")]
        public float TagBackLock = 8;
        /// <summary>
        /// Seconds after stealing the flag before a delivery can score (anti-snipe,
        /// GDD §15).
        /// </summary>
        [UnityEngine.Min(0)]
        [UnityEngine.Tooltip("Seconds after stealing the flag before a delivery can score (anti-snipe, GDD §15).")]
        public float DeliveryArmingTime = 0.85f;
        /// <summary>
        /// The cars every car of the game's own is drawn as, bots' and online
        /// players': two a class in VehicleArchetype's order, filled by
        /// FleetBuilder. Empty draws the box car.
        /// </summary>
        [UnityEngine.Tooltip("The cars every car of the game's own is drawn as, bots' and online players': the ARCADE Ultimate pack's racing cars made in the game's shape, two a class in VehicleArchetype order, filled by FleetBuilder. Empty draws the box car.")]
        public UnityEngine.GameObject[] Fleet;
        /// <summary>
        /// Saved with the asset, so a match starts from the same seed unless something else
        /// supplies one.
        /// </summary>
        public int Seed = 7319;
        /// <summary>Seconds of countdown before the start.</summary>
        [UnityEngine.Min(0)]
        public float CountdownSeconds;

        /// <summary>
        /// The delivery's carry bar in metres: a
        /// stolen flag scores only after its carrier has carried it this far, so a
        /// car waiting at the drop zone cannot steal and score without moving.
        /// 0 turns the bar off.
        /// </summary>
        [UnityEngine.Min(0)]
        [UnityEngine.Tooltip("Metres a stolen flag must be carried before a delivery can score, so a car waiting at the drop zone cannot steal and score on the spot (docs/FLAG-CAPTURE-PLAN.md 1.1). 0 turns it off; -carry METRES tries one for a run.")]
        public float DeliveryCarry;

        /// <summary>
        /// The live-flag window in seconds: the
        /// match may run past its clock while a carried flag could still tie it.
        /// 0 ends the match at its clock.
        /// </summary>
        [UnityEngine.Min(0)]
        [UnityEngine.Tooltip("Seconds the match may run past its clock while a carried flag could still tie it (its carrier one capture behind the leader; docs/FLAG-CAPTURE-PLAN.md 1.2). 0 ends the match at its clock; -liveflag SECONDS tries one for a run.")]
        public float LiveFlagSeconds;

        /// <summary>
        /// Every mode's rules, built from the editor's values by default;
        /// <paramref name="mode"/> or <paramref name="participants"/> override
        /// per match. <paramref name="matchSeconds"/> overrides outside races;
        /// <paramref name="deliveryCarry"/> and <paramref name="liveFlag"/> override
        /// for a -headless run, a race never running past its clock.
        /// </summary>
        public MatchRules CreateRules(GameMode? mode = null, int participants = 4,
            float? matchSeconds = null, float? countdown = null, float? deliveryCarry = null, float? liveFlag = null)
            => new MatchRules(
                mode ?? Mode,
                ScoreLimit,
                MatchRules.IsRace(mode ?? Mode) ? SecondsFor(mode ?? Mode) : matchSeconds ?? SecondsFor(mode ?? Mode),
                CapturePause,
                ImmunityFor(participants),
                StealSpeed,
                1.5f,
                countdown ?? CountdownSeconds,
                carrierEffect: new EffectDefinition("Carrier", double.PositiveInfinity, StackMode.Refresh, null, 0, EffectTags.None, new System.Collections.Generic.Dictionary<Stat, double> {
                    [Stat.TopSpeed] = CarrierSpeedMultiplier,
                    [Stat.BoostRecharge] = CarrierRechargeMultiplier,
                }),
                deliveryArmingTime: DeliveryArmingTime,
                tagBackLock: TagBackLock,
                deliveryCarry: deliveryCarry ?? DeliveryCarry,
                liveFlagOvertime: MatchRules.IsRace(mode ?? Mode) ? 0 : liveFlag ?? LiveFlagSeconds);
    }
}
