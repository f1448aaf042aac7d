using System;
using System.Collections.Generic;
using Cyviro.Core;
using UnityEngine;

namespace Cyviro
{
    /// <summary>
    /// The adaptive score (GDD §11). A few procedural stems — drums, bass, an arpeggiated lead
    /// and tension pads — are layered in proportion to what's happening, rather than replaced.
    /// Calm in the streets; drums plus bass once a match is running; the lead joins while a rival
    /// is drawing near; tension swells through the last stretch and in sudden death. No audio
    /// files are involved: the stems are synthesised by <see cref="ProceduralMusic"/>, so the
    /// whole style is a handful of numbers. The director only ever turns stems up or down.
    /// </summary>
    [RequireComponent(typeof(PrototypeArena))]
    public sealed class MusicDirector : MonoBehaviour
    {
        public bool IsPlaying => (drumsSource != null && drumsSource.isPlaying) ||
                          (calmSource != null && calmSource.isPlaying) ||
                          (songSource != null && songSource.isPlaying) ||
                          (roamSource != null && roamSource.isPlaying);

        private PrototypeArena arena;
        private AudioSource drumsSource, bassSource, arpSource, tensionSource;
        // The menu and results themes (Music/Calm plus the menu_theme clips, Music/Results) and
        // the match songs (Music/Drive), when the build ships any; otherwise the synthesised
        // stems carry the score on their own.
        private AudioSource calmSource, songSource;
        private AudioClip[] calmSongs;
        private AudioClip[] driveSongs;
        private AudioClip[] resultSongs;
        // The pool the calm source should be playing from right now; null for none.
        private AudioClip[] calmWanted;
        // The session a match song was last drawn for, and whether that draw gave it one.
        private object songFor;
        private bool matchSong;
        private const float CalmLevel = 1f;
        private const float ResultsLevel = 0.8f;
        private const float SongLevel = 0.6f;
        private const float SuddenDeathSongLevel = 0.75f;
        readonly System.Random pick = new System.Random();

        /// <summary>The title now playing — or the last one heard; empty before any. The menu's
        /// music overlay reads these.</summary>
        public static string NowTitle { get; private set; } = "";
        public static string NowWhere { get; private set; } = "";

        private AudioSource[] heardFrom;

        /// <summary>
        /// The source being heard: the chosen song's while one plays, otherwise the loudest
        /// playing theme or recording. A build with recordings has no stems for an overlay to
        /// read, so it reads this instead.
        /// </summary>
        public UnityEngine.AudioSource Heard
        {
            get
            {
                if (JukeboxPlaying || LocalMusic.Playing)
                    if (mine != null) return mine; // a chosen song always wins: it's what's heard
                UnityEngine.AudioSource best = null;
                // The array is cached on first read, so any source created after that is not
                // included.
                heardFrom ??= new[] { calmSource, songSource, roamSource, pursuitSource, carrierSource };
                foreach (var src in heardFrom)
                    if (src != null && src.isPlaying && (best == null || src.volume > best.volume))
                        best = src;
                return best;
            }
        }

        /// <summary>
        /// Bumped every time something starts playing. The player's deck reads it rather than
        /// comparing titles, so playing the same track again is still seen as a new one.
        /// </summary>
        public static int Started { get; private set; }

        // The music overlay follows a source for its progress (its length, position and where to
        // seek), not merely its title, so it needs the source the title came from.
        public static AudioSource NowSource => nowSource != null && nowSource.clip != null ? nowSource : null;
        private static AudioSource nowSource;

        private static void Announce(string title, string where, AudioSource source)
        {
            NowTitle = title;
            NowWhere = where;
            nowSource = source;
            Started++;
        }

        /// <summary>
        /// A readable title for a clip's file name: the known themes by name, the rest from their
        /// words, capitalised, with a trailing one-letter variant dropped.
        /// </summary>
        public static string SongTitle(string file)
        {
            switch (file)
            {
                case "menu_theme": return "Menu Theme";
                case "menu_theme_alt": return "Menu Theme II";
                case "match_roam": return "Neutral Roam";
                case "match_pursuit": return "Rival Pursuit";
                case "match_carrier": return "Carrier Evasion";
            }

            var words = new List<string>(file.Split('_'));
            // A trailing single-letter word is treated as a variant and dropped. For example,
            // "night_drive_b" becomes "Night Drive", but a lone "b" is kept.
            if (words.Count > 1 && words[words.Count - 1].Length == 1 && char.IsLetter(words[words.Count - 1][0]))
                words.RemoveAt(words.Count - 1);
            for (var i = 0; i < words.Count; i++)
            {
                var word = words[i];
                if (word.Length == 0) continue;
                // Short joining words stay lowercase except in first position.
                var small = i > 0 && (word == "the" || word == "of" || word == "and" || word == "a");
                words[i] = small ? word : char.ToUpperInvariant(word[0]) + word.Substring(1);
            }
            return string.Join(" ", words);
        }

