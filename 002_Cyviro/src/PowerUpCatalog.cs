/*
 * Holds the tuning for arena pickups and the list of power-up entries an asset offers, which
 * starts as the Defaults set. CreateRules scales the pickup count by the number of participants
 * and packs the spacing and focus settings into a PickupRules. ForWreck and ForThrowdown build
 * mode-specific sets from an offered list: each keeps only the ids its switch names, edits a copy
 * of each kept entry, and appends entries it builds itself. ForThrowdown calls ForWreck again only
 * to take its Mine and Magnet. Symbol loads a pickup model by id, and Shelved tests an id against
 * a fixed list.
 */
using System.Collections.Generic;
using Cyviro.Core;
using UnityEngine;

namespace Cyviro
{
    [CreateAssetMenu(menuName = "Cyviro/Power-Up Catalog")]
    public sealed class PowerUpCatalog : ScriptableObject
    {
        /// <summary>
        /// The participant count at which ActivePickups applies unscaled, and the default argument
        /// of CreateRules, so calling it with no argument returns ActivePickups as set (or 1 when
        /// ActivePickups is 0 is not the case, since 0 stays 0).
        /// </summary>
        public const int ReferenceParticipants = 4;

        /// <summary>
        /// These ids are matched exactly by the switches below and appended to the Symbol resource
        /// path, so changing one changes both which entries are kept and which model loads.
        /// </summary>
        public const string Armour = "Armour";
        public const string Repair = "Repair";
        public const string Mine = "Mine";
        public const string Magnet = "Magnet";
        public const string Sledgehammer = "Sledgehammer";
        public const string Mirror = "Mirror";
        public const string Decoy = "Decoy";
        public const string Anchor = "Anchor";

        /// <summary>
        /// Shelved tests membership with an exact, case-sensitive Array.IndexOf, so "Boost Refill"
        /// matches only with its space and capitals.
        /// </summary>
        private static readonly string[] OnTheShelf =
        {
            "Boost Refill", "Rammer", "Anchor", "Armour", "Repair", "Magnet", "Sledgehammer"
        };

        /// <summary>
        /// ActivePickups is the count for ReferenceParticipants players; CreateRules scales it, and
        /// 0 turns pickups off instead of being raised to the minimum of one.
        /// </summary>
        [Header("Pickups")]
        [Tooltip("Pickups kept in the arena at once.")]
        [Min(0f)] public int ActivePickups = 4;
        [Min(0f)] public float RespawnSeconds = 8f;
        [Tooltip("An untouched pickup moves closer to the action after this long.")]
        [Min(1f)] public float LifetimeSeconds = 45f;
        [Min(0f)] public float MinSpacing = 60f;
        [Tooltip("Road distance from the flag or its carrier that new pickups prefer.")]
        [Min(0f)] public float MinFocusDistance = 30f;
        /// <summary>
        /// CreateRules passes Max(MinFocusDistance, MaxFocusDistance), so a maximum set below the
        /// minimum collapses the range to the minimum rather than inverting it.
        /// </summary>
        [Min(1f)] public float MaxFocusDistance = 220f;
        [Tooltip("New pickups keep at least this far from every vehicle.")]
        [Min(0f)] public float ClearRadius = 25f;
        [Min(0.5f)] public float PickupRadius = 3.5f;

        /// <summary>
        /// Each new asset gets its own array from Defaults, since Defaults builds fresh entries on
        /// every call.
        /// </summary>
        public PowerUpEntry[] PowerUps = Defaults();

        /// <summary>
        /// The count is scaled linearly by participants over ReferenceParticipants and rounded; the
        /// timing and distance fields pass through unchanged.
        /// </summary>
        public PickupRules CreateRules(int participants = ReferenceParticipants)
        {
            // Dividing by a float keeps the fraction before rounding: 5 pickups for 3 players
            // gives 15 / 4 = 3.75 and rounds to 4, where integer division would give 3. Max keeps
            // at least one pickup for any non-zero setting, so 4 pickups with 0 participants still
            // gives 1.
            int active = ActivePickups == 0
                ? 0
                : Mathf.Max(1, Mathf.RoundToInt(ActivePickups * participants / (float)ReferenceParticipants));
            return new PickupRules(active, RespawnSeconds, LifetimeSeconds, MinSpacing,
                MinFocusDistance, Mathf.Max(MinFocusDistance, MaxFocusDistance));
        }

