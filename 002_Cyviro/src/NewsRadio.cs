/*
 * Turns match activity into queued news reports on a NewsDesk, then plays them back one at a time
 * as a caption plus an optional voice clip. Reports come from three paths: chopper and hit events
 * wired up in Join, new session history entries scanned every frame, and race order and heat stars
 * sampled once a second. Each frame Update first gathers reports, then hides an expired headline,
 * and only then asks the desk for the next item. If a clip is found, the item is voiced and the
 * music is ducked for the clip's length. Join must run before the component's first Update, since
 * Update uses the arena without a null check.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using Cyviro.Core;
using UnityEngine;

namespace Cyviro
{
    // Turns what happens on the street into the chopper's newsreel.
    //
    // It reads the events the session has recorded each frame, listens to the chopper and
    // to resolved hits, and looks at the race and the heat once a second.
    public sealed class NewsRadio : MonoBehaviour
    {
        /// <summary>
        /// Reads and writes a stored preference keyed "Cyviro.NewsRadio", defaulting to on. Update
        /// checks it every frame, so turning it off stops a line already playing.
        /// </summary>
        public static bool On
        {
            get => Preferences.Flag("Cyviro.NewsRadio", true);
            set => Preferences.Set("Cyviro.NewsRadio", value);
        }

        // What counts as worth reading out.
        const float NewsworthyHit = 18f;

        // How long the on-screen plate of a headline stays. The voice may still be going.
        const float HeadlineSeconds = 4.2f;

        // Spacing between callouts when the chopper loses the local carrier.
        const float OutrunCalloutEvery = 25f;

        /// <summary>
        /// The queue that every report goes into and that Update pulls from; this class only adds
        /// items and passes along reading times.
        /// </summary>
        readonly NewsDesk desk = new();
        PrototypeArena arena;
        AudioSource voice;
        /// <summary>
        /// Count of session events already handled, compared against session.RecordedEvents to find
        /// which history entries are new.
        /// </summary>
        int seenEvents;
        /// <summary>
        /// Starts at -1 so the first race sample only records a leader and does not announce a
        /// change.
        /// </summary>
        int leader = -1;
        int lastLap = 1;
        int heat;
        float nextLook;
        float headlineUntil;
        float nextCallout;
        bool opened;
        bool won;
        bool signedOff;

        public static NewsRadio Join(PrototypeArena arena, NewsChopper chopper)
        {
            NewsRadio radio = arena.gameObject.AddComponent<NewsRadio>();
            radio.arena = arena;
            radio.voice = arena.gameObject.AddComponent<AudioSource>();
            // A spatial blend of 0 plays the voice fully 2D, so its volume does not depend on
            // where the listener is.
            radio.voice.spatialBlend = 0f;
            radio.voice.playOnAwake = false;
            radio.voice.volume = 0.95f;

            chopper.Outrun += radio.OnOutrun;
            // Lost and regained cars both go to the desk by name; only a loss can also raise the
            // on-screen callout in OnOutrun.
            chopper.Caught += id => radio.desk.Report(NewsKind.Caught, Time.timeAsDouble, radio.Name(id));
            arena.HitResolved += radio.OnHit;
            return radio;
        }

        void OnOutrun(int id)
        {
            // Every outrun is reported, but the player callout is limited to the local carrier and
            // to once per 25 seconds of Time.time.
            desk.Report(NewsKind.Outrun, Time.timeAsDouble, Name(id));
            // If it was the local carrier the chopper just lost, show the player a callout.
            if (id == arena.LocalParticipant && arena.Session.CarrierId == id
                && Time.time >= nextCallout)
            {
                nextCallout = Time.time + OutrunCalloutEvery;
                arena.Hud?.ShowCallout(Loc.T("TOO FAST FOR THE CHOPPER"),
                    new Color(1f, 0.16f, 0.52f), false,
                    Loc.T("EVEN THE LIGHT COULD NOT CATCH YOU"));
            }
        }

        /// <summary>
        /// The local player reads as YOU, a negative id as THE CAR, and any other id as a 1-based
        /// number; for example, id 0 gives CAR 1.
        /// </summary>
        string Name(int id) =>
            id == arena.LocalParticipant ? Loc.T("YOU") : id < 0 ? Loc.T("THE CAR") : Loc.F("CAR {0}", id + 1);

        void OnHit(HitReport hit)
        {
            // Only hits with a closing speed of at least 18, and with both cars known, are
            // reported, because the caption names both.
            if (hit.ClosingSpeed >= NewsworthyHit && hit.Attacker != null && hit.Victim != null)
            {
                desk.Report(NewsKind.BigHit, Time.timeAsDouble, Name(hit.Attacker.ParticipantId),
                    Name(hit.Victim.ParticipantId));
            }
        }

        void Update()
        {
            MatchSession session = arena.Session;
            if (session == null)
            {
                return;
            }

            double now = Time.timeAsDouble;
            Record(session, now);

            // Race order and heat are polled at most once per second rather than every frame.
            if (Time.time >= nextLook)
            {
                nextLook = Time.time + 1f;
                Race(now);
                Heat(now);
            }

            // All three conditions must hold: a headline is shown, its plate time has passed, and
            // the voice has finished.
            if (headlineUntil > 0f && Time.time >= headlineUntil && !voice.isPlaying)
            {
                headlineUntil = 0f;
                // Only leave the caption once the plate has run out and nothing is still
                // talking about it.
                arena.Hud?.HudUI?.HideNews();
            }

            // This check comes after the recording and polling steps, so reports keep reaching the
            // desk while the radio is off; only playback is stopped.
            if (!On)
            {
                if (voice.isPlaying)
                {
                    voice.Stop();
                }

                return;
            }

            NewsDesk.Item? next = desk.Next(now);
            if (next == null)
            {
                return;
            }

            AudioClip clip = Resources.Load<AudioClip>("Radio/" + next.Value.Clip);

            arena.Hud?.HudUI?.ShowNews(next.Value.Headline);
            // Without a clip the item lasts the 4.2-second default. The plate stays at least 2.94
            // seconds (0.7 × 4.2): a 1.5-second clip keeps the caption for 2.94 seconds, and a
            // 6-second clip keeps it for 6.
            float seconds = clip != null ? clip.length : HeadlineSeconds;
            headlineUntil = Time.time + Mathf.Max(seconds, HeadlineSeconds * 0.7f);
            desk.Reading(now, seconds);

            // With no clip the headline is still shown silently, and no ducking happens.
            if (clip == null)
            {
                return;
            }

            voice.clip = clip;
            voice.Play();
            // Both the match feedback and the music are ducked for exactly the clip's length.
            MatchFeedback.TriggerDucking(seconds);
            if (arena.Music != null)
            {
                arena.Music.Duck(seconds);
            }
        }

        void Record(MatchSession session, double now)
        {
            ReadOnlyCollection<MatchEvent> history = session.History;
            // The events recorded since the last call are taken from the end of History. For
            // example, with RecordedEvents 12, seenEvents 9 and 5 entries held, fresh is 3 and
            // entries 2 to 4 are read. If more were recorded than History holds, only the held
            // entries are read. A negative gap reads nothing.
            int fresh = Mathf.Min(session.RecordedEvents - seenEvents, history.Count);
            for (int i = history.Count - fresh; i < history.Count; i++)
            {
                MatchEvent ev = history[i];
                // Events without a participant pass an empty name.
                string who = ev.ParticipantId.HasValue ? Name(ev.ParticipantId.Value) : "";

                switch (ev.Kind)
                {
                    case MatchEventKind.MatchStarted:
                        Open(now);
                        break;
                    case MatchEventKind.FlagSpawned:
                        desk.Report(NewsKind.FlagSpawned, now);
                        break;
                    case MatchEventKind.FlagAcquired:
                        desk.Report(NewsKind.FlagTaken, now, who);
                        break;
                    case MatchEventKind.FlagStolen:
                        desk.Report(NewsKind.FlagStolen, now, who,
                            ev.OtherParticipantId.HasValue ? Name(ev.OtherParticipantId.Value) : "");
                        break;
                    case MatchEventKind.FlagDropped:
                        desk.Report(NewsKind.FlagDropped, now, who);
                        break;
                    case MatchEventKind.StealBlocked:
                        desk.Report(NewsKind.StealBlocked, now, who);
                        break;
                    case MatchEventKind.FlagCaptured:
                        desk.Report(NewsKind.FlagCaptured, now, who);
                        break;
                    case MatchEventKind.SuddenDeathStarted:
                        desk.Report(NewsKind.SuddenDeath, now);
                        break;
                    case MatchEventKind.MatchEnded:
                        // MatchEnded produces at most one SignOff, even if it appears again.
                        if (!signedOff)
                        {
                            desk.Report(NewsKind.SignOff, now);
                        }

                        signedOff = true;
                        break;
                }
            }

            seenEvents = session.RecordedEvents;
        }

        void Open(double now)
        {
            // Only the first MatchStarted opens the broadcast.
            if (opened)
            {
                return;
            }

            opened = true;
            // A race opening is chosen whenever the arena has a RaceTally; otherwise the flag-hunt
            // opening is used.
            desk.Report(arena.Racing != null ? NewsKind.RaceStart : NewsKind.FlagStart, now);
        }

        void Race(double now)
        {
            RaceTally race = arena.Racing;
            if (race == null)
            {
                return;
            }

            IReadOnlyList<int> order = race.Order();
            if (order.Count == 0)
            {
                return;
            }

            int first = order[0];
            // A finished leader is announced as winner once. While that car stays first, NewLeader
            // is not reported, but leader is still updated.
            if (race.Finished(first))
            {
                if (!won)
                {
                    desk.Report(NewsKind.Winner, now, Name(first));
                }

                won = true;
            }
            else if (leader >= 0 && first != leader)
            {
                desk.Report(NewsKind.NewLeader, now, Name(first));
            }

            leader = first;

            int lap = race.LapOf(first);
            // Fires when the leader reaches the last lap of a race with more than one lap. For
            // example, with Laps 3, a leader moving from lap 2 to lap 3 triggers it, and later
            // samples on lap 3 do not.
            if (race.Laps > 1 && lap == race.Laps && lap != lastLap)
            {
                desk.Report(NewsKind.FinalLap, now);
            }

            lastLap = lap;
        }

        void Heat(double now)
        {
            // With no heat system or no carrier, the star count resets to 0, so the next carrier
            // to reach three stars is announced again.
            if (arena.Heat == null || arena.Session.CarrierId == null)
            {
                heat = 0;
                return;
            }

            int stars = arena.Heat.HeatStars;
            // Wanted is reported only on the rise to three or more stars, not on every sample at
            // that level.
            if (stars >= 3 && heat < 3)
            {
                desk.Report(NewsKind.Wanted, now, Name(arena.Session.CarrierId.Value));
            }

            heat = stars;
        }

        void OnDestroy()
        {
            // The arena is checked first because it stays unset when Join never ran.
            if (arena != null)
            {
                arena.HitResolved -= OnHit;
            }
        }
    }
}
