using System;
using UnityEngine;

namespace Cyviro {
    /// <summary>
    /// The in-match ratings card: three arrow-navigated questions over the
    /// results screen, starting unanswered.
    /// <c>Chosen(i)</c> is -1 until the player picks; <c>Focus</c> is the
    /// question the arrows move; <c>Version</c> ticks per choice so an observer
    /// can tell a fourth arrow press from the third.
    /// </summary>
    public sealed class RatingCard {
        public static readonly string[] Questions = { "Fun", "Hits felt", "Carrying was" };
        public static readonly string[][] Answers = {
            new[] { "1", "2", "3", "4", "5" },
            new[] { "weak", "right", "strong" },
            new[] { "easy", "right", "hard" },
        };

        /// <summary>
        /// Each entry in chosen is an index into Answers for that question, and -1 marks it
        /// unanswered.
        /// </summary>
        readonly int[] chosen = { -1, -1, -1 };
        public int Focus { get; private set; }
        public int Version { get; private set; }

        /// <summary>
        /// Throws for a question outside 0 to 2, as the arrays hold three.
        /// </summary>
        public int Chosen(int question) => chosen[question];

        /// <summary>The Fun answer as asked: a 1-to-5 number, unanswered 0.</summary>
        public int Fun => chosen[0] + 1;
        public string Hits => Answer(1);
        public string Carrying => Answer(2);

        /// <summary>Up/down: rows forward or back, wrapping around the card.</summary>
        public void Move(int rows) => Focus = ((Focus + rows) % Questions.Length + Questions.Length) % Questions.Length;

        /// <summary>
        /// Left/right: the focused answer steps in place and clamps at its ends;
        /// an unanswered question starts from the end the step comes from.
        /// </summary>
        public void Step(int step) {
            var count = Answers[Focus].Length;
            var current = chosen[Focus];
            // From unanswered, a right step picks the first answer and a left step the last: on
            // Fun, 1 or 5.
            chosen[Focus] = current < 0
                ? (step > 0 ? 0 : count - 1)
                : Mathf.Clamp(current + step, 0, count - 1);
            // Counts even a step held against an end, which leaves the answer unchanged.
            Version++;
        }

        /// <summary>A mouse pick: focus moves to the question, the answer clamps in.</summary>
        public void Choose(int question, int answer) {
            Focus = question;
            // A question out of range throws here after Focus has already moved.
            chosen[question] = Mathf.Clamp(answer, 0, Answers[question].Length - 1);
            Version++;
        }

        string Answer(int question) => chosen[question] >= 0 ? Answers[question][chosen[question]] : "";
    }
}
