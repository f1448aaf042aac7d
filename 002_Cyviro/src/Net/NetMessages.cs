/*
 * Defines the byte layout of every network message. Each nested struct, and each static Write/Read
 * pair for match setup, match events and snapshots, writes its kind through NetWriter.Begin and
 * then its fields in a fixed order. The matching Read takes the same fields back in the same order
 * from a NetReader passed by ref, so every read advances one shared position. Read never consumes
 * the kind itself, so the caller must read the kind and pick the matching Read first. Writers
 * clamp or cap values to the width they travel in, and each Read returns the reader's Ok state,
 * sometimes combined with extra range checks.
 */
using System.Collections.Generic;
using Cyviro.Core;
using UnityEngine;

namespace Cyviro.Net
{
    public static class NetMessages
    {
        /// <summary>
        /// One car's state as carried by Snapshot, CarState and YourCar. Only snapshots send Age,
        /// and CarState and YourCar send the other fields through different encodings
        /// (Place/Facing/Motion versus Vector/Rotation).
        /// </summary>
        public struct Pose
        {
            public int Slot;
            /// <summary>
            /// Seconds; on the wire this becomes one byte of 4 ms steps, so it tops out at 1.02 s.
            /// </summary>
            public float Age;
            public Vector3 Position;
            public Vector3 Velocity;
            public Quaternion Rotation;
        }

        public struct Hello
        {
            public string Build, Name, PlayerId;
            public int Key;

            /// <summary>
            /// This order (Build, Name, Key, PlayerId) is the contract with Read: swapping any pair
            /// on one side only would shift every later field.
            /// </summary>
            public NetWriter Write(NetWriter w)
            {
                w.Begin(NetKind.Hello).Text(Build);
                w.Text(Name); w.Int(Key); w.Text(PlayerId);
                return w;
            }

            public static bool Read(ref NetReader r, out Hello m)
            {
                // Object initializer members are evaluated in the order written, which is what
                // keeps these reads in wire order.
                m = new Hello { Build = r.Text(), Name = r.Text(), Key = r.Int(), PlayerId = r.Text() };
                return r.Ok;
            }
        }

        public struct Earned
        {
            public bool Counted, LevelUp;
            public int Xp, Gained, Level, ToNext;
            public float Progress, Factor;
            public string Note;

            public bool Ranked, RankedCounted;

            public int LpBefore, Lp, PlacingBefore, Placing;
            public string TierBefore, Tier, RankedNote;

            public NetWriter Write(NetWriter w)
            {
                // Booleans go out as 0 or 1, and Read treats only exactly 1 as true.
                w.Begin(NetKind.Earned).Byte((byte)(Counted ? 1 : 0));
                w.Int(Xp); w.Int(Gained); w.Int(Level); w.Float(Progress);
                w.Byte((byte)(LevelUp ? 1 : 0)); w.Int(ToNext); w.Float(Factor); w.Text(Note);
                // Two flags share one byte: bit 0 is Ranked and bit 1 is RankedCounted. For
                // example, ranked but not counted sends 1, and both set sends 3.
                w.Byte((byte)((Ranked ? 1 : 0) | (RankedCounted ? 2 : 0)));
                w.Int(LpBefore); w.Int(Lp);
                // Placings travel in a single byte, so values outside 0..255 are clamped: a
                // placing of 300 arrives as 255 and a negative one as 0.
                w.Byte((byte)Mathf.Clamp(PlacingBefore, 0, 255));
                w.Byte((byte)Mathf.Clamp(Placing, 0, 255));
                w.Text(TierBefore); w.Text(Tier); w.Text(RankedNote);
                return w;
            }

            public static bool Read(ref NetReader r, out Earned m)
            {
                m = new Earned
                {
                    Counted = r.Byte() == 1, Xp = r.Int(), Gained = r.Int(), Level = r.Int(),
                    Progress = r.Float(), LevelUp = r.Byte() == 1, ToNext = r.Int(),
                    Factor = r.Float(), Note = r.Text(),
                };
                // The flags byte is unpacked by bit, so stray higher bits are ignored.
                byte flags = r.Byte();
                m.Ranked = (flags & 1) != 0; m.RankedCounted = (flags & 2) != 0;
                m.LpBefore = r.Int(); m.Lp = r.Int();
                m.PlacingBefore = r.Byte(); m.Placing = r.Byte();
                m.TierBefore = r.Text(); m.Tier = r.Text(); m.RankedNote = r.Text();
                return r.Ok;
            }
        }

