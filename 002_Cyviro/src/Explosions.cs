/*
 * Two style choices, one for drops and one for finales; each defaults to Classic.
 */
namespace Cyviro
{
    public enum DropExplosion
    {
        Classic, NeonShockwave, FirstBang
    }

    public enum FinaleExplosion
    {
        Classic, CheckeredBurst
    }
}