        // A chosen song — Jukebox's pick or one of the player's own — is what's being heard.
        private static bool Elsewhere => JukeboxPlaying || LocalMusic.Playing;

        // The game's own songs, gathered once the sources exist; the full list with the
        // player's own files, rebuilt when their library changes.
        static List<Song> gameSongs;
        static List<Song> tracks;

        /// <summary>A song Jukebox can play: one of the game's clips, or a file of the player's own.</summary>
        public readonly struct Song
        {
            public readonly AudioClip Clip;
            public readonly string File;
            public readonly string Title;
            public readonly string Where;
            public readonly string Key;

            /// <summary>A song of the player's own — there's no clip to name, only a file to fetch.</summary>
            public bool Yours => File != null;

            public Song(AudioClip clip, string where)
            {
                Clip = clip;
                File = null;
                Title = SongTitle(clip.name);
                Where = where;
                Key = "game:" + clip.name;
            }

            public Song(string file)
            {
                Clip = null;
                File = file;
                Title = LocalMusic.Title(file);
                Where = "Your music";
                Key = file;
            }
        }

        // The song a listener chose to hear, in Jukebox. Instead of the sequence the game plays.
        // The key, since the titles can repeat.
        private static string chosenKey;

        public static bool JukeboxPlaying => chosenKey != null;

        /// <summary>
        /// The songs a listener can choose from — the game's composed themes, then the match
        /// recordings, then the player's own, sorted by title (GDD "soundtrack managed in-game").
        /// </summary>
        public IReadOnlyList<Song> Tracks
        {
            get
            {
                // This waits until InitializeSources has run, since the pools are null before
                // then. Until it has, an empty list is returned and nothing is cached.
                if (gameSongs == null && initialized)
                {
                    // The composed themes (Music/Calm, Music/Drive, Music/Results, whichever are
                    // shipped) and the match recordings — roam, pursuit, carrier.
                    gameSongs = new List<Song>();
                    foreach (var clip in calmSongs)
                        gameSongs.Add(new Song(clip, Loc.N("Menus")));
                    foreach (var clip in driveSongs)
                        gameSongs.Add(new Song(clip, Loc.N("Matches")));
                    foreach (var clip in resultSongs)
                        gameSongs.Add(new Song(clip, Loc.N("Results")));
                    foreach (var src in new[] { roamSource, pursuitSource, carrierSource })
                        if (src != null && src.clip != null)
                            gameSongs.Add(new Song(src.clip, Loc.N("Adaptive")));
                }

                if (gameSongs == null) return Array.Empty<Song>();
                // The list is rebuilt only when the library version changes. Game songs come first
                // in load order, and the player's files follow, sorted by title without regard to
                // case.
                if (tracks != null && tracksFor == LocalMusic.Version) return tracks;

                tracks = new List<Song>(gameSongs);
                var yours = new List<Song>();
                foreach (var file in LocalMusic.Songs) yours.Add(new Song(file));
                yours.Sort((a, b) => string.Compare(a.Title, b.Title, StringComparison.OrdinalIgnoreCase));
                tracks.AddRange(yours);
                tracksFor = LocalMusic.Version;
                return tracks;
            }
        }

        public int Chosen
        {
            get
            {
                if (chosenKey == null) return -1;
                var all = Tracks;
                for (var i = 0; i < all.Count; i++)
                    if (all[i].Key == chosenKey) return i;
                return -1;
            }
        }

        /// <summary>
        /// An index out of range clears the pick, which stops Jukebox.
        /// </summary>
        public void Choose(int index) => chosenKey = index >= 0 && index < Tracks.Count ? Tracks[index].Key : null;

        static int tracksFor = -1;

        /// <summary>
        /// Step to the next (+1) or the previous (-1) song — in Jukebox's list while a pick is
        /// playing, otherwise among the player's own. False when neither is playing.
        /// </summary>
        public bool Skip(int direction)
        {
            if (JukeboxPlaying)
            {
                // Chosen is -1 while the pick is missing, and Wrap keeps the stepped index inside
                // the list.
                Choose(LocalMusic.Wrap(Chosen + direction, Tracks.Count));
                return true;
            }

            if (!LocalMusic.Playing) return false;
            LocalMusic.Step(direction);
            return true;
        }

        // --- A chosen song, over the adaptive score (GDD "the score") -------------------------
        // Jukebox's pick or one of the player's own files plays on its own source, above the
        // adaptive score, which keeps being computed underneath. When the song ends, the next
        // one follows; looping is the score's business, not a chosen song's.

        private const float MineLevel = 0.7f;
        private const float JukeboxLevel = 0.85f;

        static AudioSource mine;            // the source a chosen song plays on
        static UnityEngine.Networking.UnityWebRequest opening; // a file of the player's being fetched
        static string openingSong;          // the key being fetched
        static string mineSong;             // the key now on mine
        static bool mineHeard;              // whether it has been heard playing yet
        static bool mineOwned;              // whether mine's clip was loaded here and is ours to destroy

