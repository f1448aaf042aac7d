/*
 * Drives the HUD screens that take over the settings list and the lobby shown before a match. The
 * Own-list methods send focus, clicks, navigation and refresh to the licences list or the jukebox
 * list, based on `listScreen`. Each view caches its row texts and rebuilds them when the language
 * version changes. `OpenLobby` either plays alone or joins a quick-match session; `TickLobby`
 * falls back to solo or starts the match when due, and otherwise fills the seats. Style items map
 * to "kind:Name" keys that are checked against ownership and the season track to lock or explain
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyviro.Core;
using Cyviro.Net;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UIElements;

namespace Cyviro
{
    public sealed partial class PrototypeHud : MonoBehaviour
	{
		/// <summary>
		/// Rebuilds the cached names, values and icons only when the chosen song, the track count
		/// or the language changes, then pushes them to the settings view with a hint that depends
		/// on the device and on whether a song is chosen.
		/// </summary>
		void RefreshJukeboxView()
		{
			MusicDirector music = arena.Music;
			if (music == null)
				return;

			IReadOnlyList<MusicDirector.Song> tracks = music.Tracks;
			// The upper bound is `Count`, not `Count - 1`, because the row after the last track is
			// BACK; with 3 tracks, rows 0 to 2 are songs and row 3 is BACK.
			jukeboxFocus = Mathf.Clamp(jukeboxFocus, 0, tracks.Count);

			// Checking for `Count + 1` also forces the first build, including when there are no
			// tracks: the empty lists have 0 entries, which is not 1.
			if (jukeboxSaid != music.Chosen || jukeboxNames.Count != tracks.Count + 1 || jukeboxLanguage != Loc.Version)
			{
				jukeboxSaid = music.Chosen;
				jukeboxLanguage = Loc.Version;
				jukeboxNames.Clear(); jukeboxValues.Clear(); jukeboxIcons.Clear();
				for (int i = 0; i < tracks.Count; i++)
				{
					MusicDirector.Song song = tracks[i];
					jukeboxNames.Add(song.Title.ToUpperInvariant());
					// The player's own songs are labelled as theirs; the others show their place
					// and their clip length as m:ss.
					string info = song.Yours ? Loc.T("YOUR MUSIC") : "CYVIRO · " + Loc.Upper(Loc.T(song.Where)) + "  ·  " + Clock(song.Clip.length);
					jukeboxValues.Add(i == music.Chosen ? Loc.T("PLAYING") + "  ·  " + info : info);
					jukeboxIcons.Add(i == music.Chosen ? "volume" : song.Yours ? "user" : "player-play");
				}
				// The BACK row always comes last, which matches the range used in the clamp above.
				jukeboxNames.Add(Loc.T("BACK")); jukeboxValues.Add(Loc.T("TO AUDIO")); jukeboxIcons.Add("arrow-back-up");
			}

			bool pad = PlayerDevice.Pad;
			settingsViewController.Refresh(jukeboxNames, jukeboxValues, jukeboxFocus, pad,
				music.Chosen >= 0 ? pad ? Loc.F("{0} stops it  ·  it plays on in the menus and matches until stopped", "A")
					: Loc.F("{0} stops it  ·  {1} the song before and after  ·  it plays on until stopped", "Enter", ", .")
					: pad ? Loc.F("{0} plays a song, the next following it, in the menus and matches", "A")
					: Loc.F("{0} plays a song, the next following it, in the menus and matches  ·  {1} step through them", "Enter", ", ."),
				false, null, false, null, jukeboxIcons);

			// The visualizer is refreshed along with the list on every jukebox refresh.
			ShowVisualizer(music);
		}

		// The visualizer, fed from whichever source is heard now.
		void ShowVisualizer(MusicDirector music)
		{
			// The visualizer is created once and added to the screen; `RefreshOwnList` hides it on
			// every other screen.
			if (visualizer == null)
			{
				visualizer = new MusicVisualizer();
				settingsViewController.Screen?.Add(visualizer);
			}
			visualizer.style.display = DisplayStyle.Flex;

			AudioSource source = music.Heard;
			// A clip counts only while the heard source is playing, so a stopped or missing source
			// falls back to the JUKEBOX title and a prompt.
			AudioClip clip = source != null && source.isPlaying ? source.clip : null;
			string playing = clip == null ? Loc.T("JUKEBOX") : MusicDirector.NowTitle.ToUpperInvariant();
			string note = clip == null ? Loc.T("Choose a song") : MusicDirector.NowWhere + "  ·  " + Clock(source.time) + " / " + Clock(clip.length);
			visualizer.Show(source, music.Chosen >= 0 ? Loc.T("JUKEBOX  ·  NOW PLAYING") : Loc.T("JUKEBOX  ·  ON NOW"), playing, Loc.Upper(note), Time.unscaledDeltaTime);
		}

		static string Clock(float seconds)
		{
			// The cast truncates, so 125.9 seconds becomes 125 and is shown as "2:05".
			int whole = (int)seconds;
			return $"{whole / 60}:{whole % 60:00}";
		}

		// The screens that take over the settings list with rows of their own.
		bool LeaveOwnList()
		{
			// Returns false when no own list is open, leaving the caller to handle the leave.
			if (listScreen == ListScreen.Licences) LeaveLicences();
			else if (listScreen == ListScreen.Jukebox) LeaveJukebox();
			else return false;
			return true;
		}

		bool FocusOwnList(int row)
		{
			// On an owned screen, a row out of range still returns true: the input is consumed but
			// the focus is left as it was.
			if (listScreen == ListScreen.Licences && row >= 0 && row < LicenceRows.Length) licenceFocus = row;
			else if (listScreen == ListScreen.Jukebox && row >= 0 && row < JukeboxRows) jukeboxFocus = row;
			else return listScreen == ListScreen.Licences || listScreen == ListScreen.Jukebox;
			return true;
		}

		bool ClickOwnList(int row)
		{
			// No range check here; `LicenceClick` checks the row itself.
			if (listScreen == ListScreen.Licences) LicenceClick(row);
			else if (listScreen == ListScreen.Jukebox) JukeboxClick(row);
			else return false;
			return true;
		}

		bool NavigateOwnList(int vertical, bool select)
		{
			if (listScreen == ListScreen.Licences) NavigateLicences(vertical, select);
			else if (listScreen == ListScreen.Jukebox)
			{
				// Only the sign of `vertical` matters, so focus moves one row per call and wraps
				// over all jukebox rows.
				if (vertical != 0) { jukeboxFocus = LocalMusic.Wrap(jukeboxFocus + (vertical > 0 ? 1 : -1), JukeboxRows); PlayUi(ProceduralSounds.UiMove, 0.4f); }
				if (select) JukeboxClick(jukeboxFocus);
			}
			else return false;
			return true;
		}

		bool RefreshOwnList()
		{
			// Hides the visualizer before dispatching, so it does not stay over the licences or
			// the plain settings.
			if (listScreen != ListScreen.Jukebox && visualizer != null) visualizer.style.display = DisplayStyle.None;
			if (listScreen == ListScreen.Licences) RefreshLicencesView();
			else if (listScreen == ListScreen.Jukebox) RefreshJukeboxView();
			else return false;
			return true;
		}

		static string LanguageName(PauseMenu.Item item) =>
			item == PauseMenu.Item.Language ? (Loc.Code == "en" ? "LANGUAGE" : Loc.T("LANGUAGE") + " · LANGUAGE") : null;

		static string LanguageIcon(PauseMenu.Item item) => item == PauseMenu.Item.Language ? "world" : null;

		static string LanguageDetail(PauseMenu.Item item) =>
			item == PauseMenu.Item.Language ? Loc.T("The game's words, from the menus to the HUD") : null;

		static string LanguageValue(PauseMenu.Item item) =>
			item == PauseMenu.Item.Language ? Language.NameOf(Loc.Code) : null;
		// The licences pane — everything the game is built on, and where to read each one.
		static (string Name, string Licence, string Url)[] LicenceRows =>
			new[]
			{
				(Loc.T("MAP DATA"), "© OPENSTREETMAP CONTRIBUTORS", (string)null),
				(Loc.T("THE LICENCE"), "ODBL 1.0 · OSM.ORG/COPYRIGHT", "https://www.openstreetmap.org/copyright"),
				(Loc.T("THE PLACES"), Loc.T("OSM DATA · OPEN UNDER THE ODBL"), (string)null),
				(Loc.T("THEIR FILES"), "CYVIRO.EXAMPLE/DATA", OpenDataUrl),
				(Loc.T("ELEVATION"), Loc.T("AWS TERRAIN TILES · SRTM AND MORE"), "https://github.com/tilezen/joerd/blob/master/docs/attribution.md"),
				(Loc.T("IN JAPAN"), Loc.T("GSI ELEVATION TILES · PROCESSED"), "https://maps.gsi.go.jp/development/ichiran.html"),
				(Loc.T("BARE GROUND"), "GEDTM30 · OPENGEOHUB · CC BY 4.0", "https://zenodo.org/records/18887460"),
				(Loc.T("BUILDINGS"), "MICROSOFT FOOTPRINTS · CDLA 2.0", "https://github.com/microsoft/GlobalMLBuildingFootprints"),
				(Loc.T("THE WORLD MAP"), "PROTOMAPS · OSM · NATURAL EARTH", "https://protomaps.com"),
				(Loc.T("BACK"), Loc.T("TO THE SETTINGS"), (string)null),
			};

		internal void OpenLicences()
		{
			// Remembers the screen it was opened from, so `LeaveLicences` returns there.
			licencesFrom = listScreen;
			licenceFocus = 0;
			OpenSettings(PauseMenu.Item.Licences, ListScreen.Licences);
		}

		void LeaveLicences()
		{
			PlayUi(ProceduralSounds.UiBack, 0.5f);
			listScreen = licencesFrom;
			settingsLabelled = -1;
			CollectSettingsRows();
			// `FindIndex` gives -1 when the Licences row is not listed, and `Max` turns that into
			// the first row.
			settingsFocus = Mathf.Max(0, settingsRows.FindIndex(row => menu.Items[row] == PauseMenu.Item.Licences));
		}

		void NavigateLicences(int vertical, bool select)
		{
			if (vertical != 0)
			{
				// Adding `Length - 1` steps back without going negative; with 10 rows, moving up
				// from 0 gives 9.
				licenceFocus = (licenceFocus + (vertical > 0 ? 1 : LicenceRows.Length - 1)) % LicenceRows.Length;
				PlayUi(ProceduralSounds.UiMove, 0.4f);
			}
			if (select)
				LicenceClick(licenceFocus);
		}

		void LicenceClick(int row)
		{
			if (row < 0 || row >= LicenceRows.Length)
				return;
			licenceFocus = row;
			// The last licence row is BACK, so it is matched by index, not by text.
			if (row == LicenceRows.Length - 1)
			{
				LeaveLicences();
				return;
			}
			string url = LicenceRows[row].Url;
			// Rows without a link do nothing and play no sound.
			if (url == null)
				return;
			PlayUi(ProceduralSounds.UiSelect, PopupStack);
			Application.OpenURL(url);
		}

		void RefreshLicencesView()
		{
			// `LicenceRows` builds a new array with fresh translations on each access, so the
			// cache is rebuilt when it is empty or the language version moves; rows with a link
			// get a trailing arrow.
			if (licenceNames.Count == 0 || licencesSaid != Loc.Version)
			{
				licencesSaid = Loc.Version;
				licenceNames.Clear(); licenceValues.Clear();
				foreach (var row in LicenceRows)
				{
					licenceNames.Add(row.Name);
					licenceValues.Add(row.Url != null ? row.Licence + "  ›" : row.Licence);
				}
			}
			bool pad = PlayerDevice.Pad;
			settingsViewController.Refresh(licenceNames, licenceValues, licenceFocus, pad,
				Loc.T("The places are built from OpenStreetMap and stay open under the ODbL.\nThe game's code, art and sound are its own."),
				false, null, false, null, LicenceIcons);
		}

		internal bool LobbyOpen => lobbyOpen;

		internal GameMode LobbyMode => lobbyMode;

		internal bool LobbyOnline => lobbyOnline;

		void OpenLobby(GameMode mode)
		{
			lobbyOpen = true;
			lobbyMode = mode;
			lobbyReady = false;
			lobbyReadyAt = -1f;
			lobbyFocus = 0;
			lobbyFellBack = null;
			// `long.MinValue` makes sure the first `FillLobby` draws the sheet instead of matching
			// an old key.
			lobbyKey = long.MinValue;
			lobbyOpenedAt = Time.unscaledTime;

			VehicleEntry chosen = VehicleChoice.Entry;
			// Snapshots the car, paint, loadout and rim shown in the player's bay; with no chosen
			// car, it takes the first offered car with paint 0.
			lobbyOwn = (chosen ?? VehicleChoice.Offered().FirstOrDefault(), chosen != null ? VehicleChoice.Paint : 0, Loadout.Worn(), (RimFinish)Garage.Driven.Rim);

			menu.LimitModes(new[] { mode });
			PrototypeArena.ChooseMode(mode);
			PrototypeArena.ChooseCars(4);
			if (MatchRules.IsRace(mode))
				RacePlan.Choice = 0;

			// Offline modes play alone at once and skip the session setup below.
			lobbyOnline = MatchRules.PlaysOnline(mode);
			if (!lobbyOnline)
			{
				PlayAlone();
				return;
			}

			NetSession session = NetSession.Current;
			// An existing session is kept only if it is a quick match with seats for this same
			// mode; otherwise it is left and a new quick match starts, at today's place when there
			// is one, with a delay of 2 seconds plus up to 2 more from `patience`.
			if (session == null || session.QuickSeats == 0 || session.QuickMode != mode)
			{
				session?.Leave();
				NetSession.Notice = null;
				ArenaEntry today = DayPlaceEntry(DayPlaces.Today);
				if (today != null)
					ArenaCatalog.SessionChoice = today.Label;
				session = NetSession.QuickMatch(mode, today != null ? today.Title : ChosenPlaceTitle(), TimeSpan.FromSeconds(2d + 2d * patience.NextDouble()), true);
			}
			session.AloneIfEmpty = true;
			// Sets the menu's online choice and `onlineWas` to the same value, 1.
			menu.SelectOnline(1);
			onlineWas = 1;
		}

		void LeaveLobby()
		{
			lobbyOpen = false;
			PlayAlone();
			NetSession.Notice = null;
			modePickOpen = true;
			// Reopens the mode picker focused on the lobby's mode, or on the first mode if it is
			// not in `PickModes`.
			modePickFocus = modePickOpened = Mathf.Max(0, Array.IndexOf(PickModes, lobbyMode));
		}

		void ToggleReady()
		{
			lobbyReady = !lobbyReady;
			// The time stored here drives the 3-second solo start in `OwnStart`; -1 means not
			// ready.
			lobbyReadyAt = lobbyReady ? Time.unscaledTime : -1f;
			if (lobbyOnline)
				NetSession.Current?.SetReady(lobbyReady);
			PlayUi(lobbyReady ? ProceduralSounds.UiConfirm : ProceduralSounds.UiBack, 0.7f);
		}

		void NavigateLobby(int step, bool select)
		{
			if (step != 0)
			{
				// There are two buttons, so any step flips focus between 0 (ready) and 1 (leave).
				lobbyFocus = 1 - lobbyFocus;
				PlayUi(ProceduralSounds.UiMove, 0.4f);
			}
			if (!select)
				return;
			if (lobbyFocus == 0)
			{
				ToggleReady();
				return;
			}
			BackFromModes();
		}

		internal void LobbyReadyClicked()
		{
			if (!lobbyOpen)
				return;
			lobbyFocus = 0;
			ToggleReady();
		}

		internal void LobbyLeaveClicked()
		{
			if (lobbyOpen)
				BackFromModes();
		}

		internal void FocusLobby(int button)
		{
			// The move sound plays only when focus really changes.
			if (!lobbyOpen || button == lobbyFocus)
				return;
			lobbyFocus = button;
			PlayUi(ProceduralSounds.UiMove, 0.35f);
		}

		void TickLobby()
		{
			// The order matters: an empty room starts a solo match at the room's place, a lost or
			// seatless session falls back to solo, and only then does the solo start time apply.
			float now = Time.unscaledTime;
			NetSession session = NetSession.Current;
			if (lobbyOnline && session != null && session.NobodyCame)
			{
				PlayEmptyRoomAlone();
				return;
			}

			if (lobbyOnline && (session == null || session.QuickSeats == 0))
			{
				lobbyOnline = false;
				lobbyFellBack = NetSession.Notice ?? Loc.T("No room online");
				PlayAlone();
				session = null;
				// A player who was already ready gets a fresh 3-second count from the fallback,
				// instead of starting at once on an old ready time.
				if (lobbyReady)
					lobbyReadyAt = now;
			}

			if (!lobbyOnline && now >= OwnStart())
			{
				StartLobbyMatch();
				return;
			}
			FillLobby(session, now);
		}

		// When the match starts without a room: half a minute after opening, or soon after ready.
		float OwnStart()
		{
			// Opened at 10 s and ready at 20 s gives min(23, 40) = 23; if never ready, the start
			// is at 40.
			float latest = lobbyOpenedAt + 30f;
			return lobbyReady ? Mathf.Min(lobbyReadyAt + 3f, latest) : latest;
		}

		void StartLobbyMatch()
		{
			lobbyOpen = false;
			PlayAlone();
			StartMatch();
		}

		void PlayEmptyRoomAlone()
		{
			// The session place is read before `PlayAlone` and written back after, so the solo
			// match uses the room's place.
			string place = ArenaCatalog.SessionChoice;
			PlayAlone();
			ArenaCatalog.SessionChoice = place;
			StartLobbyMatch();
		}

		(bool You, string Name, bool Empty, bool Bot, bool Ready) LobbySeat(NetSession session, bool online, IReadOnlyList<string> seated, int mine, int seat)
		{
			// Online seats beyond the seated list get "" and count as empty; offline, every other
			// seat is a BOT and is never empty. Bots always count as ready, and online readiness
			// is read only within `SeatReady`.
			bool you = seat == mine;
			string name = you ? PlayerName.Current : online ? seated != null && seat < seated.Count ? seated[seat] : "" : "BOT";
			bool empty = !you && string.IsNullOrEmpty(name);
			bool bot = !online && !you;
			bool ready = you ? lobbyReady : bot || online && seat < session.SeatReady.Count && session.SeatReady[seat];
			return (you, name, empty, bot, ready);
		}

		void FillLobby(NetSession session, float now)
		{
			bool online = lobbyOnline && session != null;
			// The host always holds seat 0; other players use their quick slot, clamped to at
			// least 0.
			int mine = online ? session.Hosts ? 0 : Mathf.Max(0, session.QuickSlot) : 0;
			IReadOnlyList<string> seated = online ? session.Seated : null;

			float startsIn, botsIn;
			// The session's countdowns are used whenever either one is set; otherwise `startsIn`
			// runs only offline after ready, and `botsIn` counts down to 30 s after opening.
			if (online && (session.StartsIn >= 0f || session.BotsIn >= 0f))
			{
				startsIn = session.StartsIn;
				botsIn = session.BotsIn;
			}
			else
			{
				startsIn = online || !lobbyReady ? -1f : OwnStart() - now;
				botsIn = Mathf.Max(0f, lobbyOpenedAt + 30f - now);
			}

			bool starting = startsIn >= 0f;
			// Rounds up, so 2.1 seconds left shows as 3.
			int seconds = Mathf.CeilToInt(starting ? startsIn : botsIn);
			// Steps once every half second through 0, 1 and 2, for a trail of 1 to 3 dots.
			int dots = (int)(now * 2f) % 3;
			int players = 0;
			int readyPlayers = 0;
			long seats = 0;
			for (int seat = 0; seat < 4; seat++)
			{
				var (you, name, empty, bot, ready) = LobbySeat(session, online, seated, mine, seat);
				if (!empty && !bot)
				{
					players++;
					if (ready)
						readyPlayers++;
				}
				// Folds each seat's emptiness, readiness and a name hash into one number, so a
				// change in any seat changes the key below.
				seats = seats * 7 + (empty ? 1 : 2) + (ready ? 3 : 0) + (bot ? 0 : (name != null ? name.GetHashCode() : 0) % 1000 * 10);
				// Seats are staged on every call, before the key check, so the 3D bays update even
				// when the sheet is not redrawn.
				StageSeat(seat, you, empty, ready,
					online && !you && seat < session.SeatClass.Count ? session.SeatClass[seat] : (byte)0,
					online && session.SeatClass.Count > 0 ? session.SeatClass[0] : (byte)0);
			}

			// The key joins everything the sheet shows: seats, seconds, dots, focus, starting,
			// connection state, device and language. An equal key returns early, so the sheet is
			// rebuilt only when something visible has changed.
			long key = ((((seats * 61 + seconds) * 3 + dots) * 2 + lobbyFocus) * 2 + (starting ? 1 : 0)) * 4
				+ (online ? session.Connecting ? 2 : 1 : 0) + (PlayerDevice.Pad ? 4096 : 0);
			key = key * 31 + Loc.Version;
			if (key == lobbyKey)
				return;
			lobbyKey = key;

			int pick = Mathf.Max(0, Array.IndexOf(PickModes, lobbyMode));
			LobbyViewController.Sheet sheet = lobbySheet;
			sheet.Mode = Loc.T(ModeWord(lobbyMode));
			sheet.Colour = MainMenuViewController.PickColours[pick];
			// The place name comes from the host's name online, then from a custom arena, then
			// from the chosen place.
			string where = StreetTracker.Caps(online && !string.IsNullOrEmpty(session.HostName) ? session.HostName
				: PrototypeArena.CustomArenaOverride != null ? PrototypeArena.CustomArenaOverride.Name : ChosenPlaceTitle());
			sheet.Where = where + " · " + (online ? Loc.T("ONLINE") : Loc.T("SOLO")) + " · " + Loc.F("{0, plural, one {# CAR} other {# CARS}}", 4);
			sheet.ClockLabel = starting ? Loc.T("STARTING") : Loc.T("STARTS IN");
			sheet.Clock = Clock(seconds);
			sheet.Starting = starting;
			string trail = new string('.', 1 + dots);
			// Note priority: finding a room, then everyone ready, then the online ready count,
			// then the reason for the solo fallback, then the plain solo line.
			sheet.Note = online && session.Connecting ? Loc.T("FINDING A ROOM ONLINE") + trail
				: starting ? Loc.T("EVERYONE IS READY · STARTING")
				: online ? Loc.F("{0} OF {1} READY · BOTS TAKE THE EMPTY SEATS WHEN THE CLOCK RUNS OUT", readyPlayers, players)
				: lobbyFellBack != null ? Loc.F("{0} · YOU PLAY THE BOTS", Loc.Upper(lobbyFellBack))
				: Loc.F("YOU AND {0, plural, one {# BOT} other {# BOTS}} · READY STARTS THE MATCH", 3);
			sheet.ReadyOn = lobbyReady;
			sheet.ReadyWord = Loc.T("READY");
			sheet.ReadySub = lobbyReady ? Loc.T("PRESS AGAIN TO WAIT") : Loc.T("PRESS WHEN YOU ARE SET");
			sheet.Focus = lobbyFocus;
			bool pad = PlayerDevice.Pad;
			sheet.Keys = "‹ › " + Loc.T("CHOOSE") + "  ·  " + (pad ? "A" : "ENTER") + " " + Loc.T("SELECT") + "  ·  " + (pad ? "B" : "ESC") + " " + Loc.T("LEAVE");

			for (int seat = 0; seat < 4; seat++)
			{
				// The second pass repeats the same `LobbySeat` results to fill the sheet's seat
				// cards.
				var (you, name, empty, bot, ready) = LobbySeat(session, online, seated, mine, seat);
				sheet.Seats[seat] = new LobbyViewController.Seat
				{
					Name = empty ? Loc.T("SEARCHING") + trail : bot ? Loc.T("BOT") : (name ?? "").ToUpperInvariant(),
					You = you,
					Ready = ready,
					Empty = empty,
					Bot = bot,
					Status = empty ? Loc.T("OPEN SEAT") : ready ? Loc.T("READY") : Loc.T("NOT READY"),
				};
			}
			// `lobbyView` is null until `ShowLobby` creates it.
			lobbyView?.Show(sheet);
		}

		/// <summary>
		/// Any mode other than Zombies or Sprint is labelled FLAG.
		/// </summary>
		static string ModeWord(GameMode mode) => mode switch
		{
			GameMode.Zombies => Loc.N("ZOMBIE"),
			GameMode.Sprint => Loc.N("SPRINT"),
			_ => Loc.N("FLAG"),
		};

		void StageSeat(int seat, bool you, bool empty, bool ready, byte theirClass, byte hostClass)
		{
			if (lobbyStage == null)
				return;

			// An empty bay gets no car; the player's bay uses the snapshot from `OpenLobby` plus
			// the local colour, with a clear light when underglow is Off.
			LobbyStage.Bay bay = empty ? LobbyStage.Bay.Searching : ready ? LobbyStage.Bay.Ready : LobbyStage.Bay.Seated;
			if (empty)
			{
				lobbyStage.SetSeat(seat, null, 0, PaintFinish.Default, CarPattern.None, CarDecal.None, default, RimFinish.Stock, default, bay);
				return;
			}

			if (you)
			{
				Loadout worn = lobbyOwn.Item3;
				Color colour = arena.ColorOf(arena.LocalParticipant);
				UnderglowPreset glow = (UnderglowPreset)worn.Underglow;
				Color light = glow == UnderglowPreset.Off ? Color.clear : VehicleStyling.UnderglowColor(glow, colour);
				lobbyStage.SetSeat(seat, lobbyOwn.Item1, lobbyOwn.Item2, (PaintFinish)worn.Finish, (CarPattern)worn.Pattern, (CarDecal)worn.Decal,
					VehicleStyling.Accent(glow, colour), lobbyOwn.Item4, light, bay);
				return;
			}

			int archetype;
			// Offline with a fixed archetype, others cycle through the three classes: if the
			// chosen class is 0, seat 1 gets (1 + 0 + 1) % 3 = 2. Otherwise -1 lets any fleet car
			// be used.
			if (!lobbyOnline)
				archetype = PrototypeArena.ArchetypeOverride is VehicleArchetype chosen ? (seat + (int)chosen + 1) % 3 : -1;
			else
				archetype = theirClass > 0 ? theirClass - 1 : hostClass > 0 ? (seat + hostClass) % 3 : -1;

			var (entry, paint) = FleetCar(seat, archetype);
			Color own = arena.ColorOf(seat);
			lobbyStage.SetSeat(seat, entry, paint, PaintFinish.Default, CarPattern.None, CarDecal.None, own, RimFinish.Stock, own, bay);
		}

		(VehicleEntry Entry, int Paint) FleetCar(int seat, int archetype)
		{
			GameObject[] fleet = arena.Settings != null ? arena.Settings.Fleet : null;
			VehicleDatabase database = VehicleDatabase.Load();
			if (fleet == null || fleet.Length == 0 || database == null)
				return (null, 0);

			// The fleet is split into three equal blocks, one per class; a fleet shorter than 3,
			// or no archetype, indexes by seat instead.
			int perClass = archetype >= 0 ? fleet.Length / 3 : 0;
			// With 9 cars, archetype 2 and seat 3: perClass is 3, and the index is 2*3 + (3/3) % 3
			// = 7.
			GameObject car = perClass > 0 ? fleet[(archetype * perClass + seat / 3 % perClass) % fleet.Length] : fleet[seat % fleet.Length];
			// Paint grows with the seat and with each full pass over the fleet: with 2 cars, seat
			// 3 gets paint 3 + 1 = 4.
			return (car != null ? database.Find(car.name) : null, seat + seat / fleet.Length);
		}

		void ShowLobby(bool open)
		{
			if (!open)
			{
				if (lobbyStage != null && lobbyStage.Shown)
					lobbyStage.Show(false);
				lobbyView?.SetVisible(false);
				return;
			}

			// The stage and view are created on first open and reused after that.
			if (lobbyStage == null)
			{
				lobbyStage = gameObject.AddComponent<LobbyStage>();
				lobbyStage.Initialize(arena);
			}
			if (lobbyView == null)
			{
				lobbyView = new GameObject("LobbyUI").AddComponent<LobbyViewController>();
				lobbyView.transform.SetParent(transform, false);
				lobbyView.Initialize(this);
			}
			lobbyStage.Show(true);
			lobbyView.SetVisible(true);
			// Ticking right away fills the seats on the first frame; tags are placed only if the
			// tick did not already start the match and close the lobby.
			TickLobby();
			if (lobbyOpen)
				lobbyView.PlaceTags(lobbyStage);
		}

		string StyleItem(PauseMenu.Item item)
		{
			// Keys take the form "kind:EnumName" and are used for both ownership and season
			// lookups; non-style items give null.
			switch (item)
			{
				case PauseMenu.Item.Underglow: return "underglow:" + ((UnderglowPreset)menu.Underglow).ToString();
				case PauseMenu.Item.PaintFinish: return "finish:" + ((PaintFinish)menu.PaintFinish).ToString();
				case PauseMenu.Item.Pattern: return "pattern:" + ((CarPattern)menu.Pattern).ToString();
				case PauseMenu.Item.Decal: return "decal:" + ((CarDecal)menu.Decal).ToString();
				case PauseMenu.Item.Drop: return "drop:" + ((DropExplosion)menu.Drop).ToString();
				case PauseMenu.Item.Finale: return "finale:" + ((FinaleExplosion)menu.Finale).ToString();
				default: return null;
			}
		}

		string LockedFrom(PauseMenu.Item item)
		{
			string key = StyleItem(item);
			// Returns null for a non-style item, an owned style, or a style with no season source;
			// otherwise it names the season and level.
			if (key == null || PlayerProgress.Owns(key))
				return null;
			var source = SeasonTrack.SourceOf(key, 1);
			if (source == null)
				return null;
			return Loc.F("SEASON {0} · LV {1}", source.Value.Item1, source.Value.Item2);
		}

		string LockTag(PauseMenu.Item item)
		{
			string locked = LockedFrom(item);
			return locked == null ? "" : "  <color=#FF2A85>· " + locked + "</color>";
		}

		string StyleDetail(PauseMenu.Item item, string does)
		{
			string key = StyleItem(item);
			if (key == null || PlayerProgress.Owns(key))
				return does;
			var source = SeasonTrack.SourceOf(key, 1);
			if (source == null)
				return does;

			var (season, level) = source.Value;
			string name = SeasonViewController.SeasonName(season);
			// A season that has already begun asks for its level; a later season also gives the
			// date the season before it ends, formatted in the game's culture.
			if (season <= Ranked.SeasonFor(DateTime.UtcNow))
				return Loc.F("Trying it on  ·  reach level {0} of {1} to wear it", level, name);
			return Loc.F("Trying it on  ·  {0}'s level {1}, from {2}", name, level,
				Ranked.SeasonEnd(season - 1).ToString(Loc.T("d MMMM yyyy"), Loc.Culture));
		}

		void ApplyStylingFromMenu()
		{
			var kinds = VehicleStyling.Kinds;
			var car = OwnedShownCar;
			// Each style goes into its own slot, 0 to 5, before the session is told the wearing
			// has changed.
			Wear(0, PauseMenu.Item.Underglow, menu.Underglow, kinds, car);
			Wear(1, PauseMenu.Item.PaintFinish, menu.PaintFinish, kinds, car);
			Wear(2, PauseMenu.Item.Pattern, menu.Pattern, kinds, car);
			Wear(3, PauseMenu.Item.Decal, menu.Decal, kinds, car);
			Wear(4, PauseMenu.Item.Drop, menu.Drop, kinds, car);
			Wear(5, PauseMenu.Item.Finale, menu.Finale, kinds, car);
			NetSession.WearingChanged();

			// Only restyles the player's car when it already exists in the arena's vehicle list.
			if (arena == null || arena.Vehicles == null || arena.Vehicles.Count <= arena.LocalParticipant)
				return;
			VehicleActor vehicle = arena.Vehicles[arena.LocalParticipant];
			if (vehicle != null)
				VehicleStyling.Apply(vehicle, arena, (UnderglowPreset)menu.Underglow, (PaintFinish)menu.PaintFinish, (CarPattern)menu.Pattern, (CarDecal)menu.Decal);
		}
	}
}
