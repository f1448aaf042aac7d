using System;

namespace Cyviro.World;

/// <summary>How pedestrians are let over a street at a crossing.</summary>
public enum CrossingControl
{
    Unknown = 0,
    Signals,
    Marked,
    Unmarked
}

public static class Crossings
{
    /// <summary>
    /// The control a crossing's tags give (crossing, crossing:signals, crossing_ref); Unknown when
    /// they say nothing.
    /// </summary>
    public static CrossingControl ControlOf(Func<string, string> tag)
    {
        if (tag("crossing:signals") == "yes")
        {
            return CrossingControl.Signals;
        }

        switch (tag("crossing"))
        {
            case "traffic_signals":
                return CrossingControl.Signals;
            case "marked":
            case "zebra":
            case "uncontrolled":
                return CrossingControl.Marked;
            case "unmarked":
            case "no":
                return CrossingControl.Unmarked;
        }

        return tag("crossing_ref") is "zebra" or "pelican" or "toucan" or "puffin"
            ? (tag("crossing_ref") == "zebra" ? CrossingControl.Marked : CrossingControl.Signals)
            : CrossingControl.Unknown;
    }
}
