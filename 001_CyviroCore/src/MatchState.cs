namespace Cyviro.Core;

/// <summary>
/// Deterministic match state.
/// </summary>
public sealed class MatchState
{
    public MatchPhase Phase;
    public int Carrier = -1;          // -1 none / loose / in base
    public double CountdownRemaining;
    public double Elapsed;
    public double ImmunityUntil;
    public double PauseUntil;
    public double BlockedUntil;
    public double ArmedUntil;
    public double CarryToArm;
    /// <summary>
    /// Uses -1, like Carrier, for no participant.
    /// </summary>
    public int BlockedPickup = -1;
    public bool LiveFlag;
    /// <summary>Logical transport state only — no animation mirror here.</summary>
    public FlagPhase Flag;
    /// <summary>
    /// Scores, Active, Held and Effects are left null by the constructor and must be allocated
    /// before use.
    /// </summary>
    public int[] Scores;
    public bool[] Active;
    public string[][] Held;
    public EffectState[][] Effects;

    public MatchState() { }
}
