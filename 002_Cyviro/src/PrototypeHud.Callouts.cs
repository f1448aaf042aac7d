using System;
using Cyviro.Core;
using Cyviro.Net;
using UnityEngine;

namespace Cyviro
{
	/// <summary>
	/// Onscreen text for the alpha: the score and chain, timers, the car's
	/// form—carried, first to N, stunned—and who led. Also the pause menu and
	/// the settings list.
	/// </summary>
	public sealed partial class PrototypeHud : MonoBehaviour
	{
		/// <summary>Points for one horde kill, and a callout each time the chain grows.</summary>
		void OnHordeKilled(VehicleActor car, HordeKill kill)
		{
			if (kill.Car != LocalPlayer)
				return;

			// White-hot once the combo is deep: pink at the 20-kill cap.
			float heat = Mathf.Clamp01((kill.Chain - 1) / 20f);
			// heat runs from 0 at the first kill to 1 once Chain - 1 reaches 20, and
			// it is clamped there, so deeper chains stay at the far colour.
			var colour = Color.Lerp(new Color(0.45f, 1f, 0.35f), new Color(1f, 0.2f, 0.65f), heat);
			if (kill.Multiplier > 1)
				AddPopup($"+{kill.Points} x{kill.Multiplier}", colour, car.transform.position + Vector3.up, kill.Multiplier > 2);
			else
				AddPopup($"+{kill.Points}", colour, car.transform.position + Vector3.up);

			// A chain callout only fires on the kill that raises the multiplier. If the previous
			// chain length already earned the same multiplier, this kill just scores without a
			// headline.
			if (kill.Multiplier > 1 && kill.Multiplier > HordeTally.MultiplierFor(kill.Chain - 1))
			{
				ShowCallout(Loc.F("x{0} CHAIN", kill.Multiplier), colour, kill.Multiplier >= 4, Loc.F("{0} IN A ROW · KEEP IT GOING", kill.Chain));
				if (kill.Multiplier >= 3)
					Flash(colour, 0.35f);
			}
		}

		void OnHit(HitReport hit)
		{
			bool mine = hit.Involves(LocalPlayer);
			// Near means within 110 m of the local car; the distance is compared squared so no
			// square root is taken. Hits the local player is in always count, even when their own
			// car is far from the point.
			bool client = mine || (arena.Vehicles[LocalPlayer].transform.position - hit.Point).sqrMagnitude < 110f * 110f;

			bool attacking = hit.Attacker.ParticipantId == LocalPlayer;
			bool victim = hit.Victim.ParticipantId == LocalPlayer;
			float speed = Mathf.Max(0f, hit.ClosingSpeed);
			string closing = $"{speed:0}/{hit.Outcome.RequiredSpeed:0} m/s";
			// The rammer tag only appears when the impact is over 1, and is an empty string
			// otherwise, so it can be appended unconditionally.
			string ram = hit.Outcome.Impact > 1d ? " · " + Loc.T("RAMMER") : "";

			switch (hit.Outcome.Result)
			{
				case HitResult.Stolen:
					// The attacker sees the steal with its speed, the victim sees the loss in the
					// loss colour, and anyone else nearby sees a plain steal. The popup is only
					// big when the local player is in the hit.
					if (client)
						AddPopup(attacking ? Loc.F("STEAL! {0:0} m/s", hit.ClosingSpeed) + ram
							: victim ? Loc.T("STOLEN!") : Loc.T("STEAL"),
							victim ? LossColor : FlagColor, hit.Point, mine);
					break;

				case HitResult.Blocked:
					if (client)
						AddPopup(Loc.T("SHIELD BLOCKED") + ram, ShieldColor, hit.Point, mine);
					break;

				case HitResult.Immune:
					// Immunity is only reported to the two cars in the hit; bystanders get
					// nothing.
					if (mine)
						AddPopup(victim ? Loc.F("SAFE · IMMUNE {0:0.0}s", hit.Immunity)
								  : Loc.F("IMMUNE {0:0.0}s", hit.Immunity),
							ImmuneColor, hit.Point, true);
					break;

				case HitResult.TooSoft:
					// Soft hits only say anything when the victim was carrying, and only to those
					// in the hit. The text shows the closing speed against the speed that was
					// needed.
					if (mine && hit.VictimCarried)
						AddPopup(victim ? Loc.F("SAFE · TOO SOFT {0}", closing)
								  : Loc.F("TOO SOFT {0}", closing),
							SoftColor, hit.Point, true);
					break;

				case HitResult.NoFlag:
					// Throttled, so a horde piling onto one car does not flood the screen.
					if (client && mine && arena.Wrecking == null
						&& Time.unscaledTime >= nextHitPopup)
					{
						// After a stun popup, further stun popups are ignored for 1.2 s of
						// unscaled time, so the throttle holds while the game is paused or slowed.
						nextHitPopup = Time.unscaledTime + 1.2f;
						AddPopup(Loc.F("HIT {0:0} m/s", speed) + ram, SoftColor, hit.Point);
					}
					break;

				case HitResult.Ignored:
					if (client && mine && hit.VictimCarried
						&& arena.Session.AreTeammates(hit.Attacker.ParticipantId, hit.Victim.ParticipantId))
						AddPopup(Loc.T("TEAMMATE"), SoftColor, hit.Point);
					break;
			}
		}

