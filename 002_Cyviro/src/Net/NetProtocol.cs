using Cyviro.Core;
using UnityEngine;

namespace Cyviro.Net
{
    /// <summary>
    /// What two copies of the build have to agree on before either answers the other's
    /// <see cref="NetKind.Hello"/>: the version and the protocol number.
    /// </summary>
    public static class NetProtocol
    {
        /// <summary>
        /// Raise this whenever any message layout changes; copies with different numbers are named
        /// as another build.
        /// </summary>
        public const int Version = 19;
        /// <summary>
        /// Separator between the app version and the protocol number; the last occurrence is
        /// searched for, so a version containing it still splits correctly.
        /// </summary>
        private const string Mark = " p";

        private static string build;

        /// <summary>The string this copy shows and sends.</summary>
        public static string Build => build ?? (build = Of(Application.version, Version));

        /// <summary>
        /// With version 1.4 and protocol 19 this gives "1.4 p19".
        /// </summary>
        public static string Of(string version, int protocol) => version + Mark + protocol;

        /// <summary>What the other copy calls itself, version and all.</summary>
        public static string Shown(string other)
        {
            other ??= "";
            int at = other.LastIndexOf(Mark, System.StringComparison.Ordinal);
            // No mark at all means a build from before the protocol number was sent.
            if (at < 0) return other + " (an older build)";

            string version = other[..at];
            // Only a matching protocol number shows the bare version; an unparsable one counts as
            // another build.
            return int.TryParse(other[(at + Mark.Length)..], out int p) && p == Version
                ? version : $"{version} (another build)";
        }

        /// <summary>The refusal, as the sentence a player sees on their own screen.</summary>
        public static string Refusal(string other)
        {
            // A null string is treated as empty, so this never throws on a missing build.
            other ??= "";
            int at = other.LastIndexOf(Mark, System.StringComparison.Ordinal);
            // Without the mark the whole string is shown, since there is no version part to cut
            // out.
            if (at < 0)
                return Loc.Format(Loc.N("The host plays {0}; this copy is {1} (an older build)."),
                                  Application.version, other);

            string version = other[..at];
            bool same = int.TryParse(other[(at + Mark.Length)..], out int p) && p == Version;
            return same
                ? Loc.Format(Loc.N("The host plays {0}; this copy is {1}."),
                             Application.version, version)
                : Loc.Format(Loc.N("The host plays {0}; this copy is {1} (another build)."),
                             Application.version, version);
        }
    }
}