        /// <summary>
        /// The key of the song that ought to be playing right now — Jukebox's pick, else the
        /// player's own — or null for none. Its place in <see cref="Tracks"/> comes back through
        /// <paramref name="index"/> (-1 when it isn't a Jukebox pick).
        /// </summary>
        string Wanted(out int index)
        {
            index = -1;
            if (chosenKey != null)
            {
                index = Chosen; // Jukebox's pick comes before the player's own
                if (index >= 0) return chosenKey;
                // Clearing the key here lets the player's own music take over instead of stopping.
                chosenKey = null; // the pick is gone — a library file renamed or removed
            }
            if (!LocalMusic.Playing) return null;
            return LocalMusic.Current;
        }

        private void UpdateMine(float level, float fadeRate)
        {
            LocalMusic.Poll();

            if (opening != null && opening.isDone) Opened();

            var song = Wanted(out var index);
            // Only one fetch runs at a time. A new pick made during a load waits until Opened has
            // handled the current request.
            if (song != null && opening == null && song != mineSong) Begin(song, index);

            if (mine == null) return;

            if (song != null && song == mineSong)
            {
                // mineHeard guards the end check. Right after Play, isPlaying can still be false,
                // and without the guard the song would count as finished at once.
                if (mine.isPlaying) mineHeard = true;
                else if (mineHeard)
                {
                    // it ran to the end
                    if (JukeboxPlaying) Choose(LocalMusic.Wrap(index + 1, Tracks.Count));
                    else LocalMusic.Step(1);
                    // Clearing mineSong makes the next frame call Begin for the newly wanted key.
                    mineSong = null;
                }
            }

            // A file loaded here plays at MineLevel, a game clip at JukeboxLevel. At a master of
            // 1, that is 0.7 against 0.85. The target drops to zero as soon as the wanted key
            // differs, so the old song fades before Begin replaces it.
            var target = song != null && song == mineSong ? level * (mineOwned ? MineLevel : JukeboxLevel) : 0f;
            mine.volume = Mathf.MoveTowards(mine.volume, target, fadeRate);

            // The clip is released only when nothing is wanted and the fade has reached zero, so a
            // song is never cut off at full volume.
            if (song == null && mine.volume <= 0f && mine.clip != null) ReleaseMine();
        }

        private void Begin(string key, int index)
        {
            if (mine == null)
            {
                mine = CreateStemSource("Track_Mine", null);
                // Under the app, not the scene, so it carries on across scene loads
                mine.transform.SetParent(null, false);
                DontDestroyOnLoad(mine.gameObject);
                mine.loop = false; // songs advance to the next when they end
                mine.ignoreListenerPause = true; // it plays behind the pause menu too
                mine.volume = 0f;
                mineSong = null;
            }

            // index is -1 for the player's own files, and those are always fetched. A game clip at
            // a valid index plays straight away without a request.
            var song = index < 0 ? default : Tracks[index];
            if (index >= 0 && !song.Yours) { Play(song.Clip, key, false, song.Title, "Cyviro · " + Loc.T(song.Where)); return; }

            openingSong = key;
            opening = LocalMusic.Request(key);
            opening.SendWebRequest();
        }

        private void Opened()
        {
            var clip = LocalMusic.Clip(opening);
            opening.Dispose();
            opening = null;

            if (clip == null)
            {
                // a file that won't play: drop it from the library too, so the picker stops reaching
                if (chosenKey == openingSong) Choose(LocalMusic.Wrap(Chosen + 1, Tracks.Count));
                LocalMusic.Drop(openingSong);
                return;
            }

            // The listener moved on while it was loading — neither play it nor keep the clip.
            if (mine == null || openingSong != Wanted(out _))
            {
                Destroy(clip);
                return;
            }

            Play(clip, openingSong, true, LocalMusic.Title(openingSong), Loc.T("Your music"));
        }

        private static void Play(AudioClip clip, string key, bool owned, string title, string where)
        {
            // ReleaseMine runs first so that a clip loaded here is destroyed before its reference
            // is overwritten. mineOwned still describes the old clip at that point.
            ReleaseMine();
            mine.clip = clip;
            mine.volume = 0f;
            mine.Play();
            mineSong = key;
            mineOwned = owned;
            mineHeard = false;
            Announce(title, where, mine);
        }

        private static void ReleaseMine()
        {
            var clip = mine.clip;
            mine.Stop();
            mine.clip = null;
            mineSong = null;
            // Only clips loaded from the player's files are destroyed. Game clips belong to
            // Resources.
            if (clip != null && mineOwned) Destroy(clip);
        }
        private AudioSource roamSource, pursuitSource, carrierSource;
        private float targetDrums, targetBass, targetArp, targetTension, targetCalm, targetSong;
        private float targetRoam, targetPursuit, targetCarrier;
        private int? lastCarrierId;
        private MatchPhase lastPhase;
        private AudioSource stingerSource;
        private AudioClip stingerFlagTaken, stingerFlagDropped, stingerFlagDelivered, stingerSuddenDeath;
        private bool initialized;

