/*
 * Holds a ground patch's kind and outline polygon; the constructor rejects a null outline or one
 * with fewer than three points, and stores the list as given.
 */
using System;
using System.Collections.Generic;
using Cyviro.Core;

namespace Cyviro.World;

/// <summary>A patch on the ground.</summary>
public sealed class ArenaArea
{
    public AreaKind Kind { get; }
    public IReadOnlyList<Point2> Outline { get; }

    public ArenaArea(AreaKind kind, IReadOnlyList<Point2> outline)
    {
        if (outline == null || outline.Count < 3)
        {
            throw new ArgumentException("An area needs at least three points.", nameof(outline));
        }

        Kind = kind;
        Outline = outline;
    }
}
