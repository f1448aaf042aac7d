using Cyviro.Core;

namespace Cyviro.World;

/// <summary>Ground height in metres at a place on the globe.</summary>
public interface IElevationSource
{
    double ElevationAt(GeoPoint point);
}