        private void Awake() => arena = GetComponent<PrototypeArena>();

        // Sources are created right away unless the arena is muted; Update creates them later.
        private void Start()
        {
            // A muted arena defers source creation; Update builds the sources once the mute lifts.
            if (PrototypeArena.Muted) return;
            InitializeSources();
        }

        private void InitializeSources()
        {
            if (initialized) return;
            drumsSource = CreateStemSource("Stem_Drums", ProceduralMusic.Drums);
            bassSource = CreateStemSource("Stem_Bass", ProceduralMusic.Bass);
            arpSource = CreateStemSource("Stem_Arp", ProceduralMusic.Arp);
            tensionSource = CreateStemSource("Stem_Tension", ProceduralMusic.Tension);

            // Recordings, where they exist — keeping the synthesised clips in every build either
            // way. Nothing is required: the score below works with no files at all.
            // The menu theme: the Music/Calm folder plus the menu_theme clips, one picked at
            // random each time the calm source needs a song.
            calmSongs = Songs("Music/Calm",
                Resources.Load<AudioClip>("Audio/menu_theme"),
                Resources.Load<AudioClip>("Audio/menu_theme_alt"));
            driveSongs = Songs("Music/Drive");
            resultSongs = Songs("Music/Results");
            // The calm source also plays the results pool, so it exists whenever either pool has
            // songs.
            if (calmSongs.Length > 0 || resultSongs.Length > 0)
            {
                calmSource = CreateStemSource("Track_Calm", null);
                calmSource.loop = false; // Update chains a random song after each one ends
                calmSource.ignoreListenerPause = true; // heard behind the pause menu
                calmSource.volume = 0f;
            }
            if (driveSongs.Length > 0)
            {
                songSource = CreateStemSource("Track_Song", null);
                songSource.loop = false; // a song runs once, composed to be listened to
                songSource.volume = 0f;
            }

            // Three match recordings, when the game ships them: Roam while the flag is free,
            // Pursuit while a rival carries it, Carrier while the player does.
            var roam = Resources.Load<AudioClip>("Audio/match_roam");
            if (roam != null)
            {
                roamSource = CreateStemSource("Track_Roam", roam);
                roamSource.volume = 0f;
                roamSource.Play();
            }
            var pursuit = Resources.Load<AudioClip>("Audio/match_pursuit");
            if (pursuit != null)
            {
                pursuitSource = CreateStemSource("Track_Pursuit", pursuit);
                pursuitSource.volume = 0f;
                pursuitSource.Play();
            }
            var carrier = Resources.Load<AudioClip>("Audio/match_carrier");
            if (carrier != null)
            {
                carrierSource = CreateStemSource("Track_Carrier", carrier);
                carrierSource.volume = 0f;
                carrierSource.Play();
            }

            // Stingers (transient flag audio cues, not looping). In a separate 2D source, no spatial blend, overlaid on the looping stems.
            stingerFlagTaken = Resources.Load<AudioClip>("Audio/stinger_flag_taken");
            stingerFlagDropped = Resources.Load<AudioClip>("Audio/stinger_flag_dropped");
            stingerFlagDelivered = Resources.Load<AudioClip>("Audio/stinger_flag_delivered");
            stingerSuddenDeath = Resources.Load<AudioClip>("Audio/stinger_sudden_death");
            if (stingerFlagTaken != null || stingerFlagDropped != null || stingerFlagDelivered != null || stingerSuddenDeath != null)
            {
                var stingerObj = new GameObject("Track_Stingers");
                stingerObj.transform.SetParent(transform, false);
                stingerSource = stingerObj.AddComponent<AudioSource>();
                stingerSource.playOnAwake = false;
                stingerSource.spatialBlend = 0f; // 2D, no 3D positioning
                stingerSource.loop = false;
                stingerSource.priority = 0; // high priority so it cuts through
            }

            // The stems start at zero so Update can fade them in instead of letting them jump.
            drumsSource.volume = 0f;
            bassSource.volume = 0f;
            arpSource.volume = 0f;
            tensionSource.volume = 0f;
            // All four stems are started together and looped, so they stay in phase while their
            // volumes move — nothing is ever restarted mid-song.
            drumsSource.Play();
            bassSource.Play();
            arpSource.Play();
            tensionSource.Play();

            initialized = true;
        }

        /// <summary>A folder of songs plus any given outright, in a stable order.</summary>
        private static AudioClip[] Songs(string folder, params AudioClip[] more)
        {
            var found = new List<AudioClip>(Resources.LoadAll<AudioClip>(folder));
            foreach (var clip in more) if (clip != null) found.Add(clip);
            return found.ToArray();
        }