        /// <summary>
        /// offered must not be null, though null elements are skipped. Every change goes to the
        /// object returned by entry.Copy(), not to the offered entry itself. With the Defaults
        /// list, Overdrive, Seeker and Thrusters are dropped, nine entries are kept, and four are
        /// appended, giving 13.
        /// </summary>
        public static PowerUpEntry[] ForWreck(PowerUpEntry[] offered)
        {
            var set = new List<PowerUpEntry>();
            foreach (PowerUpEntry entry in offered)
            {
                if (entry == null) continue;
                PowerUpEntry copy = entry.Copy();
                // The switch reads entry.Id, not copy.Id, so the Shield case still matches even
                // though it renames its copy to Armour.
                switch (entry.Id)
                {
                    // Only Summary and BotUse change here, so Rammer keeps its Dash, charges and
                    // stat modifiers.
                    case "Rammer":
                        copy.Summary = Loc.N("NEXT HIT DOES MORE DAMAGE");
                        copy.BotUse = PowerUpUse.Ramming;
                        break;
                    case "Pulse":
                        copy.BotUse = PowerUpUse.ChasersInReach;
                        break;
                    case "Slick":
                        copy.BotUse = PowerUpUse.ChaserBehind;
                        break;
                    case "Disrupter":
                        copy.BotUse = PowerUpUse.ChasersInReach;
                        break;
                    // The copied Shield entry is renamed to Armour and keeps only the BlocksSteal
                    // tag, so it no longer carries Absorbs.
                    case "Shield":
                        copy.Id = Armour;
                        copy.Summary = Loc.N("NO DAMAGE FOR {seconds} S");
                        copy.Tags = EffectTags.BlocksSteal;
                        copy.BotUse = PowerUpUse.Damaged | PowerUpUse.Targeted;
                        break;
                    case Mirror:
                        copy.BotUse = PowerUpUse.Threatened | PowerUpUse.Targeted;
                        break;
                    case Decoy:
                        copy.BotUse = PowerUpUse.Targeted;
                        break;
                    case Anchor:
                        copy.BotUse = PowerUpUse.Ramming | PowerUpUse.Targeted;
                        break;
                    // Boost Refill is listed with an empty case only so it reaches set.Add
                    // unchanged instead of falling to default.
                    case "Boost Refill":
                        break;
                    // continue skips set.Add, so any id not named above is left out. This includes
                    // offered entries that already carry the ids Repair, Mine, Magnet or
                    // Sledgehammer, which keeps them from appearing twice next to the entries
                    // built below.
                    default:
                        continue;
                }
                set.Add(copy);
            }

            // These four entries are appended whatever offered contains, so even an empty array
            // yields Repair, Mine, Magnet and Sledgehammer.
            set.Add(new PowerUpEntry
            {
                Id = Repair,
                Summary = Loc.N("MENDS THREE QUARTERS OF THE DAMAGE"),
                BotUse = PowerUpUse.Damaged,
                Shape = PrimitiveType.Cube,
                Color = new Color(0.3f, 1f, 0.45f),
                Model = Symbol(Repair)
            });
            // Mine is thrown as a trap that hits with the Spinning tag for 1.2 s. Its ThrowSeconds
            // of 25 compares with 30 on the default Slick trap.
            set.Add(new PowerUpEntry
            {
                Id = Mine,
                Summary = Loc.N("A MINE BEHIND YOU"),
                Throws = PowerUpThrow.Trap,
                ReachDuration = 1.2f,
                ReachTags = EffectTags.Spinning,
                ReachGuard = 1.5f,
                ThrowSeconds = 25f,
                TrapRadius = 3f,
                BotUse = PowerUpUse.ChaserBehind,
                Shape = PrimitiveType.Sphere,
                Color = new Color(1f, 0.15f, 0.1f),
                Model = Symbol(Mine)
            });
            // Magnet has a Reach but no ReachTags or Push here. Its Summary fills {reach} from the
            // Reach value, which ForThrowdown lowers from 40 to 28.
            set.Add(new PowerUpEntry
            {
                Id = Magnet,
                Summary = Loc.N("PULLS CARS WITHIN {reach} M INTO YOU"),
                Reach = 40f,
                BotUse = PowerUpUse.ChasersInReach,
                Shape = PrimitiveType.Capsule,
                Color = new Color(0.75f, 0.35f, 1f),
                Model = Symbol(Magnet)
            });
            // Refresh stacking is set, and its effect comes only from the Sledgehammer tag, with
            // no stat modifiers.
            set.Add(new PowerUpEntry
            {
                Id = Sledgehammer,
                Summary = Loc.N("FOUR TIMES THE DAMAGE FROM THE FRONT FOR {seconds} S"),
                Duration = 6f,
                Stacking = StackMode.Refresh,
                Tags = EffectTags.Sledgehammer,
                BotUse = PowerUpUse.Chasing | PowerUpUse.Ramming,
                Shape = PrimitiveType.Cube,
                Color = new Color(1f, 0.8f, 0.2f),
                Model = Symbol(Sledgehammer)
            });
            // The order is kept ids in offered order, then Repair, Mine, Magnet and Sledgehammer.
            return set.ToArray();
        }

