using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Cyviro.Net
{
    // The Deck: told by the "SteamDeck" environment variable, or asked of
    // Steam once the account is ready.
    public static class SteamDeck
    {
        /// <summary>
        /// Read once at start-up; only the exact value "1" counts.
        /// </summary>
        private static readonly bool told = Environment.GetEnvironmentVariable("SteamDeck") == "1";
        /// <summary>
        /// Null until Steam has been asked, then cached for the rest of the run.
        /// </summary>
        private static bool? asked;

        public static bool Running
        {
            get
            {
                if (told) return true;
                // Steam is not asked before the account is ready; until then this reports false
                // unless told.
                if (asked == null && SteamAccount.Ready) asked = Steamworks.SteamUtils.IsSteamRunningOnSteamDeck();
                return asked == true;
            }
        }

        /// <summary> Raises Steam's floating keyboard over the top half of the
        /// screen. False means it was not shown. </summary>
        public static bool ShowKeyboard()
        {
            // The input field spans the full width and the top half of the height, counted from
            // the top-left corner.
            return SteamAccount.Ready && Steamworks.SteamUtils.ShowFloatingGamepadTextInput(
                Steamworks.EFloatingGamepadTextInputMode.k_EFloatingGamepadTextInputModeModeSingleLine, 0, 0, Screen.width, Screen.height / 2);
        }

        public static void HideKeyboard()
        {
            if (SteamAccount.Ready) Steamworks.SteamUtils.DismissFloatingGamepadTextInput();
        }

        /// <summary> On the Deck, sun shadows are capped at two cascades of
        /// 1024. </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Settle()
        {
            // Only the environment variable counts here: it runs before scenes load, likely before
            // Steam is ready.
            if (!told || Application.isEditor) return;
            if (!(GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset urp)) return;
            // Min only lowers settings; an asset already at or below the cap is left as is.
            urp.shadowCascadeCount = Math.Min(urp.shadowCascadeCount, 2);
            urp.mainLightShadowmapResolution = Math.Min(urp.mainLightShadowmapResolution, 1024);
            Debug.Log("[Cyviro] Steam Deck: sun shadows in 2 cascades of 1024.");
        }
    }
}