        /// <summary>
        /// Start (or carry on) a song from its pool — never the one just played, where there's a
        /// choice — and say which it is, in the language that's set.
        /// </summary>
        private void PlayNext(AudioSource source, AudioClip[] pool)
        {
            // Exclude what's already playing — else two songs back to back.
            source.clip = pool[NextSong(pool.Length, Array.IndexOf(pool, source.clip), pick)];
            source.Play();
            Announce(SongTitle(source.clip.name),
                     "Cyviro · " + Loc.T(pool == driveSongs ? "Matches" : pool == resultSongs ? "Results" : "Menus"), source);
        }
        /// <summary>
        /// Max keeps the longer of the two: a short line never shortens a duck that is already
        /// running.
        /// </summary>
        public void Duck(float seconds) => duckedUntil = Mathf.Max(duckedUntil, Time.unscaledTime + seconds);

        // The music dips while the game speaks, so the lines can be heard over it, and comes
        // back up once the ducked time has passed.
        const float UnderVoice = 0.55f;
        float duckedUntil;

        /// <summary>
        /// A song that isn't the last one while there's more than one — and so, with two songs,
        /// the one it isn't.
        /// </summary>
        public static int NextSong(int count, int last, System.Random random)
        {
            // Zero or one song always gives index 0; with count zero the caller must not index the
            // pool.
            if (count <= 1) return 0;
            // With last valid, the draw covers count-1 slots and any index at or past last shifts
            // up by one, so last is never returned. Example: count 4, last 2: Next(3) gives 0, 1
            // or 2, mapped to 0, 1 or 3. A last of -1 or out of range draws over all count songs.
            var index = random.Next(count - (last >= 0 && last < count ? 1 : 0));
            return last >= 0 && last < count && index >= last ? index + 1 : index;
        }

        private AudioSource CreateStemSource(string name, AudioClip clip)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var src = go.AddComponent<AudioSource>();
            // Ignoring the listener volume keeps global sound effect levels from scaling the
            // music; only SoundLevels.Music and ducking apply.
            src.ignoreListenerVolume = true; // the music follows the player's music volume only
            src.clip = clip;
            src.loop = true;
            src.playOnAwake = false;
            // Background music belongs everywhere on screen — spatial blend zero, so it's heard
            // the same at every listener position.
            src.spatialBlend = 0f;
            src.priority = 0; // high priority so the music survives any budget cut-off
            src.bypassEffects = true; // keep the filter chain clean; no DSP on background tracks
            src.bypassReverbZones = true;
            return src;
        }

