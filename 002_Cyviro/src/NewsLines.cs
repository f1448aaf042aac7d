/*
 * Holds the newsreel's script table: for each NewsKind, one to three variants, each pairing an
 * English line meant to be spoken with a ticker caption passed through Loc.T. Captions containing
 * {0} or {1} leave room for car names. NewsRadio reports those kinds with names in the same order
 * as the placeholders: FlagStolen with the event's participant and then its other participant,
 * BigHit with the attacker and then the victim. Fixed captions such as FINAL LAP or SUDDEN DEATH
 * take no name.
 */
using System;
using Cyviro.Core;

namespace Cyviro
{
    // Neon News's lines, one place. A line is a key, the spoken English script and a
    // localized caption. The script stays English in any interface language; the caption
    // goes on the ticker beside it.
    public static class NewsLines
    {
        /// <summary>
        /// Each call builds a new array for the requested kind only, running Loc.T on just that
        /// kind's captions. Captions therefore follow the interface language at the moment of the
        /// call, while the spoken text never changes. Variant counts differ: FlagTaken, NewLeader,
        /// BigHit and Outrun have three, while others have two or one. The Outrun and Caught
        /// variants do not all share one caption, so the ticker text depends on which variant is
        /// used. Any value not named in the switch, such as an integer cast to NewsKind, throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static (string Key, string Said, string Caption)[] Of(NewsKind kind) => kind switch
        {
            NewsKind.RaceStart => new[]
            {
                ("race_start_1", "Good evening from Neon News. We are live over the city, and this street race is under way.", Loc.T("LIVE OVER THE CITY: STREET RACE UNDER WAY")),
                ("race_start_2", "Neon News, live from the sky. Lights out, and they are gone.", Loc.T("LIGHTS OUT: THEY ARE GONE")),
            },
            NewsKind.FlagStart => new[]
            {
                ("flag_start_1", "Neon News, live from the sky. One flag on the streets tonight, and everybody wants it.", Loc.T("ONE FLAG ON THE STREETS TONIGHT")),
                ("flag_start_2", "Good evening. Our chopper is up, and the hunt for the flag has begun.", Loc.T("THE HUNT FOR THE FLAG HAS BEGUN")),
            },
            NewsKind.FlagSpawned => new[]
            {
                ("flag_out_1", "The flag is out on the street. Who gets there first?", Loc.T("THE FLAG IS OUT")),
            },
            NewsKind.FlagTaken => new[]
            {
                ("flag_taken_1", "The flag has been picked up. We are moving the chopper.", Loc.T("FLAG TAKEN: {0}")),
                ("flag_taken_2", "Somebody has the flag. Every car in the city is turning around.", Loc.T("FLAG TAKEN: {0}")),
                ("flag_taken_3", "Flag in hand, and now the chase is on.", Loc.T("FLAG TAKEN: {0}")),
            },
            NewsKind.FlagStolen => new[]
            {
                ("flag_stolen_1", "Stolen! That flag just changed hands at full speed.", Loc.T("FLAG STOLEN: {0} FROM {1}")),
                ("flag_stolen_2", "What a hit. The flag has a new driver.", Loc.T("FLAG STOLEN: {0} FROM {1}")),
            },
            NewsKind.FlagDropped => new[]
            {
                ("flag_down_1", "The flag is down! It is lying in the road.", Loc.T("THE FLAG IS DOWN")),
                ("flag_down_2", "They have lost it. The flag is loose on the street.", Loc.T("THE FLAG IS LOOSE")),
            },
            NewsKind.StealBlocked => new[]
            {
                ("blocked_1", "Blocked! The carrier holds on.", Loc.T("STEAL BLOCKED: {0}")),
            },
            NewsKind.FlagCaptured => new[]
            {
                ("captured_1", "Delivered! That is a capture.", Loc.T("FLAG DELIVERED: {0}")),
                ("captured_2", "And that is it. The flag is home.", Loc.T("FLAG DELIVERED: {0}")),
            },
            NewsKind.NewLeader => new[]
            {
                ("leader_1", "We have a new leader.", Loc.T("NEW LEADER: {0}")),
                ("leader_2", "The lead changes hands.", Loc.T("NEW LEADER: {0}")),
                ("leader_3", "Passed! There is a new car out in front.", Loc.T("NEW LEADER: {0}")),
            },
            NewsKind.FinalLap => new[]
            {
                ("final_lap_1", "Final lap. This is where it gets ugly.", Loc.T("FINAL LAP")),
            },
            NewsKind.Winner => new[]
            {
                ("winner_1", "And there is the winner. What a run through the city.", Loc.T("WINNER: {0}")),
            },
            NewsKind.BigHit => new[]
            {
                ("hit_1", "Ooh. That one was heard from up here.", Loc.T("BIG HIT: {0} INTO {1}")),
                ("hit_2", "Massive contact on the street below.", Loc.T("BIG HIT: {0} INTO {1}")),
                ("hit_3", "Sparks everywhere. Somebody needs a new bumper.", Loc.T("BIG HIT: {0} INTO {1}")),
            },
            NewsKind.Outrun => new[]
            {
                ("outrun_1", "We have lost them. Even our light could not catch that car.", Loc.T("TOO FAST FOR THE CHOPPER: {0}")),
                ("outrun_2", "Too fast. Our pilot says that car is simply gone.", Loc.T("TOO FAST FOR THE CHOPPER: {0}")),
                ("outrun_3", "The light cannot hold them. That driver just left a helicopter behind.", Loc.T("THE LIGHT COULD NOT HOLD: {0}")),
            },
            NewsKind.Caught => new[]
            {
                ("caught_1", "There they are. We have them back in the light.", Loc.T("BACK IN THE LIGHT: {0}")),
                ("caught_2", "Got them. Back on camera.", Loc.T("BACK ON CAMERA: {0}")),
            },
            NewsKind.Wanted => new[]
            {
                ("wanted_1", "Police scanners are going wild. That is the most wanted car in town.", Loc.T("MOST WANTED IN TOWN: {0}")),
            },
            NewsKind.SuddenDeath => new[]
            {
                ("sudden_death_1", "Sudden death. The next capture takes it all.", Loc.T("SUDDEN DEATH")),
            },
            NewsKind.SignOff => new[]
            {
                ("sign_off_1", "That is all from the sky tonight. This has been Neon News.", Loc.T("THAT IS ALL FROM THE SKY TONIGHT")),
            },
            _ => throw new ArgumentOutOfRangeException(nameof(kind)),
        };
    }
}
