namespace Cyviro.World;

public sealed partial class RoadMesh {
}