        private void Update()
        {
            if (PrototypeArena.Muted)
            {
                MuteAll();
                return;
            }
            if (!initialized)
            {
                InitializeSources();
                if (!initialized) return;
            }

            // Both the Music and the Sound setting have to be on; either off is silence.
            if (!Preferences.Flag("Cyviro.Music", true) || !Preferences.Flag("Cyviro.Sound", true))
            {
                MuteAll();
                return;
            }

            // Ducking multiplies by 0.55 rather than muting. For example, a music level of 0.8
            // becomes 0.44 until duckedUntil passes.
            var master = SoundLevels.Music * (Time.unscaledTime < duckedUntil ? UnderVoice : 1f);

            // A chosen song — Jukebox's or the player's own — plays over the adaptive score,
            // which this method keeps computing underneath. gdd "soundtrack managed in-game", #67
            UpdateMine(master, 2.5f * Time.unscaledDeltaTime);

            CalculateTargetStems(out float d, out float b, out float a,
                out float t, out float m, out float r, out float p, out float c, out float song);
            targetDrums = d * master;
            targetBass = b * master;
            targetArp = a * master;
            targetTension = t * master;
            targetCalm = m * master;
            targetSong = song * master;
            targetRoam = r * master;
            targetPursuit = p * master;
            targetCarrier = c * master;

            // At 2.5 per second, a full fade from 1 to 0 takes 0.4 s. Unscaled time keeps fades
            // running while the game is paused or slowed.
            float fadeRate = 2.5f * Time.unscaledDeltaTime;
            drumsSource.volume = Mathf.MoveTowards(drumsSource.volume, targetDrums, fadeRate);
            bassSource.volume = Mathf.MoveTowards(bassSource.volume, targetBass, fadeRate);
            arpSource.volume = Mathf.MoveTowards(arpSource.volume, targetArp, fadeRate);
            tensionSource.volume = Mathf.MoveTowards(tensionSource.volume, targetTension, fadeRate);
            if (calmSource != null)
            {
                // Songs from the wanted pool chain one after another; a source still holding a
                // clip from elsewhere first fades out, then switches. With no pool wanted, it
                // stops once faded, so the theme starts from the top next time.
                var fromPools = calmWanted != null && calmSource.clip != null && Array.IndexOf(calmWanted, calmSource.clip) >= 0;
                if (calmWanted != null && calmWanted.Length > 0 &&
                    (fromPools ? !calmSource.isPlaying : calmSource.volume <= 0.01f))
                    PlayNext(calmSource, calmWanted);
                else if (calmWanted == null && calmSource.isPlaying && calmSource.volume <= 0.01f)
                    calmSource.Stop();
                calmSource.volume = Mathf.MoveTowards(calmSource.volume, fromPools ? targetCalm : 0f, fadeRate);
            }
            if (songSource != null)
            {
                // a match's song starts when it's wanted and nothing is playing yet
                if (matchSong && targetSong > 0f && !AudioListener.pause && !songSource.isPlaying)
                    PlayNext(songSource, driveSongs);
                songSource.volume = Mathf.MoveTowards(songSource.volume, targetSong, fadeRate);
                // once faded out, it stops while a chosen song plays or the match is over
                if (songSource.isPlaying && songSource.volume <= 0f &&
                    (Elsewhere ||
                     (arena != null && arena.Session != null && arena.Session.Phase == MatchPhase.MatchEnded)))
                    songSource.Stop();
            }
            if (roamSource != null) roamSource.volume = Mathf.MoveTowards(roamSource.volume, targetRoam, fadeRate);
            if (pursuitSource != null) pursuitSource.volume = Mathf.MoveTowards(pursuitSource.volume, targetPursuit, fadeRate);
            if (carrierSource != null) carrierSource.volume = Mathf.MoveTowards(carrierSource.volume, targetCarrier, fadeRate);
            CheckCarrierTransitions(master);

            // Overdrive: when the player's vehicle is in overdrive, the
            // music rises subtly via a light pitch up on the stems and back down when it ends.
            var pl = arena != null && arena.Vehicles != null && arena.LocalParticipant < arena.Vehicles.Count ? arena.Vehicles[arena.LocalParticipant] : null;
            // A 6% pitch rise reached at 0.6 per second takes about 0.1 s. It applies to stems and
            // recordings, but not to the calm source or the chosen song.
            float overdriveShift = (pl != null && pl.Overdrive != null && pl.Overdrive.Active) ? 1.06f : 1f;
            float pitchRate = 0.6f * Time.unscaledDeltaTime;
            if (drumsSource != null) drumsSource.pitch = Mathf.MoveTowards(drumsSource.pitch, overdriveShift, pitchRate);
            if (bassSource != null) bassSource.pitch = Mathf.MoveTowards(bassSource.pitch, overdriveShift, pitchRate);
            if (arpSource != null) arpSource.pitch = Mathf.MoveTowards(arpSource.pitch, overdriveShift, pitchRate);
            if (tensionSource != null) tensionSource.pitch = Mathf.MoveTowards(tensionSource.pitch, overdriveShift, pitchRate);
            if (roamSource != null) roamSource.pitch = Mathf.MoveTowards(roamSource.pitch, overdriveShift, pitchRate);
            if (pursuitSource != null) pursuitSource.pitch = Mathf.MoveTowards(pursuitSource.pitch, overdriveShift, pitchRate);
            if (carrierSource != null) carrierSource.pitch = Mathf.MoveTowards(carrierSource.pitch, overdriveShift, pitchRate);
            if (songSource != null) songSource.pitch = Mathf.MoveTowards(songSource.pitch, overdriveShift, pitchRate);
        }

        private void CheckCarrierTransitions(float masterVolume)
        {
            var session = arena != null ? arena.Session : null;
            // Without a stinger source the carrier tracking is skipped entirely, so a stinger
            // source added later would first see a stale lastCarrierId.
            if (session == null || stingerSource == null) return;

            var current = session.CarrierId;
            // Stingers fire only on changes, so one pickup plays once and not every frame.
            // lastCarrierId starts null, so the first frame with a carrier counts as a pickup.
            if (current != lastCarrierId)
            {
                if (current != null)
                {
                    // Picked up
                    if (stingerFlagTaken != null)
                    {
                        float vol = (current.Value == arena.LocalParticipant ? 0.95f : 0.65f) * masterVolume;
                        stingerSource.PlayOneShot(stingerFlagTaken, vol);
                    }
                }
                else if (lastCarrierId != null)
                {
                    // The carrier is gone: delivered, by the flag's state or the phase; otherwise dropped
                    if (session.Flag == FlagPhase.Captured || session.Phase == MatchPhase.CapturePause)
                    {
                        // Delivered
                        if (stingerFlagDelivered != null)
                        {
                            float vol = (lastCarrierId.Value == arena.LocalParticipant ? 1f : 0.75f) * masterVolume;
                            stingerSource.PlayOneShot(stingerFlagDelivered, vol);
                        }
                    }
                    else
                    {
                        // Dropped
                        if (stingerFlagDropped != null)
                        {
                            stingerSource.PlayOneShot(stingerFlagDropped, 0.8f * masterVolume);
                        }
                    }
                }
                lastCarrierId = current;
            }

            // lastPhase is updated every frame, so sudden death plays its stinger once per entry.
            if (session.Phase == MatchPhase.SuddenDeath && lastPhase != MatchPhase.SuddenDeath)
            {
                // Sudden Death starting
                if (stingerSuddenDeath != null)
                {
                    stingerSource.PlayOneShot(stingerSuddenDeath, 0.95f * masterVolume);
                }
            }
            lastPhase = session.Phase;
        }