        /// <summary>
        /// A lobby roster: seat count, one name per entry, two timers, and a ready flag and class
        /// byte per entry.
        /// </summary>
        public struct Roster
        {
            public int Seats;
            public string[] Names;

            public bool[] Ready;
            public float BotsIn, StartsIn;

            public byte[] Classes;

            public NetWriter Write(NetWriter w)
            {
                w.Begin(NetKind.Roster).Int(Seats);
                // A null Names array is sent as an empty list with count 0.
                string[] names = Names ?? new string[0];
                w.Int(names.Length);
                foreach (string n in names) w.Text(n);
                w.Float(BotsIn).Float(StartsIn);
                // Ready and Classes are written once per name, so they are indexed by name
                // position. Where either array is null or shorter than Names, a 0 byte is written,
                // which keeps each entry at exactly two bytes.
                for (int i = 0; i < names.Length; i++)
                    w.Byte(Ready != null && i < Ready.Length && Ready[i] ? (byte)1 : (byte)0)
                        .Byte(Classes != null && i < Classes.Length ? Classes[i] : (byte)0);
                return w;
            }

            public static bool Read(ref NetReader r, out Roster m)
            {
                m = new Roster();
                m.Seats = r.Int();
                int n = r.Int();
                // The count is checked before any array is sized, so a count below 0 or above 8 is
                // rejected at once, with Names left unset.
                if (n < 0 || n > 8) return false;
                m.Names = new string[n];
                for (int i = 0; i < n; i++) m.Names[i] = r.Text();
                m.BotsIn = r.Float(); m.StartsIn = r.Float();
                m.Ready = new bool[n];
                m.Classes = new byte[n];
                for (int i = 0; i < n; i++)
                {
                    m.Ready[i] = r.Byte() == 1;
                    m.Classes[i] = r.Byte();
                }
                // Seats is checked only after everything is read: a roster with 1 or 9 seats is
                // consumed fully but still returns false.
                return r.Ok && m.Seats >= 2 && m.Seats <= 8;
            }
        }

        public struct Ready
        {
            public bool On;

            public NetWriter Write(NetWriter w)
            {
                w.Begin(NetKind.Ready).Byte((byte)(On ? 1 : 0));
                return w;
            }

            public static bool Read(ref NetReader r, out Ready m)
            {
                // Any byte other than 1 reads as false.
                m = new Ready { On = r.Byte() == 1 };
                return r.Ok;
            }
        }

        public struct Welcome
        {
            public int Slot, Key;

            public NetWriter Write(NetWriter w)
            {
                w.Begin(NetKind.Welcome).Int(Slot);
                w.Int(Key);
                return w;
            }

            public static bool Read(ref NetReader r, out Welcome m)
            {
                m = new Welcome { Slot = r.Int(), Key = r.Int() };
                return r.Ok;
            }
        }

        public struct Refuse
        {
            public string Why;

            public NetWriter Write(NetWriter w)
            {
                w.Begin(NetKind.Refuse).Text(Why);
                return w;
            }

            public static bool Read(ref NetReader r, out Refuse m)
            {
                m = new Refuse { Why = r.Text() };
                return r.Ok;
            }
        }

        public struct Ping
        {
            public double Sent;

            /// <summary>
            /// The kind is a parameter rather than fixed, so the same one-double layout can go out
            /// under more than one NetKind; Read is the same for all of them.
            /// </summary>
            public NetWriter Write(NetWriter w, NetKind kind)
            {
                w.Begin(kind).Double(Sent);
                return w;
            }

            public static bool Read(ref NetReader r, out Ping m)
            {
                m = new Ping { Sent = r.Double() };
                return r.Ok;
            }
        }