		void AddPopup(string content, Color color, Vector3 point, bool big = false)
		{
			// A big popup removes every earlier big one, so at most one big popup is ever in the
			// list.
			if (big)
			{
				// A bigger callout bumps an older one rather than stacking on it.
				popups.RemoveAll(other => other.Big);
			}

			// Step above any recent popup close to this one's spot.
			int lane = 0;
			foreach (var other in popups)
			{
				// Only popups younger than PopupStack push this one up a lane; older ones may
				// share its spot.
				if (Time.unscaledTime - other.Born >= PopupStack) continue;
				Vector3 apart = other.Point - point;
				// ControlsSeconds is compared against a squared distance here. A popup close to an
				// existing one takes the lane above the highest close one, so three popups at one
				// point take lanes 0, 1 and 2.
				if (apart.sqrMagnitude < ControlsSeconds) lane = Mathf.Max(lane, other.Lane + 1);
			}
			// This keeps at most 8 popups, dropping the oldest first. A big popup can therefore
			// still be evicted by later small ones.
			popups.Add(new Popup { Text = content, Color = color, Point = point, Born = Time.unscaledTime, Big = big, Lane = lane });
			if (popups.Count > 8)
				popups.RemoveAt(0);
		}

		/// <summary>A line on the situation feed, for what happened now.</summary>
		void Feed(string line)
		{
			// Only the last 6 feed lines are kept, oldest dropped first.
			feedLines.Add((line, Time.unscaledTime));
			if (feedLines.Count > 6)
				feedLines.RemoveAt(0);
		}

		void Callout(string headline, Color color, bool big, string subline = null)
		{
			// Held while a stronger callout is up, and said after it.
			if (!big && calloutBig && Time.unscaledTime < calloutUntil)
			{
				// Only one callout is held at a time; a second small one arriving during the same
				// big callout replaces the first.
				waitingCallout = (headline, color, subline);
				return;
			}

			// Two bonus callouts landing in the same instant read as one: the second
			// joins the first's line rather than being dropped for it.
			if (big && calloutText != null && calloutText != headline
				&& Time.unscaledTime - calloutBorn < 0.2f)
			{
				// The earlier headline is folded into the new subline, e.g. "x3 CHAIN  ·  3 IN A
				// ROW". Callouts with the same headline, or more than 0.2 s apart, simply replace
				// it.
				subline = string.IsNullOrEmpty(subline) ? calloutText : calloutText + "  ·  " + subline;
			}
			calloutText = headline;
			calloutDetail = subline;
			calloutColor = color;
			calloutBig = big;
			calloutBorn = Time.unscaledTime;
			// Big callouts stay up for 2.4 s; others for PopupSeconds. The same duration is passed
			// to the styled view so both end together.
			calloutUntil = Time.unscaledTime + (big ? 2.4f : PopupSeconds);
			// The styled callout, over the world.
			if (hudViewController != null)
				hudViewController.ShowCallout(headline, subline, color, big, big ? 2.4f : PopupSeconds);
		}

