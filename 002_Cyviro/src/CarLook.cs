/*
 * Declares seven value sets for how a car looks. In each one the first member (None, Stock,
 * Default or Steady) is the zero value, so a fresh field starts there. FirstBang here and
 * FirstBang in DropExplosion belong to separate enums and do not convert.
 */
namespace Cyviro
{
    public enum CarDecal
    {
        None, Number, Flag, Bolt, Star, Target, FirstBang
    }

    public enum CarPattern
    {
        None, Stripes, SpeedLines, Flames, Tiger, Camo, Hex, Checker
    }

    public enum CarStance
    {
        Stock, Low, Slammed, Lifted
    }

    public enum PaintFinish
    {
        Default, Gloss, Matte, Metallic, Satin, Pearl, Candy, Chrome, Brushed, Carbon,
        Chameleon, Neon, Pulse, Aurora, Circuit, Stream, Hive
    }

    public enum PlateStyle
    {
        None, Name, Cyviro, Number
    }

    public enum RimFinish
    {
        Stock, Chrome, GlossBlack, Gold, Gunmetal, Neon
    }

    public enum GlowMotion
    {
        Steady, Pulse, Breathe, Cycle
    }
}