        /// <summary>Written and read together, because the two ends must agree byte for byte.</summary>
        public static NetWriter Write(NetWriter w, NetSession.MatchSetup setup)
        {
            w.Begin(NetKind.Setup).Int(setup.Slot).Int(setup.Cars).Text(setup.Place).Int((int)setup.Mode)
                .Float(setup.MatchSeconds).Int(setup.Match);
            // One People byte per car, counted by Cars; positions past the end of the People array
            // go out as 0.
            for (int i = 0; i < setup.Cars; i++) w.Byte(i < setup.People.Length && setup.People[i] ? (byte)1 : (byte)0);
            w.Byte((byte)(setup.Reported ? 1 : 0));
            // One ten-byte loadout per car. A null or short Loadouts array sends default loadouts
            // for the remaining cars.
            for (int i = 0; i < setup.Cars; i++)
                WriteLoadout(w, setup.Loadouts != null && i < setup.Loadouts.Length
                                    ? setup.Loadouts[i] : default);
            return w;
        }

        public static bool Read(ref NetReader r, out NetSession.MatchSetup setup)
        {
            setup = new NetSession.MatchSetup
            {
                Slot = r.Int(), Cars = r.Int(), Place = r.Text(), Mode = (GameMode)r.Int(),
                MatchSeconds = r.Float(), Match = r.Int(),
            };
            // People and Loadouts are both sized from Cars clamped to 0..8, so a negative car
            // count reads no per-car bytes, and Loadouts always ends up the same length as People.
            setup.People = new bool[Mathf.Clamp(setup.Cars, 0, 8)];
            for (int i = 0; i < setup.People.Length; i++) setup.People[i] = r.Byte() == 1;
            setup.Reported = r.Byte() == 1;
            setup.Loadouts = new Loadout[setup.People.Length];
            for (int i = 0; i < setup.Loadouts.Length; i++) setup.Loadouts[i] = ReadLoadout(ref r);
            return r.Ok;
        }

        /// <summary>
        /// Ten bytes in this exact order; ReadLoadout takes them back in the same order, and both
        /// Setup and Wearing rely on it.
        /// </summary>
        private static NetWriter WriteLoadout(NetWriter w, Loadout worn)
            => w.Byte(worn.Underglow).Byte(worn.Finish).Byte(worn.Pattern).Byte(worn.Decal)
                .Byte(worn.Drop).Byte(worn.Finale).Byte(worn.Class)
                .Byte(worn.Rim).Byte(worn.Glow).Byte(worn.Plate);

        /// <summary>
        /// Reads the ten bytes back into a Loadout and passes the result through Loadout.Checked
        /// before returning it.
        /// </summary>
        private static Loadout ReadLoadout(ref NetReader r) => new Loadout
        {
            Underglow = r.Byte(), Finish = r.Byte(), Pattern = r.Byte(), Decal = r.Byte(),
            Drop = r.Byte(), Finale = r.Byte(), Class = r.Byte(),
            Rim = r.Byte(), Glow = r.Byte(), Plate = r.Byte(),
        }.Checked();

        public static NetWriter Write(NetWriter w, MatchEvent e)
        {
            // A null participant or other id travels as -1, and Value is narrowed from its own
            // type to float.
            w.Begin(NetKind.Event).Int((int)e.Kind).Double(e.Time)
                .Int(e.ParticipantId ?? -1).Text(e.Detail).Int(e.OtherParticipantId ?? -1)
                .Float((float)e.Value);
            return w;
        }

        public static bool Read(ref NetReader r, out MatchEvent e)
        {
            // Fields go into locals first, in wire order, so the constructor below can take them
            // in its own argument order.
            var kind = (MatchEventKind)r.Int();
            double time = r.Double();
            int participant = r.Int();
            string detail = r.Text();
            int other = r.Int();
            float value = r.Float();
            // This undoes the writer's conventions: any negative id becomes null, and an empty
            // detail becomes null, so null and "" both come back as null. A NaN or infinite value
            // becomes 0.
            e = new MatchEvent(kind, time, participant < 0 ? null : participant,
                string.IsNullOrEmpty(detail) ? null : detail, other < 0 ? null : other,
                float.IsFinite(value) ? value : 0);
            return r.Ok;
        }

