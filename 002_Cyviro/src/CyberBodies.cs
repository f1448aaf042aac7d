namespace Cyviro
{
    using UnityEngine;

	// Prepares authored bodies on a staging instance.
    public static class CyberBodies
    {
        /// <summary>
        /// Staging point far below the scene, so the copy being prepared stays out of sight; bounds
        /// are world-space, so this offset is subtracted again below.
        /// </summary>
        static readonly Vector3 Far = new Vector3(0, -10000, 0);

        // Body prefab → game body: scale to fit the box, ground and centre the pivot,
        // wrap each wheel in a steerer/spinner pair.
        public static GameObject Template(GameObject prefab, Vector3 box)
        {
	        GameObject root = new GameObject("Cyber body");
	        root.transform.position = Far;
	        GameObject model = UnityEngine.Object.Instantiate(prefab, root.transform);
	        Renderer[] rs = model.GetComponentsInChildren<Renderer>();
	        // No renderers — nothing to fit.
	        if (rs.Length == 0) return root;
	        Bounds b = rs[0].bounds;
	        foreach (Renderer r in rs) b.Encapsulate(r.bounds);
	        Vector3 s = b.size;
	        // Uniform scale fitting both footprint axes; e.g. box.z 4 over size 8 gives 0.5, box.x
	        // 2 over size 2 gives 1, so k = 0.5. Sizes under 0.1 are clamped to avoid dividing by
	        // zero.
	        float k = Mathf.Min(box.z / Mathf.Max(0.1f, s.z), box.x / Mathf.Max(0.1f, s.x));
	        Vector3 c = b.center - Far;
	        model.transform.localScale = Vector3.one * k;
	        // Puts the lowest point at the root's height and the centre over the root in x and z.
	        model.transform.localPosition = new Vector3(-c.x * k, -(b.min.y - Far.y) * k, -c.z * k);
	        foreach (Transform t in model.GetComponentsInChildren<Transform>(true))
	        {
		        int i = t.name.IndexOf("_Wheel_");
		        // Needs two characters after "_Wheel_", which is 7 long.
		        if (i < 0 || t.name.Length < i + 9)
                    continue;
		        string corner = t.name.Substring(i + 7, 2);
		        GameObject steer = new GameObject("Wheel" + (corner[0] == 'F' ? "F" : "R") + corner[1]);
		        steer.transform.SetParent(t.parent, false);
		        steer.transform.localPosition = t.localPosition;
		        GameObject spin = new GameObject("Spinner");
		        spin.transform.SetParent(steer.transform, false);
		        // Keeps the world pose, so the wheel does not move when it is reparented under the
		        // pivots.
		        t.SetParent(spin.transform, true);
	        }
	        return root;
        }

		// Saved material name → game material; null = unknown, leave it.
        public static string GameMaterial(string theirs) => theirs switch
        {
	        "Glass" => "Glass",
	        "Light_Headlight" or "Fog_light" or "Light_Fog" => "Headlight",
	        "Brake_light" => "BrakeLight",
	        "Emission" or "Engine_light" or "Light_Engine" or "Light_Turbine" or"Pipe_light" => "Neon",
	        _ => null
        };
    }
}