		/// <summary>Says whatever was held, once there is room for it.</summary>
		void CalloutWaiting()
		{
			// A held callout waits until the current one's time runs out, and is then said as a
			// small callout.
			if (waitingCallout == null || Time.unscaledTime < calloutUntil) return;
			var head = waitingCallout.Value;
			// This is cleared before Callout is called, so the callout it makes cannot find itself
			// still waiting.
			waitingCallout = null;
			Callout(head.head, head.color, false, head.sub);
		}

		/// <summary>Shows a callout on the screen, through the same headline the
		/// hit and pickup callouts use.</summary>
		public void ShowCallout(string headline, Color color, bool big = false, string subline = null)
		{
			Callout(headline, color, big, subline);
		}

		void Flash(Color color, float strength)
		{
			flashColor = color;
			// The flash is stored at half the asked strength, so the 0.35 used for a chain callout
			// flashes at 0.175.
			flashStrength = strength * 0.5f;
			flashUntil = Time.unscaledTime + FlashSeconds;
		}

		void StartBeta()
		{
			// The panel is built even when the beta is not wanted, so the feedback form can still
			// open from the menu.
			betaPanel = new GameObject("BetaPanelUI").AddComponent<BetaPanel>();
			betaPanel.transform.SetParent(transform, false);
			betaPanel.Initialize(this);

			// The tester's first frame at the front door explains it, once.
			if (!Beta.Wanted) return;
			// Waiting reports go out and telemetry starts only for testers who want the beta.
			Beta.SendWaiting();
			BetaTelemetry.Begin();
			if (!Beta.Answered && PrototypeArena.AtFrontDoor)
				betaPanel.ShowNotice();
		}

		/// <summary>The feedback form, for the reporting in the main menu, with where they are
		/// said so the report reads on its own.</summary>
		public void OpenFeedback()
		{
			// This does nothing before the panel exists, or while any beta panel is already up.
			if (betaPanel == null || BetaPanel.Up) return;
			PlayUi(ProceduralSounds.UiConfirm, 0.7f);
			string track = arena != null && arena.Arena != null ? arena.Arena.Name : "";
			string mode = PrototypeArena.Cruising ? "main menu"
				: arena != null && arena.Session != null ? arena.Session.Rules.Mode.ToString() : "";
			// The place is "track · mode" when both are known, or whichever one is known, or
			// empty.
			betaPanel.ShowFeedback(track.Length > 0 && mode.Length > 0 ? track + " · " + mode : track + mode);
		}

		static string BetaName(PauseMenu.Item item)
		{
			switch (item)
			{
				case PauseMenu.Item.BetaData: return Loc.T("BETA DATA");
				case PauseMenu.Item.Feedback: return Loc.T("SEND FEEDBACK");
				default: return null;
			}
		}

		static string BetaIcon(PauseMenu.Item item)
		{
			switch (item)
			{
				case PauseMenu.Item.BetaData: return "activity";
				case PauseMenu.Item.Feedback: return "user-edit";
				default: return null;
			}
		}

		static string BetaDetail(PauseMenu.Item item)
		{
			switch (item)
			{
				case PauseMenu.Item.BetaData: return Loc.T("Anonymous play data for the beta: system, frame rate, errors, matches");
				case PauseMenu.Item.Feedback: return Loc.T("What broke, or what would make it better: it comes straight to us");
				default: return null;
			}
		}