        /// <summary>Every car's pose in one message, each with how old it was, in 4 ms steps.</summary>
        public static NetWriter WriteSnapshot(NetWriter w, IReadOnlyList<Pose> cars)
        {
            // The car count is sent as one byte, and each car's slot below is sent as one byte
            // too.
            w.Begin(NetKind.Snapshot).Byte((byte)cars.Count);
            foreach (Pose car in cars)
            {
                w.Byte((byte)car.Slot);
                // Age is rounded into 4 ms steps. For example, 0.013 s × 250 = 3.25, rounded to 3,
                // and ReadSnapshot turns that into 3 × 4 / 1000 = 0.012 s. Ages of 1.02 s or more
                // all send 255, and negative ages send 0.
                w.Byte((byte)Mathf.Clamp(Mathf.RoundToInt(car.Age * 250f), 0, 255));
                w.Place(car.Position);
                w.Facing(car.Rotation);
                w.Motion(car.Velocity);
            }
            return w;
        }

        public static bool ReadSnapshot(ref NetReader r, List<Pose> cars)
        {
            // The caller's list is reused: it is cleared first and then filled, so the caller owns
            // the allocation.
            cars.Clear();
            int n = r.Byte();
            for (int i = 0; i < n; i++)
                cars.Add(new Pose
                {
                    Slot = r.Byte(), Age = r.Byte() * 4 / 1000f, Position = r.Place(),
                    Rotation = r.Facing(), Velocity = r.Motion(),
                });
            // On failure the list is emptied, so the caller never acts on a partly read snapshot.
            if (!r.Ok) cars.Clear();
            return r.Ok;
        }

        /// <summary>
        /// Used by Match.Read so that empty held names and pickup power-ups come back as null.
        /// </summary>
        private static string NullIfEmpty(string text) => string.IsNullOrEmpty(text) ? null : text;

        public struct Route
        {
            /// <summary>
            /// A cap on nodes and checkpoints together. Fits checks it before sending, and Read
            /// checks it after receiving.
            /// </summary>
            public const int MostPoints = 540;

            public bool Loop;
            public int Laps;
            public int[] Nodes, Checkpoints;

            /// <summary>
            /// Tells the sender whether a route can go out unchanged. Indices are sent as ushorts,
            /// so the graph may have at most 65536 nodes (indices 0..65535), and the two lists
            /// together may hold at most 540 entries. A null route does not fit.
            /// </summary>
            public static bool Fits(RaceRoute route, int graphNodes)
                => route != null && graphNodes <= 65536
                   && route.Nodes.Length + route.Checkpoints.Length <= MostPoints;

            public NetWriter Write(NetWriter w)
            {
                // Laps is clamped into a byte, so 300 laps arrive as 255.
                w.Begin(NetKind.Route).Byte((byte)(Loop ? 1 : 0))
                    .Byte((byte)Mathf.Clamp(Laps, 0, 255));
                WriteShorts(w, Nodes);
                WriteShorts(w, Checkpoints);
                return w;
            }

            public static bool Read(ref NetReader r, out Route m)
            {
                m = new Route { Loop = r.Byte() == 1, Laps = r.Byte() };
                m.Nodes = ReadShorts(ref r);
                m.Checkpoints = ReadShorts(ref r);
                // ReadShorts returns null for an over-long list without reading its values, so
                // null fails the whole message rather than reading on. The sum check adds the
                // joint cap: for example, 400 nodes and 200 checkpoints each pass alone but fail
                // together.
                return r.Ok && m.Nodes != null && m.Checkpoints != null
                    && m.Nodes.Length + m.Checkpoints.Length <= MostPoints;
            }
        }

        private static void WriteShorts(NetWriter w, int[] values)
        {
            // Each list is cut to MostPoints entries and every value is clamped into the ushort
            // range, so a negative index is sent as 0. A null array is sent as count 0.
            int n = Mathf.Min(values?.Length ?? 0, Route.MostPoints);
            w.UShort((ushort)n);
            for (int i = 0; i < n; i++) w.UShort((ushort)Mathf.Clamp(values[i], 0, ushort.MaxValue));
        }

        /// <returns>Null where there were more than <see cref="Route.MostPoints"/>.</returns>
        private static int[] ReadShorts(ref NetReader r)
        {
            ushort n = r.UShort();
            if (n > Route.MostPoints) return null;
            var values = new int[n];
            for (int i = 0; i < n; i++) values[i] = r.UShort();
            return values;
        }

