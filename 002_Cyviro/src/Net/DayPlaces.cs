using System;
using Cyviro.Core;
using Unity.Services.CloudCode;
using UnityEngine;

namespace Cyviro.Net
{
    /// <summary>The day's places to drive to, asked of the game's Cloud Code service under the sign-in the game already has, so every player
    /// on the same day is sent to the same place.</summary>
    public static class DayPlaces
    {
        /// <summary>The Cloud Code module and endpoint that answer.</summary>
        const string Service = "CyviroProgress";
        /// <summary>
        /// Called on the module named by Service; the name must match the endpoint deployed to
        /// Cloud Code.
        /// </summary>
        const string GetTheDay = "GetDailyPlaces";

        /// <summary>No more often than this, in seconds, between askings.</summary>
        const float AskEvery = 60f;

        /// <summary>
        /// Kept for the whole run and across a day change; Today compares its day with the UTC
        /// date, so an answer from yesterday reads as null.
        /// </summary>
        static DailyPlaceAnswer heard;
        static bool asking;
        static float askedAt;

        /// <summary>The place to drive to today, by the UTC date, or null while the service has not answered for today.</summary>
        public static string Today
            => heard != null && heard.Day == DailyPlace.Key(DateTime.UtcNow.Date) ? heard.Today : null;

        /// <summary>The place for tomorrow, once the service has told it for today's answer; null until then.</summary>
        public static string Tomorrow => Today == null ? null : heard.Tomorrow;

        /// <summary>Asks the service for the day's places while signed in, at most once a minute, and only while today's place is unknown or,
        /// from twelve o'clock UTC on, tomorrow's is.</summary>
        public static async void Refresh()
        {
            if (asking || !PlayerProgress.SignedIn)
                return;
            // The askedAt > 0 test lets the very first asking through even within the first minute
            // of the run.
            if (Time.unscaledTime - askedAt < AskEvery && askedAt > 0f)
                return;
            // Once both days are known nothing is asked until the date turns and Today goes null
            // again.
            if (Today != null && (Tomorrow != null || DateTime.UtcNow.Hour < 12))
                return;
            asking = true;
            askedAt = Time.unscaledTime;
            try
            {
                // A failure leaves the last answer in place, and the next try waits out the minute
                // like a success does.
                heard = await CloudCodeService.Instance.CallModuleEndpointAsync<DailyPlaceAnswer>(Service, GetTheDay);
            }
            catch (Exception error)
            {
                UnityEngine.Debug.Log($"[Cyviro] Asking for the day's place: {error.GetType().Name}: {error.Message}");
            }
            finally
            {
                asking = false;
            }
        }

        /// <summary>
        /// Runs at startup even when domain reload is off in the editor, so a flag left set by an
        /// earlier play does not block asking for good.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset()
        {
            // heard is left as it was, which Today ignores once its day is not today.
            asking = false;
            askedAt = 0f;
        }
    }
}
