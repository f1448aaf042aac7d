/*
 * An immutable rule set for one match: the mode, a score limit and the timing values the match
 * logic reads. The constructor validates every argument before assigning any of them, so a
 * constructed instance always carries a defined mode, a score limit of at least 1, at least one
 * power-up slot, five strictly positive finite durations and speeds, and five finite, non-negative
 * timers. The mode questions exist twice: static helpers answer for any GameMode, and the matching
 * instance properties ask them about this match's Mode.
 */
using System;

namespace Cyviro.Core {
    public sealed class MatchRules {
        public GameMode Mode { get; }
        /// <summary>
        /// Four modes wreck: Wreck, LastCarRunning and both throwdown modes.
        /// </summary>
        public bool Wrecks => Mode == GameMode.Wreck || Mode == GameMode.LastCarRunning || IsThrowdown(Mode);
        public static bool IsThrowdown(GameMode mode) => mode == GameMode.Throwdown || mode == GameMode.ThrowdownCity;
        public bool Races => IsRace(Mode);
        /// <summary>
        /// Relies on the race modes being declared in one run from Sprint to Drag; a mode
        /// added inside that run becomes a race.
        /// </summary>
        public static bool IsRace(GameMode mode) => mode >= GameMode.Sprint && mode <= GameMode.Drag;
        /// <summary>
        /// Only Zombies hunts; no other mode sets this.
        /// </summary>
        public bool Hunts => Mode == GameMode.Zombies;
        public bool Balls => IsBall(Mode);
        public static bool IsBall(GameMode mode) => mode == GameMode.Hitball;

        /// <summary>Whether a mode can be played online: Sprint is the one
        /// race that can; throwdowns and ball games cannot.</summary>
        public static bool PlaysOnline(GameMode mode) =>
            (mode == GameMode.Sprint || !IsRace(mode)) && !IsThrowdown(mode) && !IsBall(mode);
        /// <summary>
        /// Hitball counts as team play as well as Teams, so a Hitball match reports both Balls and
        /// TeamPlay.
        /// </summary>
        public bool TeamPlay => IsTeamPlay(Mode);
        public static bool IsTeamPlay(GameMode mode) => mode == GameMode.Teams || IsBall(mode);

        public int ScoreLimit { get; }
        public double Duration { get; }
        public double CapturePause { get; }
        public double StealImmunity { get; }
        public double StealSpeed { get; }
        /// <summary>Seconds a dropped flag is out of reach.</summary>
        public double RecoveryPickupDelay { get; }
        /// <summary>Green-lamp countdown: everybody starts when it ends.</summary>
        public double Countdown { get; }

        /// <summary>The carrier's own effect, or null.</summary>
        public EffectDefinition CarrierEffect { get; }

        /// <summary>How many power-up slots every racer gets.
        /// MP: Authoritative - the host reads this one number.</summary>
        public int PowerUpSlots { get; }

        public double DeliveryArmingTime { get; }
        public double TagBackLock { get; }
        public double DeliveryCarry { get; }
        public double LiveFlagOvertime { get; }

        /// <summary>
        /// The defaults describe a free-for-all to 3 points lasting 420 seconds, with no countdown
        /// and one power-up slot.
        /// </summary>
        public MatchRules(GameMode mode = GameMode.FreeForAll, int scoreLimit = 3, double duration = 420,
                          double capturePause = 2.5, double stealImmunity = 1.5, double stealSpeed = 6,
                          double recoveryPickupDelay = 1.5, double countdown = 0, EffectDefinition carrierEffect = null,
                          int powerUpSlots = 1, double deliveryArmingTime = 0, double tagBackLock = 0,
                          double deliveryCarry = 0, double liveFlagOvertime = 0) {
            // A GameMode cast from an integer outside the declared members, such as (GameMode)999,
            // is rejected here.
            if (!Enum.IsDefined(typeof(GameMode), mode)) throw new ArgumentOutOfRangeException(nameof(mode));
            if (scoreLimit < 1) throw new ArgumentOutOfRangeException(nameof(scoreLimit));
            // These five values must be finite and strictly above zero. Checking IsFinite first
            // matters because a NaN would pass a bare "<= 0" test, since every comparison with NaN
            // is false.
            RequirePositive(duration, nameof(duration)); RequirePositive(capturePause, nameof(capturePause));
            RequirePositive(stealImmunity, nameof(stealImmunity)); RequirePositive(stealSpeed, nameof(stealSpeed));
            RequirePositive(recoveryPickupDelay, nameof(recoveryPickupDelay));
            // Countdown and the four timers below default to 0, and zero is allowed; only negative
            // or non-finite values throw.
            if (!IsFinite(countdown) || countdown < 0) throw new ArgumentOutOfRangeException(nameof(countdown));
            if (powerUpSlots < 1) throw new ArgumentOutOfRangeException(nameof(powerUpSlots));
            if (!IsFinite(deliveryArmingTime) || deliveryArmingTime < 0) throw new ArgumentOutOfRangeException(nameof(deliveryArmingTime));
            if (!IsFinite(tagBackLock) || tagBackLock < 0) throw new ArgumentOutOfRangeException(nameof(tagBackLock));
            if (!IsFinite(deliveryCarry) || deliveryCarry < 0) throw new ArgumentOutOfRangeException(nameof(deliveryCarry));
            if (!IsFinite(liveFlagOvertime) || liveFlagOvertime < 0) throw new ArgumentOutOfRangeException(nameof(liveFlagOvertime));
            Mode = mode; ScoreLimit = scoreLimit; Duration = duration; CapturePause = capturePause;
            StealImmunity = stealImmunity; StealSpeed = stealSpeed; RecoveryPickupDelay = recoveryPickupDelay;
            Countdown = countdown; CarrierEffect = carrierEffect; PowerUpSlots = powerUpSlots;
            DeliveryArmingTime = deliveryArmingTime; TagBackLock = tagBackLock; DeliveryCarry = deliveryCarry;
            LiveFlagOvertime = liveFlagOvertime;
        }

        // Shared with IslandMelt.
        internal static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
        /// <summary>
        /// Throws ArgumentOutOfRangeException carrying the caller's parameter name; a duration of
        /// 0, infinity or NaN all throw.
        /// </summary>
        private static void RequirePositive(double value, string name) {
            if (!IsFinite(value) || value <= 0) throw new ArgumentOutOfRangeException(name);
        }
    }
}