		static string BetaValue(PauseMenu.Item item)
		{
			switch (item)
			{
				case PauseMenu.Item.BetaData: return Beta.Sharing ? Loc.T("Sharing play data") : Loc.T("Not sharing");
				case PauseMenu.Item.Feedback: return Loc.T("Write to us");
				default: return null;
			}
		}

		void MakeStreetSign(UnityEngine.UIElements.VisualElement root)
		{
			var floater = new UnityEngine.UIElements.VisualElement { pickingMode = UnityEngine.UIElements.PickingMode.Ignore };
			floater.style.position = UnityEngine.UIElements.Position.Absolute;
			floater.style.left = floater.style.right = 0f;
			floater.style.bottom = 62f;
			floater.style.alignItems = UnityEngine.UIElements.Align.Center;

			streetSign = new UnityEngine.UIElements.VisualElement { pickingMode = UnityEngine.UIElements.PickingMode.Ignore };
			streetSign.style.paddingLeft = streetSign.style.paddingRight = 22f;
			streetSign.style.paddingTop = 7f;
			streetSign.style.paddingBottom = 9f;
			streetSign.style.alignItems = UnityEngine.UIElements.Align.Center;
			streetSign.style.backgroundColor = new Color(0.03f, 0.02f, 0.07f, 0.86f);
			streetSign.style.borderBottomWidth = 2f;
			streetSign.style.borderBottomColor = new Color(0f, 0.94f, 1f);
			streetSign.style.borderTopLeftRadius = streetSign.style.borderTopRightRadius = 6f;

			streetSignName = SignLabel(27, Color.white, "f-b");
			streetSignPlace = SignLabel(14, new Color(0.72f, 0.76f, 0.86f), "f-b");
			streetSign.Add(streetSignName);
			streetSign.Add(streetSignPlace);

			floater.Add(streetSign);
			root.Add(floater);
			// The sign starts hidden; ShowStreetSign decides each time whether it shows.
			streetSign.style.display = UnityEngine.UIElements.DisplayStyle.None;
		}

		static UnityEngine.UIElements.Label SignLabel(int size, Color colour, string face)
		{
			var label = new UnityEngine.UIElements.Label { pickingMode = UnityEngine.UIElements.PickingMode.Ignore };
			label.style.fontSize = size;
			label.style.color = colour;
			label.style.unityTextAlign = TextAnchor.MiddleCenter;
			label.style.marginLeft = label.style.marginRight = label.style.marginTop = label.style.marginBottom = 0f;
			label.style.paddingLeft = label.style.paddingRight = label.style.paddingTop = label.style.paddingBottom = 0f;
			label.AddToClassList(face);
			return label;
		}

		void ShowStreetSign()
		{
			if (streetSign == null) return;
			// The sign only shows while cruising with no menu screen open and a current street
			// known.
			bool show = PrototypeArena.Cruising && !worldMapOpen && !settingsOpen && !seasonOpen
				&& !modePickOpen && !lobbyOpen && streetTracker != null
				&& !string.IsNullOrEmpty(streetTracker.CurrentStreet);
			streetSign.style.display = show ? UnityEngine.UIElements.DisplayStyle.Flex : UnityEngine.UIElements.DisplayStyle.None;
			if (!show) return;

			var words = StreetSignWords(streetTracker.StreetNamed, streetTracker.CurrentStreet,
				streetTracker.CurrentDistrict, streetTracker.CurrentCity, streetTracker.Subtitle);
			// The text and the fade restart only when the headline changes, so a changing subtitle
			// under the same street does not re-animate.
			if (words.head != streetShown)
			{
				streetShown = words.head;
				streetShownAt = Time.unscaledTime;
				streetSignName.text = words.head;
				streetSignPlace.text = words.second;
				streetSignPlace.style.display = string.IsNullOrEmpty(words.second)
					? UnityEngine.UIElements.DisplayStyle.None : UnityEngine.UIElements.DisplayStyle.Flex;
			}

			// The sign fades in over 0.25 s while sliding 10 px up into place; at t = 0.5 it is
			// half opaque and 5 px low.
			float t = Mathf.Clamp01((Time.unscaledTime - streetShownAt) / 0.25f);
			streetSign.style.opacity = t;
			streetSign.style.translate = new UnityEngine.UIElements.Translate(0f, (1f - t) * 10f);
		}