        public struct Checkpoint
        {
            public int Index;
            public float Time;

            public NetWriter Write(NetWriter w)
            {
                // The index is clamped into a ushort, matching the unsigned read on the other
                // side.
                w.Begin(NetKind.Checkpoint).UShort((ushort)Mathf.Clamp(Index, 0, ushort.MaxValue));
                w.Float(Time);
                return w;
            }

            public static bool Read(ref NetReader r, out Checkpoint m)
            {
                m = new Checkpoint { Index = r.UShort(), Time = r.Float() };
                return r.Ok;
            }
        }

        /// <summary>
        /// Race and Hunt share one layout through WriteTally and ReadTally and differ only in their
        /// kind.
        /// </summary>
        public struct Race
        {
            public double[] Tally;

            public int[] Heard;

            /// <summary>
            /// Begin returns the writer, so the tally is appended directly after the kind.
            /// </summary>
            public NetWriter Write(NetWriter w) => WriteTally(w.Begin(NetKind.Race), Tally, Heard);

            public static bool Read(ref NetReader r, out Race m)
            {
                bool ok = ReadTally(ref r, out var tally, out var heard);
                m = new Race { Tally = tally, Heard = heard };
                return ok;
            }
        }

        public struct Hunt
        {
            public double[] Tally;
            public int[] Heard;

            public NetWriter Write(NetWriter w) => WriteTally(w.Begin(NetKind.Hunt), Tally, Heard);

            public static bool Read(ref NetReader r, out Hunt m)
            {
                bool ok = ReadTally(ref r, out var tally, out var heard);
                m = new Hunt { Tally = tally, Heard = heard };
                return ok;
            }
        }

        private static NetWriter WriteTally(NetWriter w, double[] tally, int[] heard)
        {
            // Up to 255 tally entries are written, each narrowed from double to float; any beyond
            // 255 are dropped.
            int n = Mathf.Min(tally?.Length ?? 0, byte.MaxValue);
            w.Byte((byte)n);
            for (int i = 0; i < n; i++) w.Float((float)tally[i]);
            // At most 8 heard values are written, each clamped to 0..65535; a heard array of 10
            // sends only its first 8.
            int m = Mathf.Min(heard?.Length ?? 0, 8);
            w.Byte((byte)m);
            for (int i = 0; i < m; i++) w.UShort((ushort)Mathf.Clamp(heard[i], 0, ushort.MaxValue));
            return w;
        }

        private static bool ReadTally(ref NetReader r, out double[] tally, out int[] heard)
        {
            // The leading byte sizes the tally array directly, so 0..255 entries can be read.
            tally = new double[r.Byte()];
            for (int i = 0; i < tally.Length; i++) tally[i] = r.Float();
            var m = r.Byte();
            // The heard array is capped at 8 even when the byte says more, and the read then
            // fails. For example, a count of 9 reads 8 values and returns false.
            heard = new int[Mathf.Min(m, 8)];
            for (int i = 0; i < heard.Length; i++) heard[i] = r.UShort();
            return r.Ok && m <= 8;
        }

        public struct BoostSteal
        {
            public int Attacker, Victim;
            public float Seconds;

            public NetWriter Write(NetWriter w)
            {
                // Attacker and victim are sent as single bytes.
                w.Begin(NetKind.BoostSteal).Byte((byte)Attacker).Byte((byte)Victim);
                w.Float(Seconds);
                return w;
            }

            public static bool Read(ref NetReader r, out BoostSteal m)
            {
                m = new BoostSteal { Attacker = r.Byte(), Victim = r.Byte(), Seconds = r.Float() };
                return r.Ok;
            }
        }

        public struct HordeKill
        {
            public HordeEventKind Kind;
            public WalkerKind Of;
            public float Time;

            public NetWriter Write(NetWriter w)
            {
                // Both enums go out as their byte values and are cast straight back on Read.
                w.Begin(NetKind.HordeKill).Byte((byte)Kind).Byte((byte)Of);
                w.Float(Time);
                return w;
            }

            public static bool Read(ref NetReader r, out HordeKill m)
            {
                m = new HordeKill { Kind = (HordeEventKind)r.Byte(), Of = (WalkerKind)r.Byte(), Time = r.Float() };
                return r.Ok;
            }
        }

