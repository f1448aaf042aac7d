/*
 * Sends beta feedback to a web endpoint and shows the panel that collects it. Beta keeps the
 * opt-in answer and a random install id in preferences and builds a context object from system
 * info. It posts JSON, and when a post fails for a retryable reason it writes the body to an
 * outbox folder that SendWaiting replays once per run. BetaPanel is an overlay with two modes: the
 * notice, whose answer goes to Beta.Answer, and the feedback form. The form gathers text from
 * keyboard text events and keys polled each Update, checks it and hands it to Beta.SendFeedback.
 * The static shown and closedFrame values are shared by every panel instance.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;
using Cyviro.Core;

namespace Cyviro
{
    /// <summary>
    /// Feedback and play-data sharing for the beta. A report that cannot go is kept
    /// on disk and sent at the next launch.
    /// </summary>
    public static class Beta
    {
        /// <summary>Where reports go; CYVIRO_FEEDBACK_API stands in for it where set.</summary>
        public static readonly string Api = Environment.GetEnvironmentVariable("CYVIRO_FEEDBACK_API") ?? "https://feedback.example/api/";
        /// <summary>The version of the notice that says what sharing play data means.</summary>
        public const int NoticeVersion = 1;
        private const string AnsweredKey = "Cyviro.BetaNotice";
        private const string SharingKey = "Cyviro.BetaSharing";
        private const string InstallKey = "Cyviro.BetaInstall";
        /// <summary>
        /// Request timeout in seconds, handed to UnityWebRequest.timeout.
        /// </summary>
        private const int Seconds = 15;
        /// <summary>
        /// Set by the first SendWaiting call, so the outbox is replayed at most once per process.
        /// </summary>
        private static bool waitingSent;

        public static bool Wanted => PrototypeArena.PlayerLaunch && !Application.isBatchMode;
        /// <summary>
        /// A stored number below NoticeVersion counts as unanswered, so raising NoticeVersion asks
        /// everyone again.
        /// </summary>
        public static bool Answered => Preferences.Number(AnsweredKey) >= NoticeVersion;
        /// <summary>
        /// False until the current notice has been answered, whatever the stored flag says.
        /// </summary>
        public static bool Sharing => Answered && Preferences.Flag(SharingKey, false);

        public static void Answer(bool share)
        {
            // The choice is stored before the version mark, and telemetry is told only after both
            // are written.
            Preferences.Set(SharingKey, share);
            Preferences.Set(AnsweredKey, NoticeVersion);
            BetaTelemetry.SharingChanged();
        }

        /// <summary>Anonymous: random, kept in preferences.</summary>
        public static string Install
        {
            get
            {
                string kept = Preferences.Text(InstallKey);
                // Anything but a 32-character value, including nothing stored, is replaced by a
                // new GUID in "N" format, which is 32 hex digits without dashes, and saved.
                if (kept.Length != 32)
                {
                    kept = System.Guid.NewGuid().ToString("N");
                    Preferences.Set(InstallKey, kept);
                }
                return kept;
            }
        }

        /// <summary>What helps reproduce a report, attached by the game, never typed by anyone.</summary>
        public static JObject Context(string where)
        {
            return new JObject
            {
                ["version"] = Application.version,
                ["build"] = Debug.isDebugBuild ? "development" : "release",
                ["platform"] = Application.platform.ToString(),
                ["os"] = SystemInfo.operatingSystem,
                ["cpu"] = SystemInfo.processorType + " · " + SystemInfo.processorCount + " cores",
                ["gpu"] = SystemInfo.graphicsDeviceName + " · " + SystemInfo.graphicsMemorySize + " MB",
                ["graphics"] = SystemInfo.graphicsDeviceType.ToString(),
                ["memory"] = SystemInfo.systemMemorySize + " MB",
                ["screen"] = Screen.width + "x" + Screen.height + " " + Screen.fullScreenMode + " "
                    + Screen.currentResolution.refreshRateRatio.value.ToString("0") + " Hz",
                ["language"] = Application.systemLanguage.ToString(),
                ["store"] = "site",
                ["where"] = where ?? "",
            };
        }

        public static void Post(string route, JObject body, Action<bool, long> done = null)
        {
            // The body goes as compact UTF-8 JSON, and the request gives up after Seconds.
            var request = new UnityWebRequest(Api + route, "POST")
            {
                uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body.ToString(Formatting.None))),
                downloadHandler = new DownloadHandlerBuffer(),
                timeout = Seconds,
            };
            request.SetRequestHeader("Content-Type", "application/json");
            // Runs when the request completes, whether it succeeded or failed; done gets the
            // success flag and the HTTP code, which is 0 when no response came.
            request.SendWebRequest().completed += _ =>
            {
                bool okay = request.result == UnityWebRequest.Result.Success;
                long code = request.responseCode;
                if (!okay)
                {
                    Debug.Log("[Cyviro] Beta " + route + ": " + code + " " + request.error);
                }
                // The request is disposed first; done only receives the flag and code.
                request.Dispose();
                done?.Invoke(okay, code);
            };
        }

        /// <summary>Where reports wait for the next launch.</summary>
        private static string Outbox
        {
            get { return Path.Combine(Application.persistentDataPath, "beta-outbox"); }
        }

        /// <summary>
        /// A report; one that fails for want of a connection, from too many sent, or from
        /// a server error is kept for the next launch.
        /// </summary>
        public static void SendFeedback(string text, string email, string where,
            Action<bool, long> done)
        {
            JObject context = Context(where);
            // The install id goes with a report only for players who agreed to share play data.
            if (Sharing)
            {
                context["install"] = Install;
            }
            var body = new JObject
            {
                ["text"] = text,
                ["email"] = email ?? "",
                ["context"] = context,
            };
            Post("feedback", body, (bool ok, long code) =>
            {
                // Only retryable failures are kept; a refusal such as 400 is passed to done and
                // dropped.
                if (!ok && Retried(code))
                {
                    Keep(body);
                }
                done?.Invoke(ok, code);
            });
        }

        private static bool Retried(long code)
        {
            // 0 means no HTTP response at all, 429 means too many requests, and 500 and up is a
            // server error; every other code is final.
            return code == 0 || code == 429 || code >= 500;
        }

        public static bool EmailLooksRight(string email)
        {
            return string.IsNullOrEmpty(email)
                || Regex.IsMatch(email, @"^[^\s@<>()]{1,64}@[^\s@<>()]{1,189}\.[^\s@<>()]{2,24}$");
        }

        private static void Keep(JObject body)
        {
            try
            {
                Directory.CreateDirectory(Outbox);
                // Each kept report is its own file, named by UTC time to the millisecond and
                // holding the full body with its context.
                File.WriteAllText(Path.Combine(Outbox,
                    DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + ".json"), body.ToString());
            }
            catch (Exception caught)
            {
                // A write failure is only logged and the report is lost; the caller still gets the
                // original result.
                Debug.LogWarning("[Cyviro] Feedback not kept: " + caught.Message);
            }
        }

        /// <summary>
        /// Sends the kept reports, once per run. Those that arrive, or are refused for good,
        /// are deleted.
        /// </summary>
        public static void SendWaiting()
        {
            if (waitingSent)
            {
                return;
            }
            // Set before anything can fail, so an unreadable folder is not tried again this run.
            waitingSent = true;
            string[] waiting;
            try
            {
                waiting = Directory.Exists(Outbox) ? Directory.GetFiles(Outbox, "*.json") : Array.Empty<string>();
            }
            catch
            {
                return;
            }
            foreach (string file in waiting)
            {
                JObject body;
                try
                {
                    body = JObject.Parse(File.ReadAllText(file));
                }
                catch
                {
                    // A file that no longer parses would fail at every launch, so it is deleted.
                    TryDelete(file);
                    continue;
                }
                // Replays never call Keep: a retryable failure leaves the file in place for the
                // next launch instead of writing a copy.
                Post("feedback", body, (bool ok, long code) =>
                {
                    if (ok || !Retried(code))
                    {
                        TryDelete(file);
                    }
                });
            }
        }

        private static void TryDelete(string file)
        {
            try
            {
                // Errors are ignored; a file that cannot be deleted is simply sent again at the
                // next launch.
                File.Delete(file);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Takes the user's folders and name out of a machine report: the data and game
        /// paths, the home folder, and the account name in any Users or home path.
        /// </summary>
        public static string Scrub(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }
            // Known folders become placeholders wherever they appear, for example the persistent
            // data path becomes <data>.
            text = text.Replace(Application.persistentDataPath, "<data>")
                .Replace(Application.dataPath, "<game>");
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // Skips a home of three characters or fewer, such as a bare drive root, which would
            // otherwise be replaced inside unrelated paths.
            if (!string.IsNullOrEmpty(home) && home.Length > 3)
            {
                text = text.Replace(home, "~");
            }
            // Catches account names the replacements above missed: "/home/name/logs" becomes
            // "/home/~/logs", and the next line turns "C:\Users\name\x" into "C:\Users\~\x".
            text = Regex.Replace(text, @"(/Users/|/home/)[^/\n]+", "$1~");
            return Regex.Replace(text, @"(\\Users\\)[^\\\n]+", "$1~");
        }
    }

    /// <summary>
    /// The beta notice and the feedback form, one panel in two modes.
    /// </summary>
    public sealed class BetaPanel : OverlayView
    {
        private enum Mode { Notice, Feedback }
        /// <summary>
        /// Both limits apply to typed and to pasted text.
        /// </summary>
        private const int MessageLength = 2000;
        private const int EmailLength = 120;
        private const int TailLetters = 560;
        /// <summary>
        /// Seconds a held backspace waits before it starts repeating.
        /// </summary>
        private const float Repeat = 0.45f;
        /// <summary>
        /// Seconds between repeated deletes once repeating, with at most one per frame.
        /// </summary>
        private const float RepeatEvery = 0.035f;
        private static bool shown;
        private Mode mode;
        /// <summary>
        /// In the notice, -1 means nothing chosen, 0 is yes and 1 is no; in the form, 0 is the
        /// message, 1 the email, 2 send and 3 cancel.
        /// </summary>
        private int focus;
        private string text = "";
        private string mail = "";
        private string where = "";
        /// <summary>
        /// Update ignores keys on this frame, so a press in the frame that opened the panel is not
        /// also read as input.
        /// </summary>
        private int openedFrame;
        /// <summary>
        /// Unscaled time at which Update closes the panel after a reply; -1 means no close is
        /// pending.
        /// </summary>
        private float closeAt = -1f;
        private static int closedFrame = -1;
        private Label title;
        private Label message;
        private Label email;
        private Label attached;
        private Label status;
        private VisualElement notice;
        private VisualElement form;
        private VisualElement keys;
        private Button yes;
        private Button no;
        private bool sending;
        private float heldSince;
        private UnityEngine.InputSystem.Keyboard typing;

        /// <summary>
        /// True while open and through the whole frame it closed in, so code that checks Up later
        /// in that frame still sees the panel as up.
        /// </summary>
        public static bool Up { get { return shown || Time.frameCount == closedFrame; } }

        public void Initialize(PrototypeHud hud)
        {
            Load(hud, "BetaPanel", 140);
            title = Root.Q<Label>("beta-title");
            notice = Root.Q("beta-notice");
            form = Root.Q("beta-form");
            message = Root.Q<Label>("beta-message");
            email = Root.Q<Label>("beta-email");
            attached = Root.Q<Label>("beta-attached");
            status = Root.Q<Label>("beta-status");
            keys = Root.Q("beta-keys");
            yes = Unfocusable(Root.Q<Button>("beta-yes"));
            no = Unfocusable(Root.Q<Button>("beta-no"));
            // Clicks go through Act with the same numbers keys use: in the notice yes is 0 and no
            // is 1, in the form send is 2 and cancel is 3.
            yes.clicked += () => Act(mode == Mode.Notice ? 0 : 2);
            no.clicked += () => Act(mode == Mode.Notice ? 1 : 3);
            // With rich text off, typed angle-bracket tags show as typed.
            message.enableRichText = email.enableRichText = false;
            // Clicking a field moves typing focus to it.
            message.RegisterCallback<UnityEngine.UIElements.PointerDownEvent>(_ => focus = 0,
                UnityEngine.UIElements.TrickleDown.NoTrickleDown);
            email.RegisterCallback<UnityEngine.UIElements.PointerDownEvent>(_ => focus = 1,
                UnityEngine.UIElements.TrickleDown.NoTrickleDown);
        }

        private void OnDestroy()
        {
            // Closing here unsubscribes from keyboard text and clears the shared shown flag.
            Close();
        }

        public void ShowNotice()
        {
            // Opens with focus -1, so no answer is preselected.
            Open(Mode.Notice, -1);
            title.text = Loc.T("BETA TEST");
            yes.text = Loc.T("YES, SHARE PLAY DATA");
            no.text = Loc.T("NO, JUST PLAY");
            ShowKeys(keys, PlayerDevice.Pad ? "‹ › " + Loc.T("CHOOSE") + " · A " + Loc.T("OK")
                : "‹ › " + Loc.T("CHOOSE") + " · ENTER " + Loc.T("OK"));
        }

        public void ShowFeedback(string place)
        {
            where = place ?? "";
            // Each form opens empty.
            text = mail = "";
            Open(Mode.Feedback, 0);
            title.text = Loc.T("FEEDBACK");
            yes.text = Loc.T("SEND");
            no.text = Loc.T("CANCEL");
            JObject context = Beta.Context(where);
            // Shows the player part of the context that goes with the report, plus the place when
            // one is given.
            attached.text = Loc.F("Sent with it: Cyviro {0} · {1} · {2}", context["version"]?.ToString(),
                context["os"]?.ToString(), context["gpu"]?.ToString()) + (where.Length > 0 ? " · " + where : "");
            ShowKeys(keys, PlayerDevice.Pad ? "A " + Loc.T("TYPE") + " · B " + Loc.T("CANCEL")
                : "TAB " + Loc.T("NEXT") + " · CTRL+ENTER " + Loc.T("SEND") + " · ESC " + Loc.T("CANCEL"));
            // The keyboard is kept so that Close unsubscribes from the same device it subscribed
            // to.
            typing = UnityEngine.InputSystem.Keyboard.current;
            if (typing != null)
            {
                typing.onTextInput += OnText;
            }
        }

        private void Open(Mode next, int first)
        {
            mode = next;
            focus = first;
            sending = false;
            closeAt = -1f;
            status.text = "";
            notice.style.display = next == Mode.Notice ? DisplayStyle.Flex : DisplayStyle.None;
            form.style.display = next == Mode.Feedback ? DisplayStyle.Flex : DisplayStyle.None;
            openedFrame = Time.frameCount;
            shown = true;
            SetVisible(true);
        }

        private void Close()
        {
            if (typing != null)
            {
                typing.onTextInput -= OnText;
            }
            typing = null;
            // closedFrame moves only when the panel was open, so a repeated Close does not move
            // it.
            if (shown)
            {
                closedFrame = Time.frameCount;
            }
            shown = false;
            SetVisible(false);
        }

        private void OnText(char c)
        {
            // Backspace, enter and tab are control characters and are left to Keys; nothing is
            // typed while sending or closed.
            if (!shown || sending || char.IsControl(c))
            {
                return;
            }
            // Focus on a button types nothing; spaces are dropped from the email.
            if (focus == 0 && text.Length < MessageLength)
            {
                text += c;
            }
            else if (focus == 1 && mail.Length < EmailLength && c != ' ')
            {
                mail += c;
            }
        }

        private void Act(int choice)
        {
            if (sending)
            {
                return;
            }
            if (mode == Mode.Notice)
            {
                // Choice 0 is yes and turns sharing on; 1 turns it off.
                Beta.Answer(choice == 0);
                Close();
            }
            else if (choice == 3)
            {
                Close();
            }
            else if (choice == 2)
            {
                Send();
            }
            else
            {
                // Any other form choice only moves focus; Keys uses Act(1) to go from the message
                // to the email.
                focus = choice;
            }
        }

        private void Send()
        {
            // Checks use the trimmed text and email, and a failing check moves focus to the field
            // at fault.
            if (text.Trim().Length == 0)
            {
                focus = 0;
                status.text = Loc.T("Write something first.");
                return;
            }
            if (!Beta.EmailLooksRight(mail.Trim()))
            {
                focus = 1;
                status.text = Loc.T("That email doesn't look right: fix it, or leave it empty.");
                return;
            }
            // While sending, Act, typing and key handling are all blocked until the reply comes.
            sending = true;
            status.text = Loc.T("Sending…");
            Beta.SendFeedback(text.Trim(), mail.Trim(), where, (bool ok, long code) =>
            {
                // If the panel was closed meanwhile the result is dropped, though SendFeedback
                // still keeps a retryable report.
                if (!shown)
                {
                    return;
                }
                status.text = ok ? Loc.T("Thanks! It reached us.")
                    : code == 429 ? Loc.T("Many sent from here this hour: it is kept, and goes with your next launch.")
                    : Loc.T("No connection: it is kept, and goes with your next launch.");
                // Success closes after 1.6 s and failure after 2.8 s, so the longer message can be
                // read.
                closeAt = Time.unscaledTime + (ok ? 1.6f : 2.8f);
            });
        }

        private void Update()
        {
            if (!shown)
            {
                return;
            }
            if (closeAt > 0f && Time.unscaledTime > closeAt)
            {
                Close();
            }
            else if (Time.frameCount != openedFrame && !sending)
            {
                // While a field has focus, its current text is passed to TouchUi.
                if (mode == Mode.Feedback && focus < 2)
                {
                    TouchUi.Typing(focus == 0 ? text : mail, 10 + focus);
                }
                Keys(UnityEngine.InputSystem.Keyboard.current, UnityEngine.InputSystem.Gamepad.current);
            }
            // Draw runs every open frame, even while sending, to keep the caret and highlights
            // current.
            Draw();
        }

        private void Keys(UnityEngine.InputSystem.Keyboard keyboard, UnityEngine.InputSystem.Gamepad pad)
        {
            bool Pressed(UnityEngine.InputSystem.Controls.ButtonControl control)
            {
                return control != null && control.wasPressedThisFrame;
            }
            bool cancel = Pressed(keyboard?.escapeKey) || Pressed(pad?.buttonEast);
            bool confirm = Pressed(keyboard?.enterKey) || Pressed(keyboard?.numpadEnterKey) || Pressed(pad?.buttonSouth);
            // A held Ctrl or either Command key, not a press: with V it pastes, with enter it
            // sends.
            bool send = keyboard != null && (keyboard.ctrlKey.isPressed
                || keyboard.leftCommandKey.isPressed || keyboard.rightCommandKey.isPressed);
            if (mode == Mode.Notice)
            {
                bool left = Pressed(keyboard?.leftArrowKey) || Pressed(pad?.dpad.left);
                bool right = Pressed(keyboard?.rightArrowKey) || Pressed(pad?.dpad.right);
                if (left || right || Pressed(keyboard?.tabKey))
                {
                    // From nothing chosen, right picks no (1) and left or tab pick yes (0); after
                    // that each of them toggles between 0 and 1.
                    focus = focus < 0 ? (right ? 1 : 0) : 1 - focus;
                    status.text = "";
                }
                if (confirm && focus >= 0)
                {
                    Act(focus);
                }
                else if (confirm)
                {
                    // A confirm with nothing chosen says so instead of doing nothing.
                    status.text = PlayerDevice.Pad ? Loc.T("Choose one first: left or right.") : Loc.T("Choose one first: ‹ or ›, or click.");
                }
                return;
            }
            if (cancel)
            {
                Net.SteamDeck.HideKeyboard();
                Close();
                return;
            }
            bool back = keyboard != null && keyboard.shiftKey.isPressed;
            if (Pressed(keyboard?.tabKey))
            {
                // Tab cycles through all four stops and shift-tab goes backwards: shift-tab from 0
                // gives (0 + 3) % 4 = 3, cancel.
                focus = (focus + (back ? 3 : 1)) % 4;
            }
            if (Pressed(keyboard?.downArrowKey) || Pressed(pad?.dpad.down))
            {
                // Down and up stop at 3 and 0 instead of wrapping.
                focus = Mathf.Min(3, focus + 1);
            }
            if (Pressed(keyboard?.upArrowKey) || Pressed(pad?.dpad.up))
            {
                focus = Mathf.Max(0, focus - 1);
            }
            // Left and right only swap between the buttons, 2 becoming 3 and 3 becoming 2.
            if (focus >= 2 && (Pressed(keyboard?.leftArrowKey) || Pressed(keyboard?.rightArrowKey)))
            {
                focus = 5 - focus;  // send and cancel, side by side
            }
            if (send && Pressed(keyboard?.vKey))
            {
                Paste();
            }
            if (keyboard != null)
            {
                // Backspace is polled here because OnText skips control characters.
                Erase(keyboard.backspaceKey);
            }
            // Ctrl or Command with enter sends from anywhere. Otherwise a pad A on a field opens
            // the on-screen keyboard, and a plain enter moves from the message to the email (Act
            // 1), sends from the email or send (Act 2), and closes on cancel (Act 3).
            if (send && confirm)
            {
                Send();
            }
            else if (confirm && focus < 2 && Pressed(pad?.buttonSouth))
            {
                Net.SteamDeck.ShowKeyboard();
            }
            else if (confirm)
            {
                // An enter in the email line is nowhere else to go, so that line's enter is send.
                Act(focus >= 2 ? focus : focus + 1);
            }
        }

        /// <summary>Holding the key deletes, steadily, which IMGUI's own repeat would do.</summary>
        private void Erase(UnityEngine.InputSystem.Controls.KeyControl key)
        {
            // The first press deletes one letter at once. Held past Repeat, it deletes one in each
            // frame where heldSince has fallen 0.45 s behind, stepping heldSince by 0.035 s, so
            // about 28 a second at high frame rates.
            if (key.wasPressedThisFrame)
            {
                heldSince = Time.unscaledTime;
            }
            bool held = key.isPressed && Time.unscaledTime - heldSince > Repeat;
            if (!key.wasPressedThisFrame && !held)
            {
                return;
            }
            if (held)
            {
                heldSince += RepeatEvery;
            }
            // Only the focused field loses a letter.
            if (focus == 0 && text.Length > 0)
            {
                text = text.Substring(0, text.Length - 1);
                return;
            }
            if (focus == 1 && mail.Length > 0)
            {
                mail = mail.Substring(0, mail.Length - 1);
            }
        }

        private void Paste()
        {
            string clipboard = GUIUtility.systemCopyBuffer ?? "";
            if (focus == 0)
            {
                // Pasted message text loses its carriage returns and a pasted email is trimmed;
                // both are cut to their limits.
                text = Clip(text + clipboard.Replace("\r", ""), MessageLength);
            }
            else if (focus == 1)
            {
                mail = Clip(mail + clipboard.Trim(), EmailLength);
            }
        }

        private static string Clip(string s, int length)
        {
            return s.Length <= length ? s : s.Substring(0, length);
        }

        private void Draw()
        {
            // The caret shows for 0.55 s of each second.
            string caret = Mathf.Repeat(Time.unscaledTime, 1f) < 0.55f ? "|" : " ";
            if (mode == Mode.Feedback)
            {
                // Past 560 letters only the tail is shown after an ellipsis, so the end being
                // typed stays visible: with 600 letters, letters 41 to 600 are shown.
                message.text = (text.Length > TailLetters ? "…" + text.Substring(text.Length - TailLetters) : text)
                    + (focus == 0 && !sending ? caret : "");
                email.text = mail + (focus == 1 && !sending ? caret : "");
                message.EnableInClassList("beta-field-on", focus == 0);
                email.EnableInClassList("beta-field-on", focus == 1);
            }
            // In the notice focus maps straight to the buttons, and -1 lights neither; in the form
            // 2 and 3 become 0 and 1.
            int chosen = mode == Mode.Notice ? focus : focus - 2;
            yes.EnableInClassList("beta-button-on", chosen == 0);
            no.EnableInClassList("beta-button-on", chosen == 1);
        }
    }
}