		/// <summary>What the sign says, given where the car is: the name of the street when it is
		/// named, otherwise its district and, one line down, its city.</summary>
		public static (string head, string second) StreetSignWords(bool named, string street, string district, string city, string whole)
		{
			// An unnamed spot shows its district with its city under it. A named one shows the
			// street with the whole subtitle.
			return named ? (street, whole) : (district, city);
		}

		/// <summary>The rules screen custom play starts from, limited to the modes it can offer.</summary>
		void OpenCustomGame()
		{
			// No hunt without its cars to hunt, and no steal-the-bacon without bacon: a mode with
			// only one competing would have played between one player and the walls all day.
			menu.LimitModes(CustomModes);
			OpenSettings(PauseMenu.Item.Start, ListScreen.Custom);
		}

		/// <summary>Whether a custom row fits the mode it is about to start under.</summary>
		public static bool CustomShows(PauseMenu.Item item, GameMode mode)
		{
			bool race = MatchRules.IsRace(mode), free = mode == GameMode.Drift;
			switch (item)
			{
				case PauseMenu.Item.Route: return race;
				case PauseMenu.Item.Private: return !race && !free;
				case PauseMenu.Item.Look:
				case PauseMenu.Item.Difficulty: return !free;
				default: return true;
			}
		}
		// ---- shop -----------------------------------------------------------

		/// <summary>The accent behind the lists: the shown car's paint, scaled up until its
		/// brightest channel is full.</summary>
		internal Color MenuAccent
		{
			get
			{
				// No car shows while the menu's Drive index is outside the offered list, and that
				// falls back to the default cyan.
				var car = menu != null && menu.Drive >= 0 && menu.Drive < offeredCars.Count ? offeredCars[menu.Drive] : null;
				if (car == null) return new Color(0f, 0.94f, 1f);
				Color paint = HallPaint(car);
				// The channels are divided by the brightest one, with a floor of 0.01 so black
				// paint cannot divide by zero. For example, (0.2, 0.4, 0.1) becomes (0.5, 1,
				// 0.25).
				float scale = Mathf.Max(paint.maxColorComponent, 0.01f);
				return new Color(paint.r / scale, paint.g / scale, paint.b / scale);
			}
		}

		/// <summary>A settings row taken where its own value is, the way a shop row takes one.</summary>
		internal void SettingsStep(int row, int direction)
		{
			// No rows below the buttons on these.
			if (listScreen == ListScreen.Multiplayer || listScreen == ListScreen.Quick || listScreen == ListScreen.Licences) return;
			if (row < 0 || row >= settingsRows.Count) return;
			FocusSetting(row);

			// The row under the pointer belongs to the shop while the shop has it.
			if (ShopKeys(0, direction, false)) return;
			// Any step on a row cancels a pending restart confirmation.
			confirmRestart = false;
			Step(settingsRows[row], direction);
			PlayUi(ProceduralSounds.UiMove, 0.45f);
		}

		/// <summary>The back button on the modes screen, while no lobby is open.</summary>
		internal void ModesBackClicked()
		{
			if (!modePickOpen || lobbyOpen) return;
			BackFromModes();
		}

		HomeGarage GarageAtHome { get { return PrototypeArena.Cruising ? arena.Garage as HomeGarage : null; } }