        public struct Wearing
        {
            public Loadout Worn;

            /// <summary>
            /// Shares the ten-byte loadout layout with the per-car loadouts in match setup.
            /// </summary>
            public NetWriter Write(NetWriter w) => WriteLoadout(w.Begin(NetKind.Wearing), Worn);

            public static bool Read(ref NetReader r, out Wearing m)
            {
                m = new Wearing { Worn = ReadLoadout(ref r) };
                return r.Ok;
            }
        }

        public struct Match
        {
            public MatchState State;
            public Vector3 Flag, Destination;
            public bool Revealed;

            public Vector3 DestinationSecondary;

            public byte[] Wear;

            public PickupState[] Pickups;

            public NetWriter Write(NetWriter w)
            {
                var s = State;
                // The phase and flag phase travel as bytes, while every timer in MatchState goes
                // as a double.
                w.Begin(NetKind.Match).Byte((byte)s.Phase).Double(s.CountdownRemaining);
                w.Double(s.Elapsed).Byte((byte)s.Flag).Int(s.Carrier).Double(s.ImmunityUntil)
                    .Double(s.PauseUntil).Int(s.BlockedPickup).Double(s.BlockedUntil)
                    .Double(s.ArmedUntil).Double(s.CarryToArm).Byte((byte)(s.LiveFlag ? 1 : 0));
                // The seat count is Scores.Length as one byte. Active, Held and Effects are all
                // walked once per score, so Active must be at least as long as Scores.
                w.Byte((byte)s.Scores.Length);
                for (int i = 0; i < s.Scores.Length; i++)
                    w.Int(s.Scores[i]).Byte((byte)(s.Active[i] ? 1 : 0));
                w.Vector(Flag).Vector(Destination).Byte((byte)(Revealed ? 1 : 0));
                for (int i = 0; i < s.Scores.Length; i++)
                {
                    // A missing Held or Effects array, or one shorter than Scores, sends a zero
                    // count for that seat rather than failing.
                    string[] h = s.Held != null && i < s.Held.Length ? s.Held[i] : null;
                    w.Byte((byte)(h != null ? h.Length : 0));
                    if (h != null) foreach (string v in h) w.Text(v);
                }
                for (int i = 0; i < s.Scores.Length; i++)
                {
                    EffectState[] e = s.Effects != null && i < s.Effects.Length ? s.Effects[i] : null;
                    w.Byte((byte)(e != null ? e.Length : 0));
                    // Each effect is five fields: name, source byte, index byte, expiry double and
                    // charges int.
                    if (e != null) foreach (var t in e)
                        w.Text(t.PowerUp).Byte((byte)t.Source).Byte((byte)t.Index)
                            .Double(t.ExpiresAt).Int(t.ChargesLeft);
                }
                // Pickups go out as a count byte, then a node and a power-up name for each.
                w.Byte((byte)(Pickups?.Length ?? 0));
                if (Pickups != null) foreach (var p in Pickups) w.Int(p.Node).Text(p.PowerUp);
                // Wear is sent in whole groups of six bytes, with the group count first; a
                // trailing partial group is dropped. For example, 13 bytes give 2 groups, so 12
                // bytes are sent.
                int n = (this.Wear?.Length ?? 0) / 6;
                w.Byte((byte)n);
                for (int i = 0; i < n * 6; i++) w.Byte(this.Wear[i]);
                // DestinationSecondary comes last, after the wear bytes, so it must also be read
                // last.
                w.Vector(DestinationSecondary);
                return w;
            }

