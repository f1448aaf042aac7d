namespace Cyviro.Core;

/// <summary>
/// Actual-contact data for one ship in a planar collision.
/// </summary>
public readonly struct VehicleCollisionData
{
    public readonly int Attacker;
    public readonly int Victim;
    public readonly double ClosingSpeed;

    /// <summary>
    /// Stores the values as given; nothing checks that attacker and victim differ or that the speed
    /// is positive.
    /// </summary>
    public VehicleCollisionData(int attacker, int victim, double closingSpeed)
    {
        Attacker = attacker;
        Victim = victim;
        ClosingSpeed = closingSpeed;
    }
}