		void ComeHome()
		{
			if (goingOut || GarageAtHome == null) return;
			if (cameHome)
			{
				// Wait for the shutter to come down.
				if (settingsOpen || !GarageAtHome.Down) return;
				// The shutter is down: the first time, the garage menu opens at the front door;
				// after that, the scene reloads on the way out.
				if (!cameDown)
				{
					// arriving is set along with cameDown, so the garage menu only opens this way
					// once per scene.
					cameDown = arriving = true;
					BeginFrontDoor();
					frontCardFocus = 2;
					OpenSettings(GarageFirst, ListScreen.Garage);
					return;
				}
				goingOut = true;
				Reload();
				return;
			}

			var me = arena.LocalParticipant < arena.Vehicles.Count
				? arena.Vehicles[arena.LocalParticipant].GetComponent<CruiseDriver>() : null;
			if (me == null || me.State != CruiseDriver.Phase.Home) return;
			cameHome = true;
			GarageAtHome.TakeDown();
		}

		/// <summary>The garage menu's car column, from the hall in its own order.</summary>
		void OfferCars()
		{
			// The chosen car and its paint, parked at the chosen car's slot.
			string headId = VehicleChoice.Id;
			int headPaint = VehicleChoice.Paint;
			// A chosen car not in the list falls back to slot 0.
			int parked = Mathf.Max(0, offeredCars.FindIndex(car => car.Id == headId));
			menu.OfferCars(offeredCars.ConvertAll(car => car.Paints != null ? car.Paints.Length : 0).ToArray(),
				parked, headPaint);
		}

		void OfferBays()
		{
			if (GarageAtHome != null)
				menu.OfferBays(Garage.Data.BayCount, Garage.Data.Driven, Garage.Data.Size);
			else
				menu.OfferBays(0, 0, 0);
		}

		/// <summary>Grows or shrinks the home garage into the size the garage row sits on, and goes in.</summary>
		void ChangeGarage()
		{
			if (menu.GarageSize == Garage.Data.Size) return;
			Garage.Data.MoveInto(menu.GarageSize);
			Garage.Save();
			goingOut = true;
			Reload();
		}

		/// <summary>Moves the garage row, and follows the car it lands on: its own bay's car if it has one,
		/// else the first car with no bay yet—which parks there.</summary>
		void StepBay(int direction)
		{
			menu.Change(direction); // the garage row itself
			var data = Garage.Data;
			int bay = menu.Bay;
			// An empty bay takes the first offered car that has no bay. If every car already has
			// one, the row moves but the driven car stays as it was.
			if (string.IsNullOrEmpty(data.Bays[bay]))
			{
				var homeless = offeredCars.Find(car => data.BayOf(car.Id) < 0);
				if (homeless == null) return; // every car already has a bay
				data.Put(bay, homeless.Id);
			}
			string id = data.Bays[bay];
			data.Driven = bay;
			// The choice is saved with that car's own paint from the garage build, so the car row
			// follows it.
			VehicleChoice.Save(id, data.Build(id).Paint);
			OfferCars();

			// The car being looked at takes the driven one's own looks.
			WearOwnStyling();
		}

		/// <summary>Steps the car row past cars parked in other bays, stopping at one with no bay
		/// or at the driven one.</summary>
		void PastOtherBays(int direction)
		{
			if (GarageAtHome == null) return; // nowhere else to go
			var data = Garage.Data;
			// This is bounded by the car count so a garage where every car is in another bay stops
			// instead of looping.
			for (int n = 0; n < offeredCars.Count && menu.Drive < offeredCars.Count; n++)
			{
				int bay = data.BayOf(offeredCars[menu.Drive].Id);
				if (bay < 0 || bay == data.Driven) return;
				menu.Change(direction);
			}
		}

		/// <summary>The decor row a shop row is, by position in both lists.</summary>
		static GarageDecor.Slot SlotOf(PauseMenu.Item item)
		{
			// This relies on GarageDecor.Slot's values matching positions in PauseMenu.DecorRows.
			// An item not in the list gives -1.
			return (GarageDecor.Slot)Array.IndexOf(PauseMenu.DecorRows, item);
		}