        private void CalculateTargetStems(out float d, out float b, out float a,
                                          out float t, out float m, out float r, out float p, out float c, out float song)
        {
            CalculateAdaptiveStems(out d, out b, out a, out t, out m, out r, out p, out c);

            song = 0f;

            // While a chosen song plays — Jukebox's pick, or yours — no stem, theme nor match
            // song is heard.
            if (Elsewhere)
            {
                // The targets are zeroed but the sources keep running, so the score resumes in
                // phase once the chosen song ends.
                d = b = a = t = m = r = p = c = 0f;
                calmWanted = null;
                return;
            }

            // A theme from the pools, or no session at all: the match's song has no say.
            var session = arena != null ? arena.Session : null;
            // While a pool theme is wanted, or there is no session, matchSong keeps its last value
            // but contributes nothing to song.
            if (calmWanted != null || session == null) return;

            // The match's song, once per session: a random draw over a pool one larger than
            // the number of songs, so a match sometimes has no song at all.
            if (session != songFor)
            {
                songFor = session;
                // Next(Length + 1) returns 0 to Length, and only 0 means no song. With three drive
                // songs a match goes without one a quarter of the time. With no songSource,
                // matchSong is false and the draw is skipped.
                matchSong = songSource != null && pick.Next(driveSongs.Length + 1) > 0;
                if (matchSong) PlayNext(songSource, driveSongs);
            }
            // a match song silences the stems and recordings; sudden death plays it a touch louder
            if (matchSong)
            {
                // These match SuddenDeathSongLevel and SongLevel.
                song = session.Phase == MatchPhase.SuddenDeath ? 0.75f : 0.6f;
                d = b = a = t = r = p = c = 0f;
            }
        }

