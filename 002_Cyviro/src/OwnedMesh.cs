using UnityEngine;

namespace Cyviro
{
    /// <summary>
    /// Destroying an object does not destroy a mesh made for it at runtime. A mesh a level makes and keeps
    /// for itself carries this beside it, so tearing the level down releases what it made rather than
    /// leaking a new one every rebuild.
    /// </summary>
    public sealed class OwnedMesh : MonoBehaviour
    {
        public Mesh Mesh;

        private void OnDestroy()
        {
            // A null check covers levels that never assigned a mesh.
            if (Mesh != null) Destroy(Mesh);
        }
    }
}
