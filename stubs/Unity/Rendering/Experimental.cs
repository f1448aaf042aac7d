// Stand-in for Unity's experimental rendering names (UnityEngine.Experimental.Rendering): texture
// formats, as values only.
namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat
    {
        None, R8G8B8A8_UNorm, R16G16B16A16_SFloat, B10G11R11_UFloatPack32,
    }

    public enum GraphicsFormatUsage
    {
    }
}