		void StepDecor(PauseMenu.Item item, int direction)
		{
			var build = Garage.Data.Decor;
			GarageDecor.Step(build, SlotOf(item), direction);
			Garage.Save();
			GarageAtHome?.Decorate(build); // behind the open menu as well as after it
			menu.Touch();
		}

		static string DecorValue(PauseMenu.Item item)
		{
			var slot = SlotOf(item);
			return GarageDecor.NameOf(slot, GarageDecor.Get(Garage.Data.Decor, slot));
		}

		/// <summary>The styling row a shop row is, by position in both lists.</summary>
		static StyleKind KindOf(PauseMenu.Item item)
		{
			// Extra rows map onto the styling kinds from index 6 on, in the order of
			// PauseMenu.ExtraRows.
			return VehicleStyling.Kinds[6 + Array.IndexOf(PauseMenu.ExtraRows, item)];
		}

		/// <summary>One notch at a style, on the shown car alone.</summary>
		void StepExtra(PauseMenu.Item item, int direction)
		{
			var kind = KindOf(item);
			string id = OwnedShownCar;
			if (id == null) return;
			int options = Enum.GetValues(kind.Type).Length;
			// The index wraps in both directions, so stepping -1 from 0 with 4 options lands on 3.
			// The double modulo keeps it non-negative.
			kind.Keep(((kind.ChosenOn(id) + direction) % options + options) % options, id);
			// Shown on the car right away, and on everyone's the next wave.
			NetSession.WearingChanged();
			// The local car is restyled now; other players only see it after the wearing change is
			// sent.
			if (arena != null && arena.Vehicles != null && arena.Vehicles.Count > arena.LocalParticipant
				&& arena.Vehicles[arena.LocalParticipant] != null)
				VehicleStyling.Apply(arena.Vehicles[arena.LocalParticipant], arena, true);
			menu.Touch();
		}

		/// <summary>The styling row's own name for where the row is standing.</summary>
		string ExtraValue(PauseMenu.Item item)
		{
			var kind = KindOf(item);
			string id = OwnedShownCar;
			// With no owned car shown, this names option 0.
			return kind.NameOf(id != null ? kind.ChosenOn(id) : 0);
		}

		/// <summary>The part a styling row puts on: its title, what it does, its icon.</summary>
		static string DecorName(PauseMenu.Item item)
		{
			if (PauseMenu.IsExtra(item))
				switch (item)
				{
					case PauseMenu.Item.Rims: return Loc.T("RIMS");
					case PauseMenu.Item.Glow: return Loc.T("GLOW");
					case PauseMenu.Item.Plate: return Loc.T("PLATE");
					default: return Loc.T("STANCE");
				}
			if (!PauseMenu.IsDecor(item)) return null;
			switch (SlotOf(item))
			{
				case GarageDecor.Slot.Style: return Loc.T("STYLE");
				case GarageDecor.Slot.Tint: return Loc.T("TINT");
				case GarageDecor.Slot.Floor: return Loc.T("FLOOR");
				case GarageDecor.Slot.PropsLeft: return Loc.T("LEFT CORNER");
				case GarageDecor.Slot.PropsRight: return Loc.T("RIGHT CORNER");
				case GarageDecor.Slot.Lights: return Loc.T("SLOT LIGHTS");
				case GarageDecor.Slot.Wall: return Loc.T("BACK WALL");
				case GarageDecor.Slot.Sign: return Loc.T("ROOF SIGN");
				default: return SlotOf(item).ToString().ToUpperInvariant();
			}
		}

		static string DecorIcon(PauseMenu.Item item)
		{
			if (PauseMenu.IsExtra(item))
				switch (item)
				{
					case PauseMenu.Item.Rims: return "settings";
					case PauseMenu.Item.Glow: return "bulb";
					case PauseMenu.Item.Plate: return "license";
					default: return "gauge";
				}
			if (!PauseMenu.IsDecor(item)) return null;
			switch (SlotOf(item))
			{
				case GarageDecor.Slot.Style: return "building-skyscraper";
				case GarageDecor.Slot.Tint: return "palette";
				case GarageDecor.Slot.Floor: return "texture";
				case GarageDecor.Slot.Wall: return "sticker";
				case GarageDecor.Slot.Lights: return "bulb";
				case GarageDecor.Slot.Sign: return "sparkles";
				default: return "car-garage";
			}
		}

