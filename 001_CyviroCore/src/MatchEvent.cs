/*
 * Holds one timestamped match occurrence, with up to two participants, optional detail text and a
 * numeric value, and renders it as a one-line log entry.
 */
using System;

namespace Cyviro.Core;

public readonly struct MatchEvent
{
    public readonly MatchEventKind Kind;
    public readonly double Time;
    /// <summary>Primary participant: scorer / pusher / effect owner.</summary>
    public readonly int? ParticipantId;
    public readonly string? Detail;
    /// <summary>Second participant: the pushed loser for collision events.</summary>
    public readonly int? OtherParticipantId;
    public readonly double Value;

    public MatchEvent(MatchEventKind kind, double time, int? participantId, string? detail = null,
                      int? otherParticipantId = null, double value = 0)
    {
        Kind = kind; Time = time; ParticipantId = participantId; Detail = detail;
        OtherParticipantId = otherParticipantId; Value = value;
    }

    public override string ToString()
    {
        // Participant ids are zero-based but printed one-based, so id 0 appears as " P1".
        var who  = ParticipantId.HasValue ? $" P{ParticipantId.Value + 1}" : "";
        var det  = Detail is null ? "" : " " + Detail;
        var oth  = OtherParticipantId.HasValue ? $" (P{OtherParticipantId.Value + 1})" : "";
        // A zero value is left out, and invariant culture fixes the decimal point, so 1.5 gives "
        // x1.5" and 2.0 gives " x2".
        var val  = Value != 0 ? FormattableString.Invariant($" x{Value:0.##}") : "";
        // Time is zero-padded to three integer digits, so 12.5 prints as "012.5s".
        return $"{Time:000.0}s {Kind}{who}{det}{oth}{val}";
    }
}
