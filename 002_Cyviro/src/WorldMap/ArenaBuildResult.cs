using Cyviro.World;

namespace Cyviro.WorldMap
{
    /// <summary>
    /// The outcome of a map build. <c>Success</c> and <c>Arena</c> <b>always agree</b>: a
    /// successful build exposes the arena; a failed one has none.
    /// </summary>
    public sealed class ArenaBuildResult
    {
        public bool Success { get; }
        public string ErrorMessage { get; }

        /// <summary>
        /// <c>null</c> exactly when <c>Success</c> is <c>false</c>. A caller reaching for it
        /// must test <c>Success</c>.
        /// </summary>
        public ArenaData Arena { get; }

        public string FilePath { get; }

        /// <summary>
        /// This is private, so the two factories are the only way to build a result, and that keeps
        /// Success and Arena in step.
        /// </summary>
        private ArenaBuildResult(bool success, string error, ArenaData arena, string path)
        {
            Success = success;
            ErrorMessage = error;
            Arena = arena;
            FilePath = path;
        }

        /// <summary>
        /// A successful result carries no error message.
        /// </summary>
        public static ArenaBuildResult Successful(ArenaData arena, string path) =>
            new ArenaBuildResult(true, null, arena, path);

        /// <summary>
        /// A failed result carries neither an arena nor a file path, so FilePath is null on failure
        /// as well.
        /// </summary>
        public static ArenaBuildResult Failed(string error) =>
            new ArenaBuildResult(false, error, null, null);
    }
}
