/*
 * Declares the small enums and structs the HUD keeps its state in, and a coroutine that drives the
 * menus by calling the same click handlers the buttons use. Between clicks it waits and yields a
 * named shot, then quits. Steps depend on the screen the previous step left open, so reordering
 * clicks or shortening waits changes what each named shot captures.
 */
using System;
using System.Collections;
using System.IO;
using Cyviro.Core;
using UnityEngine;

namespace Cyviro
{
	public sealed partial class PrototypeHud : MonoBehaviour
	{
		public enum ListScreen
		{
			All, Garage, Settings, Multiplayer, Flag, Demolition, Race, Quick, Zombie, Licences,
			Decor, Body, Lights, Effects, Controls, Graphics, City, Account, NextMatch,
			Performance, Audio, Access, Custom, Jukebox, Paint,
			Home,
		}

		enum Goal { None, Flag, Deliver, Chase, Protect, Hot, Race }

		enum MultiplayerRow { Host, Game, Looking, Quick, Private, Code, Network, Name, Leave }

		enum ShopState { None, Asking, Buying, Said }

		struct Accolade
		{
			public string Title;
			public string Winner;
			public string Detail;
			public Color Color;
		}

		struct Popup
		{
			public string Text;
			public Color Color;
			public Vector3 Point;
			public float Born;
			public bool Big;
			public int Lane;
		}

		struct StandingEntry
		{
			public int Id;
			public int TeamId;
			public int Score;
			public bool IsCarrier;
		}

		/// <summary>Walks the menus screen by screen, saving a shot of each, then quits.</summary>
		IEnumerator MenuShots()
		{
			// Creates the output folder before the first shot; it does nothing if the folder
			// already exists.
			Directory.CreateDirectory(MenuShotsFolder);
			yield return Wait(4f);
			yield return Shot("front");
			FrontCardClicked(0);
			yield return Wait(0.15f);
			yield return Shot("modes-opening");
			yield return Wait(MapEase);
			yield return Shot("modes");
			// One shot per PickModes entry, named from ModeWord in invariant lower case so file
			// names do not change with the machine's culture.
			for (int mode = 0; mode < PickModes.Length; mode++)
			{
				ModeCardClicked(mode);
				yield return Wait(0.8f);
				yield return Shot("mode-" + ModeWord(PickModes[mode]).ToLowerInvariant());
			}
			// Play is pressed on the Flag card's index, so GameMode.FreeForAll must remain in PickModes
			// for the tour to reach the lobby.
			ModePlayClicked(Array.IndexOf(PickModes, GameMode.FreeForAll));
			yield return Wait(2f);
			yield return Shot("lobby");
			LobbyReadyClicked();
			yield return Wait(0.5f);
			yield return Shot("lobby-ready");
			LobbyReadyClicked();
			LobbyLeaveClicked();
			yield return Wait(1f);
			BackFromModes();
			BackFromModes();
			yield return Wait(1.2f);
			FrontCardClicked(1);
			yield return Wait(1f);
			yield return Shot("custom");
			CloseSettings();
			yield return Wait(0.5f);
			FrontCardClicked(4);
			yield return Wait(MapEase);
			yield return Shot("settings");
			OpenLicences();
			yield return Wait(1f);
			yield return Shot("licences");
			CloseSettings();
			CloseSettings();
			yield return Wait(1.2f);
			FrontCardClicked(2);
			yield return Wait(MapEase);
			yield return Shot("garage");
			CloseSettings();
			yield return Wait(1.2f);
			FrontCardClicked(3);
			yield return Wait(0.3f);
			yield return Shot("season-opening");
			yield return Wait(2f);
			yield return Shot("season");
			// Each pair gives the level passed to ChooseLevel and the word used in its three shot
			// names, taken about 0.17 s, 0.34 s and 1.34 s after choosing.
			foreach ((int level, string name) in new[] { (4, "underglow"), (10, "pulse"), (15, "burst"), (2, "credits") })
			{
				seasonView.ChooseLevel(level);
				yield return Wait(0.17f);
				yield return Shot("season-" + name + "-wiping");
				yield return Wait(0.17f);
				yield return Shot("season-" + name + "-wiping-more");
				yield return Wait(1f);
				yield return Shot("season-" + name);
			}
			CloseSeason();
			yield return Wait(1.2f);
			yield return Shot("front-again");
			// Ends the player; inside the editor this call has no effect, so the coroutine simply
			// finishes there.
			Application.Quit();
		}
	}
}
