/*
 * Underglow colour choices; Auto is zero and so the default, not Off.
 */
namespace Cyviro
{
    public enum UnderglowPreset
    {
        Auto, Cyan, Magenta, Gold, Green, Off, Ultraviolet, Ice, Sunset
    }
}
