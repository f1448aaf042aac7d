/*
 * Stores vertex heights on a regular grid in row-major order, plus one hole flag per cell. It
 * converts grid indices to world coordinates and samples the height at any world point by bilinear
 * interpolation between the four surrounding vertices. Sample does not look at the hole flags.
 */
namespace Cyviro.World;

using System;

/// <summary>
/// Elevation over the map's bounds, sampled on a regular grid.
/// </summary>
public sealed class HeightField
{
    public float OriginX { get; }
    public float OriginZ { get; }
    public float CellSize { get; }
    public int Columns { get; }
    public int Rows { get; }
    public float[] Heights { get; }

    /// <summary>Cells with <c>holes[row * (Columns - 1) + column]</c> true are open air.</summary>
    public bool[] Holes { get; }

    public HeightField(
        float originX,
        float originZ,
        float cellSize,
        int columns,
        int rows,
        float[] heights,
        bool[] holes = null)
    {
        // Any one of these three checks failing throws ArgumentOutOfRangeException.
        if (cellSize <= 0f || columns < 2 || rows < 2)
        {
            throw new ArgumentOutOfRangeException(nameof(cellSize));
        }

        // There is one height per vertex; for example, 3 columns by 2 rows need 6 heights.
        if (heights == null || heights.Length != columns * rows)
        {
            throw new ArgumentException("Heights must cover every vertex.", nameof(heights));
        }

        // A missing hole array means the grid has no holes.
        if (holes == null)
        {
            holes = new bool[(columns - 1) * (rows - 1)];
        }

        if (holes.Length != (columns - 1) * (rows - 1))
        {
            throw new ArgumentException("Holes must cover every cell.", nameof(holes));
        }

        OriginX = originX;
        OriginZ = originZ;
        CellSize = cellSize;
        Columns = columns;
        Rows = rows;
        Heights = heights;
        Holes = holes;
    }

    /// <summary>
    /// Row-major indexing: with 4 columns, column 2 of row 1 is index 6.
    /// </summary>
    public float Height(int column, int row) => Heights[row * Columns + column];
    public float X(int column) => OriginX + column * CellSize;
    public float Z(int row) => OriginZ + row * CellSize;

    /// <summary>
    /// Interpolated height at a world point; points outside clamp to the
    /// nearest edge.
    /// </summary>
    public float Sample(float x, float z)
    {
        // The cap at Columns minus 1.0001 keeps c + 1 inside the grid. For example, with 3
        // columns, a point far to the right clamps to 1.9999, which gives c = 1 and reads column
        // 2.
        float column = Math.Max(
            0f,
            Math.Min(Columns - 1.0001f, (x - OriginX) / CellSize));
        float row = Math.Max(
            0f,
            Math.Min(Rows - 1.0001f, (z - OriginZ) / CellSize));
        var c = (int)column;
        var r = (int)row;
        float fc = column - c;
        float fr = row - r;
        // Interpolates along row r and along row r + 1, then blends the two results by the
        // fraction between the rows.
        float a = Height(c, r) + (Height(c + 1, r) - Height(c, r)) * fc;
        float b = Height(c, r + 1) + (Height(c + 1, r + 1) - Height(c, r + 1)) * fc;
        return a + (b - a) * fr;
    }
}