            public static bool Read(ref NetReader r, out Match m)
            {
                var s = new MatchState
                {
                    Phase = (MatchPhase)r.Byte(), CountdownRemaining = r.Double(), Elapsed = r.Double(),
                    Flag = (FlagPhase)r.Byte(), Carrier = r.Int(), ImmunityUntil = r.Double(),
                    PauseUntil = r.Double(), BlockedPickup = r.Int(), BlockedUntil = r.Double(),
                    ArmedUntil = r.Double(), CarryToArm = r.Double(), LiveFlag = r.Byte() != 0,
                };
                // This one seat byte sizes every per-seat array on the read side: Scores, Active,
                // Held and Effects.
                byte seats = r.Byte();
                s.Scores = new int[seats]; s.Active = new bool[seats];
                for (int i = 0; i < seats; i++) { s.Scores[i] = r.Int(); s.Active[i] = r.Byte() == 1; }
                m = new Match { State = s, Flag = r.Vector(), Destination = r.Vector(), Revealed = r.Byte() == 1 };
                s.Held = new string[seats][];
                for (int i = 0; i < seats; i++)
                {
                    // Each seat's held list is sized from its own count byte; empty names come
                    // back as null.
                    s.Held[i] = new string[r.Byte()];
                    for (int k = 0; k < s.Held[i].Length; k++)
                        s.Held[i][k] = NullIfEmpty(r.Text());
                }
                s.Effects = new EffectState[seats][];
                for (int i = 0; i < seats; i++)
                {
                    s.Effects[i] = new EffectState[r.Byte()];
                    for (int k = 0; k < s.Effects[i].Length; k++)
                        s.Effects[i][k] = new EffectState { PowerUp = r.Text(),
                            Source = (EffectSource)r.Byte(), Index = r.Byte(),
                            ExpiresAt = r.Double(), ChargesLeft = r.Int() };
                }
                int placed = r.Byte();
                m.Pickups = new PickupState[placed];
                for (int i = 0; i < placed; i++) m.Pickups[i] = new PickupState { Node = r.Int(), PowerUp = NullIfEmpty(r.Text()) };
                int wearing = r.Byte();
                // Wear is rebuilt as count × 6 bytes, matching the writer's grouping.
                m.Wear = new byte[wearing * 6];
                for (int i = 0; i < m.Wear.Length; i++) m.Wear[i] = r.Byte();
                m.DestinationSecondary = r.Vector();
                return r.Ok;
            }
        }

        public struct Wrecks
        {
            public double[] Tally;

            public NetWriter Write(NetWriter w)
            {
                // A null Tally is sent as count 0. Each entry is narrowed to float, so read-back
                // values carry only float precision.
                w.Begin(NetKind.Wrecks).Byte((byte)(Tally?.Length ?? 0));
                if (Tally != null) foreach (var t in Tally) w.Float((float)t);
                return w;
            }

            public static bool Read(ref NetReader r, out Wrecks m)
            {
                m = new Wrecks { Tally = new double[r.Byte()] };
                for (int i = 0; i < m.Tally.Length; i++) m.Tally[i] = r.Float();
                return r.Ok;
            }
        }

        public struct WreckHit
        {
            public int Victim;
            /// <summary>
            /// Fully qualified because this struct shares the name of the core type.
            /// </summary>
            public Cyviro.Core.WreckHit Hit;

            public NetWriter Write(NetWriter w)
            {
                w.Begin(NetKind.WreckHit).Int(Victim).Int(Hit.Scorer).Float((float)Hit.Points)
                    .Float((float)Hit.Taken).Byte((byte)(Hit.Wrecked ? 1 : 0));
                return w;
            }

            public static bool Read(ref NetReader r, out WreckHit m)
            {
                // The wire order is victim, scorer, points, taken, wrecked, but the core
                // constructor takes wrecked before taken. Reading taken into a local first and the
                // wrecked byte last, inside the call, keeps the two in step.
                int victim = r.Int();
                int scorer = r.Int();
                float points = r.Float(), taken = r.Float();
                m = new WreckHit { Victim = victim,
                    Hit = new Cyviro.Core.WreckHit(scorer, points, r.Byte() == 1, taken) };
                return r.Ok;
            }
        }

        public struct CarState
        {
            public Pose Car;

            /// <summary>Round trip in seconds, sent in whole milliseconds.</summary>
            public float RoundTrip;

            public NetWriter Write(NetWriter w)
            {
                // CarState uses a one-byte slot and the Place/Facing/Motion encodings, unlike
                // YourCar.
                w.Begin(NetKind.CarState).Byte((byte)Car.Slot);
                w.Place(Car.Position);
                w.Facing(Car.Rotation);
                w.Motion(Car.Velocity);
                // For example, 0.0426 s becomes 43 ms and reads back as 0.043 s. Anything at or
                // above 65.535 s is sent as 65535, and negative values as 0.
                w.UShort((ushort)Mathf.Clamp(Mathf.RoundToInt(RoundTrip * 1000), 0, 65535));
                return w;
            }