        /// <summary>
        /// The same rules as ForWreck apply: offered must not be null, nulls are skipped, and only
        /// named ids survive. With the Defaults list, Rammer, Boost Refill, Pulse, Seeker, Slick,
        /// Thrusters and Anchor are kept in that order, then Mine and Magnet are added, giving 9.
        /// </summary>
        public static PowerUpEntry[] ForThrowdown(PowerUpEntry[] offered)
        {
            var set = new List<PowerUpEntry>();
            foreach (PowerUpEntry entry in offered)
            {
                if (entry == null) continue;
                PowerUpEntry copy = entry.Copy();
                switch (entry.Id)
                {
                    // Pulse is given a shorter reach and a weaker push than its defaults (35 and
                    // 32 down to 22 and 20), plus a Weight of 3.
                    case "Pulse":
                        copy.Weight = 3f;
                        copy.Reach = 22f;
                        copy.Push = 20f;
                        copy.BotUse = PowerUpUse.ChasersInReach | PowerUpUse.Targeted;
                        break;
                    case "Thrusters":
                        copy.Weight = 3f;
                        copy.BotUse = PowerUpUse.Targeted;
                        break;
                    case Anchor:
                        copy.Weight = 2f;
                        copy.BotUse = PowerUpUse.Ramming | PowerUpUse.Targeted;
                        break;
                    case "Rammer":
                        copy.Summary = Loc.N("A LUNGE · THE NEXT HIT THROWS HARDER");
                        copy.BotUse = PowerUpUse.Ramming;
                        break;
                    case "Slick":
                        copy.BotUse = PowerUpUse.ChaserBehind;
                        break;
                    // Seeker and Boost Refill share one empty case and are kept unedited.
                    case "Seeker":
                    case "Boost Refill":
                        break;
                    default:
                        continue;
                }
                set.Add(copy);
            }

            // Mine and Magnet in ForWreck's result are always the fresh objects it builds, because
            // offered entries with those ids fall to its default case. Editing them here therefore
            // changes only this set, and each arrives exactly once. The rest of ForWreck's output
            // is discarded.
            foreach (PowerUpEntry entry in ForWreck(offered))
            {
                // Sledgehammer, Repair and the rest of ForWreck's entries stop here.
                if (entry.Id != Magnet && entry.Id != Mine) continue;
                if (entry.Id == Mine)
                    entry.Summary = Loc.N("A MINE BEHIND YOU THROWS CARS UP AND OUT");
                if (entry.Id == Magnet)
                {
                    // The throwdown Magnet gets a Weight of 1.2 and a Reach of 28 instead of 40,
                    // and its Summary text is not changed.
                    entry.Weight = 1.2f;
                    entry.Reach = 28f;
                }
                set.Add(entry);
            }
            return set.ToArray();
        }

