namespace Cyviro
{
    /// <summary>
    /// Whether the on-screen touch controls are wanted.
    /// </summary>
    public static class TouchControls
    {
        /// <summary>
        /// Always off.
        /// </summary>
        public static bool Wanted => false;
    }
}