            public static bool Read(ref NetReader r, out CarState m)
            {
                m = new CarState { Car = new Pose { Slot = r.Byte() } };
                m.Car.Position = r.Place();
                m.Car.Rotation = r.Facing();
                m.Car.Velocity = r.Motion();
                // Dividing by 1000f turns whole milliseconds back into seconds.
                m.RoundTrip = r.UShort() / 1000f;
                return r.Ok;
            }
        }

        /// <summary>
        /// Carries the car with an int slot and the Vector/Rotation encodings rather than the
        /// one-byte slot and Place/Facing/Motion used by CarState and snapshots.
        /// </summary>
        public struct YourCar
        {
            public Pose Car;

            public NetWriter Write(NetWriter w)
            {
                w.Begin(NetKind.YourCar).Int(Car.Slot);
                w.Vector(Car.Position);
                w.Rotation(Car.Rotation);
                w.Vector(Car.Velocity);
                return w;
            }

            public static bool Read(ref NetReader r, out YourCar m)
            {
                m = new YourCar { Car = new Pose { Slot = r.Int() } };
                m.Car.Position = r.Vector();
                m.Car.Rotation = r.Rotation();
                m.Car.Velocity = r.Vector();
                return r.Ok;
            }
        }

        public struct Hit
        {
            public int Attacker, Victim;

            public float Closing;

            public Vector3 Direction;

            public float Impulse;

            public Vector3 Point;

            public NetWriter Write(NetWriter w)
            {
                // The wire order is Attacker, Victim, Closing, Direction, Impulse, Point, and
                // Read's initializer follows that same order.
                w.Begin(NetKind.Hit).Int(Attacker); w.Int(Victim); w.Float(Closing)
                    .Vector(Direction); w.Float(Impulse).Vector(Point);
                return w;
            }

            public static bool Read(ref NetReader r, out Hit m)
            {
                m = new Hit { Attacker = r.Int(), Victim = r.Int(), Closing = r.Float(),
                    Direction = r.Vector(), Impulse = r.Float(), Point = r.Vector() };
                return r.Ok;
            }
        }

        public struct UsePowerUp
        {
            public int Slot;

            public float Charge;

            public NetWriter Write(NetWriter w)
            {
                w.Begin(NetKind.UsePowerUp).Int(Slot);
                w.Float(Charge);
                return w;
            }

            public static bool Read(ref NetReader r, out UsePowerUp m)
            {
                // The slot is read as an int and the charge as a float, exactly as written.
                m = new UsePowerUp { Slot = r.Int(), Charge = r.Float() };
                return r.Ok;
            }
        }

        public struct Wear
        {
            /// <summary>
            /// On the wire Zones is always six bytes, whatever length the array has.
            /// </summary>
            public byte[] Zones;   // six bytes, one per Zone

            public NetWriter Write(NetWriter w)
            {
                w.Begin(NetKind.Wear);
                // A null or short Zones array sends 0 for the missing zones, so Read can always
                // take a fixed six.
                for (int i = 0; i < 6; i++) w.Byte(Zones != null && i < Zones.Length ? Zones[i] : (byte)0);
                return w;
            }

            public static bool Read(ref NetReader r, out Wear m)
            {
                // Read always allocates a fresh six-byte array, so Zones is never null after a
                // read.
                m = new Wear { Zones = new byte[6] };
                for (int i = 0; i < 6; i++) m.Zones[i] = r.Byte();
                return r.Ok;
            }
        }

        public struct Recover
        {
            public Vector3 From;

            public NetWriter Write(NetWriter w)
            {
                // The whole message is one vector after the kind.
                w.Begin(NetKind.Recover).Vector(From);
                return w;
            }

            public static bool Read(ref NetReader r, out Recover m)
            {
                m = new Recover { From = r.Vector() };
                return r.Ok;
            }
        }

        /// <summary>
        /// One entry of Match.Pickups: a node and a power-up name, with an empty name read back as
        /// null.
        /// </summary>
        public struct PickupState
        {
            public int Node;
            public string PowerUp;
        }
    }
}