        /// <summary>
        /// Builds a path from the id, for example "Pickups/PickupMine" for Mine. Resources.Load
        /// returns null when no prefab is at that path.
        /// </summary>
        public static GameObject Symbol(string id)
        {
            return Resources.Load<GameObject>("Pickups/Pickup" + id);
        }

        /// <summary>
        /// The five ids ForWreck builds or renames itself, each passed through Loc.C under the
        /// shared "power-up" context.
        /// </summary>
        private static string[] CodeNames()
        {
            return new[]
            {
                Loc.C("power-up", Armour),
                Loc.C("power-up", Repair),
                Loc.C("power-up", Mine),
                Loc.C("power-up", Magnet),
                Loc.C("power-up", Sledgehammer)
            };
        }

        /// <summary>
        /// True only for an exact match with one of the seven listed ids, so "Armour" is found and
        /// the renamed source "Shield" is not.
        /// </summary>
        public static bool Shelved(string id)
        {
            return System.Array.IndexOf(OnTheShelf, id) >= 0;
        }

        /// <summary>
        /// Each call returns new objects, so the array a caller gets is not shared with any other
        /// caller.
        /// </summary>
        public static PowerUpEntry[] Defaults()
        {
            return new[]
            {
                new PowerUpEntry
                {
                    // The ids below are the keys ForWreck and ForThrowdown switch on, so renaming
                    // one silently drops it from those sets.
                    Id = "Overdrive",
                    Summary = Loc.N("FASTER FOR {seconds} S"),
                    Duration = 6f,
                    Stacking = StackMode.Refresh,
                    BotUse = PowerUpUse.Escaping | PowerUpUse.Chasing,
                    Modifiers = new[]
                    {
                        new StatModifier(Stat.TopSpeed, 1.3f),
                        new StatModifier(Stat.Acceleration, 1.6f)
                    },
                    Shape = PrimitiveType.Capsule,
                    Color = new Color(1f, 0.5f, 0.1f)
                },
                new PowerUpEntry
                {
                    Id = "Shield",
                    Summary = Loc.N("NO STEALS FOR {seconds} S · STOPS ONE ATTACK"),
                    Duration = 8f,
                    Stacking = StackMode.Refresh,
                    Tags = EffectTags.BlocksSteal | EffectTags.Absorbs,
                    BotUse = PowerUpUse.Threatened | PowerUpUse.Targeted,
                    Shape = PrimitiveType.Sphere,
                    Color = new Color(0.35f, 0.75f, 1f)
                },
                new PowerUpEntry
                {
                    Id = "Rammer",
                    Summary = Loc.N("A LUNGE · NEXT HIT STEALS EASIER"),
                    Duration = 15f,
                    Charges = 1,
                    Stacking = StackMode.Refresh,
                    Tags = EffectTags.SpentOnHit,
                    Dash = 7f,
                    BotUse = PowerUpUse.Ramming,
                    Modifiers = new[]
                    {
                        new StatModifier(Stat.StealThreshold, 0.35f),
                        new StatModifier(Stat.Impact, 2.2f)
                    },
                    Shape = PrimitiveType.Cube,
                    Color = new Color(1f, 0.25f, 0.3f)
                },
                new PowerUpEntry
                {
                    Id = "Boost Refill",
                    Summary = Loc.N("BOOST FULL AND ENDLESS FOR {seconds} S"),
                    RefillsBoost = true,
                    Duration = 4f,
                    Tags = EffectTags.EndlessBoost,
                    BotUse = PowerUpUse.LowBoost,
                    Shape = PrimitiveType.Cylinder,
                    Color = new Color(0.6f, 1f, 0.3f)
                },
                new PowerUpEntry
                {
                    Id = "Disrupter",
                    Summary = Loc.N("CUTS POWER WITHIN {reach} M FOR {hit} S"),
                    Reach = 35f,
                    ReachDuration = 5f,
                    ReachTags = EffectTags.PoweredDown,
                    ReachGuard = 3f,
                    WindUp = 0.4f,
                    BotUse = PowerUpUse.ChasersInReach | PowerUpUse.CarrierInReach,
                    Shape = PrimitiveType.Sphere,
                    Color = new Color(0.62f, 0.4f, 1f)
                },
                new PowerUpEntry
                {
                    Id = "Pulse",
                    Summary = Loc.N("THROWS CARS WITHIN {reach} M · HOLD TO CHARGE"),
                    Reach = 35f,
                    Push = 32f,
                    ChargeSeconds = 1f,
                    ChargeTap = 0.65f,
                    ChargeFull = 1.15f,
                    BotUse = PowerUpUse.ChasersInReach | PowerUpUse.CarrierInReach,
                    Shape = PrimitiveType.Cylinder,
                    Color = new Color(1f, 0.3f, 0.8f)
                },
                new PowerUpEntry
                {
                    Id = "Seeker",
                    Summary = Loc.N("HOMING SHOT AT THE CAR AHEAD"),
                    Throws = PowerUpThrow.Seeker,
                    ReachDuration = 2f,
                    ReachTags = EffectTags.Spinning,
                    ReachGuard = 1.5f,
                    ThrowSpeed = 60f,
                    ThrowSeconds = 4f,
                    SeekRange = 180f,
                    SeekTurn = 160f,
                    BotUse = PowerUpUse.CarrierAhead,
                    Shape = PrimitiveType.Capsule,
                    Color = new Color(0.15f, 0.9f, 0.85f)
                },
                new PowerUpEntry
                {
                    Id = "Slick",
                    Summary = Loc.N("A STRIP OF OIL BEHIND YOU SPINS CARS OUT"),
                    Throws = PowerUpThrow.Trap,
                    ReachDuration = 2f,
                    ReachTags = EffectTags.Spinning,
                    ReachGuard = 1.5f,
                    ThrowSeconds = 30f,
                    TrapRadius = 2.8f,
                    StripSeconds = 2f,
                    BotUse = PowerUpUse.ChaserBehind,
                    Shape = PrimitiveType.Cylinder,
                    Color = new Color(1f, 0.62f, 0.18f)
                },
                new PowerUpEntry
                {
                    Id = "Thrusters",
                    Summary = Loc.N("LEAP, FLY AND FLIP FOR {seconds} S"),
                    Duration = 12f,
                    Stacking = StackMode.Refresh,
                    BotUse = PowerUpUse.Escaping | PowerUpUse.Targeted,
                    Shape = PrimitiveType.Cylinder,
                    Color = new Color(0.85f, 0.95f, 1f)
                },
                new PowerUpEntry
                {
                    Id = Mirror,
                    Summary = Loc.N("THE NEXT ATTACK BOUNCES BACK · {seconds} S"),
                    Duration = 6f,
                    Charges = 1,
                    Stacking = StackMode.Refresh,
                    Tags = EffectTags.Reflects,
                    BotUse = PowerUpUse.Threatened | PowerUpUse.Targeted,
                    Shape = PrimitiveType.Sphere,
                    Color = new Color(0.6f, 1f, 0.85f)
                },
                new PowerUpEntry
                {
                    Id = Decoy,
                    Summary = Loc.N("A GHOST DRIVES ON · YOU VANISH FOR {seconds} S"),
                    Duration = 4f,
                    Stacking = StackMode.Refresh,
                    Tags = EffectTags.Ghost,
                    BotUse = PowerUpUse.Escaping,
                    Shape = PrimitiveType.Capsule,
                    Color = new Color(0.45f, 0.55f, 1f)
                },
                new PowerUpEntry
                {
                    Id = Anchor,
                    Summary = Loc.N("THREE TIMES HEAVIER FOR {seconds} S"),
                    Duration = 5f,
                    Stacking = StackMode.Refresh,
                    Tags = EffectTags.Anchored,
                    Modifiers = new[] { new StatModifier(Stat.Acceleration, 0.85f) },
                    BotUse = PowerUpUse.Ramming | PowerUpUse.Targeted,
                    Shape = PrimitiveType.Cube,
                    Color = new Color(1f, 0.88f, 0.3f)
                }
            };
        }
    }
}
