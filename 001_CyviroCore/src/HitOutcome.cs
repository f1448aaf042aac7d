namespace Cyviro.Core;

/// <summary>A deterministic planar ramming outcome. No scoring or race authority.</summary>
public readonly struct HitOutcome
{
    public readonly HitResult Result;
    public readonly double RequiredSpeed;
    public readonly double Impact;

    public HitOutcome(HitResult result, double requiredSpeed, double impact)
    {
        Result = result;
        RequiredSpeed = requiredSpeed;
        Impact = impact;
    }

    /// <summary>
    /// True for NoFlag and every HitResult declared after it, so enum member order defines which
    /// outcomes count.
    /// </summary>
    public bool Meaningful => Result >= HitResult.NoFlag;
    public bool Stolen     => Result == HitResult.Stolen;
    public bool Blocked    => Result == HitResult.Blocked;
    public bool Reflected  => Result == HitResult.Reflected;
}