        private void CalculateAdaptiveStems(out float d, out float b, out float a,
                                            out float t, out float m, out float r, out float p, out float c)
        {
            d = 0f; b = 0f; a = 0f; t = 0f; m = 0f; r = 0f; p = 0f; c = 0f;
            calmWanted = null;

            var session = arena != null ? arena.Session : null;
            // The menu, a missing session and the pause screen all share the calm bed.
            if (PrototypeArena.AtFrontDoor || session == null ||
                (arena != null && arena.Hud != null && arena.Hud.Paused))
            {
                // At the menus or paused: the menu theme, or a quiet bass line in a build
                // without it
                if (calmSource != null && calmSongs.Length > 0) { m = 1f; calmWanted = calmSongs; }
                else b = 0.4f;
                return;
            }

            // If any one recording exists, the recordings replace the stems for the whole match,
            // and a missing one is simply silent.
            bool hasContinuousLoops = roamSource != null || pursuitSource != null || carrierSource != null;

            switch (session.Phase)
            {
                case MatchPhase.Countdown:
                    // A light bed under the countdown: the roam recording, or a few stems
                    if (hasContinuousLoops) { r = 0.32f; t = 0.2f; }
                    else { d = 0.35f; b = 0.55f; a = 0.25f; }
                    break;

                case MatchPhase.Playing:
                case MatchPhase.CapturePause:
                    VehicleActor player = arena.Vehicles != null && arena.LocalParticipant < arena.Vehicles.Count ? arena.Vehicles[arena.LocalParticipant] : null;
                    if (session.CarrierId != null)
                    {
                        int carrier = session.CarrierId.Value;
                        bool isLocalCarrier = player != null && arena.LocalParticipant == carrier;
                        // 999 stands for a carrier that is not in range. It never drops below 25,
                        // so tension stays off.
                        float distance = 999f;
                        if (!isLocalCarrier && player != null && carrier < arena.Vehicles.Count)
                        {
                            var carrierVehicle = arena.Vehicles[carrier];
                            if (carrierVehicle != null) distance = Vector3.Distance(player.transform.position, carrierVehicle.transform.position);
                        }

                        if (isLocalCarrier)
                        {
                            // We're the carrier: the carrier recording, or the stems near full.
                            if (hasContinuousLoops)
                            {
                                c = 0.65f;
                                p = 0.12f;
                            }
                            else
                            {
                                d = 0.85f;
                                b = 0.85f;
                                a = 0.8f;
                            }

                            // Tension rises as the nearest other vehicle closes within 25 m.
                            float nearestOtherPursuer = 999f;
                            foreach (var other in arena.Vehicles)
                            {
                                if (other == null || other == player) continue;
                                float dist = Vector3.Distance(other.transform.position, player.transform.position);
                                if (dist < nearestOtherPursuer) nearestOtherPursuer = dist;
                            }
                            // Tension scales linearly with proximity. At 10 m it is 1 - 10/25 =
                            // 0.6, and at 25 m or beyond it is 0.
                            if (nearestOtherPursuer < 25f) t = Mathf.Clamp01(1f - nearestOtherPursuer / 25f);
                        }
                        else
                        {
                            // We're a pursuer or uninvolved: the pursuit recording, or the stems,
                            // louder within 25 m of the carrier, where tension rises too.
                            if (hasContinuousLoops)
                            {
                                p = SongLevel;
                                r = 0.12f;
                            }
                            else
                            {
                                d = distance < 25f ? 0.85f : 0.7f;
                                b = distance < 25f ? 0.85f : 0.75f;
                                a = distance < 25f ? 0.8f : 0.5f;
                            }

                            if (distance < 25f) t = Mathf.Clamp01(1f - distance / 25f);
                        }
                    }
                    else if (session.Flag == FlagPhase.Dropped)
                    {
                        // A dropped flag, up for grabs: halfway between roaming and pursuit.
                        if (hasContinuousLoops)
                        {
                            r = 0.55f;
                            p = 0.35f;
                            t = 0.25f;
                        }
                        else
                        {
                            d = 0.75f;
                            b = 0.75f;
                            a = 0.5f;
                            t = 0.3f;
                        }
                    }
                    else
                    {
                        // Nobody has the flag: drums, bass and a little lead for everyone.
                        if (hasContinuousLoops)
                        {
                            r = 0.52f;
                        }
                        else
                        {
                            d = 0.65f;
                            b = 0.7f;
                            a = 0.35f;
                        }
                    }

                    // Countdown tension
                    if (session.Remaining <= 30.0 && session.Remaining > 0.0)
                    {
                        float fraction = 1f - (float)(session.Remaining / 30.0);
                        t = Mathf.Max(t, fraction * 0.85f);
                        if (hasContinuousLoops)
                        {
                            p = Mathf.Max(p, fraction * 0.75f);
                            c = Mathf.Max(c, fraction * 0.75f);
                        }
                    }
                    break;

                case MatchPhase.SuddenDeath:
                    // Sudden death: everything near full.
                    if (hasContinuousLoops)
                    {
                        r = 0.3f;
                        p = 0.95f;
                        c = 0.95f;
                        t = 1f;
                    }
                    else
                    {
                        d = 1f;
                        b = 1f;
                        a = 0.95f;
                        t = 0.9f;
                    }
                    break;

                case MatchPhase.MatchEnded:
                    // The results theme, when the game ships one; otherwise the roam recording
                    // or a quiet ending on the stems.
                    if (calmSource != null && resultSongs.Length > 0) { m = 0.8f; calmWanted = resultSongs; }
                    else if (hasContinuousLoops) r = 0.35f;
                    else { d = 0f; b = 0.25f; a = 0.6f; }
                    break;
            }
        }

        private void MuteAll()
        {
            // Every source is muted, the chosen song's too, not only the stems.
            if (drumsSource != null) drumsSource.volume = 0f;
            if (bassSource != null) bassSource.volume = 0f;
            if (arpSource != null) arpSource.volume = 0f;
            if (tensionSource != null) tensionSource.volume = 0f;
            if (calmSource != null) calmSource.volume = 0f;
            if (songSource != null) songSource.volume = 0f;
            if (roamSource != null) roamSource.volume = 0f;
            if (pursuitSource != null) pursuitSource.volume = 0f;
            if (carrierSource != null) carrierSource.volume = 0f;
            if (mine != null) mine.volume = 0f;
        }

        private void OnDestroy()
        {
            if (drumsSource != null && drumsSource.gameObject != null) Destroy(drumsSource.gameObject);
            if (bassSource != null && bassSource.gameObject != null) Destroy(bassSource.gameObject);
            if (arpSource != null && arpSource.gameObject != null) Destroy(arpSource.gameObject);
            if (tensionSource != null && tensionSource.gameObject != null) Destroy(tensionSource.gameObject);
            if (calmSource != null && calmSource.gameObject != null) Destroy(calmSource.gameObject);
            if (songSource != null && songSource.gameObject != null) Destroy(songSource.gameObject);
            if (roamSource != null && roamSource.gameObject != null) Destroy(roamSource.gameObject);
            if (pursuitSource != null && pursuitSource.gameObject != null) Destroy(pursuitSource.gameObject);
            if (carrierSource != null && carrierSource.gameObject != null) Destroy(carrierSource.gameObject);
            if (stingerSource != null && stingerSource.gameObject != null) Destroy(stingerSource.gameObject);
        }
    }
}