		static string DecorDetail(PauseMenu.Item item)
		{
			if (PauseMenu.IsExtra(item))
				switch (item)
				{
					case PauseMenu.Item.Rims: return Loc.T("The wheels' rims, this car's own");
					case PauseMenu.Item.Glow: return Loc.T("How the underglow lights");
					case PauseMenu.Item.Plate: return Loc.T("What the plate on its back says");
					default: return Loc.T("How low it sits over its wheels (only how it looks)");
				}
			if (!PauseMenu.IsDecor(item)) return null;
			switch (SlotOf(item))
			{
				case GarageDecor.Slot.Style: return Loc.T("The walls, the roof and the columns");
				case GarageDecor.Slot.Tint: return Loc.T("The arches' neon, and every other tube's");
				case GarageDecor.Slot.Floor: return Loc.T("Under the cars");
				case GarageDecor.Slot.Wall: return Loc.T("Behind the cars");
				case GarageDecor.Slot.Lights: return Loc.T("Over each slot");
				case GarageDecor.Slot.PropsLeft: return Loc.T("The back corner on the left");
				case GarageDecor.Slot.PropsRight: return Loc.T("The back corner on the right");
				default: return Loc.T("On the roof, for the street");
			}
		}

		/// <summary>A pulsing green glow at the screen's edges while horde cars are latched
		/// on, brighter the more of them there are.</summary>
		void DrawGrabbed()
		{
			var hunt = arena.Horde;
			if (paused || arena.Hunting == null || hunt == null) return;
			int latched = hunt.LatchedOn(LocalPlayer);
			if (latched == 0) return;

			float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 9f);
			// Alpha grows with the latched count and the pulse, e.g. one car at peak pulse is 0.3
			// + 0.12 + 0.25 = 0.67. It reaches full from about five cars on.
			GUI.color = new Color(0.35f, 1f, 0.3f, Mathf.Clamp01(0.3f + 0.12f * latched + 0.25f * pulse));
			GUI.DrawTexture(new Rect(0f, 0f, screenWidth, screenHeight), EdgeGlow());
			// GUI.color is restored so later IMGUI drawing is not tinted.
			GUI.color = Color.white;
		}

		/// <summary>A 64x36 alpha map fading in towards its own edges.</summary>
		Texture2D EdgeGlow()
		{
			// The texture is built once and then reused.
			if (edgeGlow != null) return edgeGlow;
			const int width = 64, height = 36;
			var texture = edgeGlow = new Texture2D(width, height, TextureFormat.RGBA32, false)
			{
				wrapMode = TextureWrapMode.Clamp,
				name = "Grabbed edge glow"
			};
			var pixels = new Color32[width * height];
			for (int y = 0; y < height; y++)
				for (int x = 0; x < width; x++)
				{
					// 0 at the middle, 1 at any edge, and a 0.4-wide ring stretching in.
					float coverage = Mathf.Max(
						Mathf.Abs(x / (width - 1f) * 2f - 1f),
						Mathf.Abs(y / (height - 1f) * 2f - 1f));
					// Alpha is zero inside 60% of the way to the nearest edge, then eases up to
					// full at the edge.
					pixels[y * width + x] = new Color32(255, 255, 255,
						(byte)(255f * Mathf.SmoothStep(0f, 1f, (coverage - 0.6f) / 0.4f)));
				}
			texture.SetPixels32(pixels);
			// The pixels are uploaded without mipmaps and the CPU copy is released, so it cannot
			// be read back or rewritten afterwards.
			texture.Apply(false, true);
			return texture;
		}
	}
}
