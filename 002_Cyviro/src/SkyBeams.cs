using System;
using System.Collections.Generic;
using Cyviro.World;
using UnityEngine;
using UnityEngine.Rendering;

namespace Cyviro
{

// Coloured beams rising from the arena's roofs and sweeping the sky, so the arena can be told apart
// from far away. They stand on roofs between LowestRoof and HighestRoof metres high, nearest to the
// arena's middle first, and never closer than Apart metres to one another

public sealed class SkyBeams : MonoBehaviour
{
 const float Length    = 600;           // Metres
 const float BaseWidth = 4.5f;
 const float TopWidth  = 40;

 const float Brightness = 1.4f;         // Multiplies the beam colour

 const float Lean      = 42;            // Degrees
 const float LeanSwing = 13;
 /// <summary>
 /// At 14 degrees a second, a full turn takes about 26 seconds.
 /// </summary>
 const float Sweep     = 14;            // Degrees a second; every other beam the other way

 const float Fog = 0.25f;


 // Each beam with its own phase; Update turns them every frame
 readonly List<Transform> beams   = new List<Transform>();
 readonly List<float> phases = new List<float>();
 readonly List<Material> materials = new List<Material>();
 Mesh mesh;

 const float LowestRoof =  25, HighestRoof = 70;    // Heights of the roofs beams stand on, in metres
 const float Apart      = 150;                      // No two beams closer than this


 public void Build(ArenaData arena, WorldLook look, int count)
  {
   // The beams take the look's sign colours in turn

// The arena's middle, as the average of each building's first corner
   float cx = 0, cz = 0;
   foreach(ArenaBuilding item in arena.Buildings){ cx += item.Footprint[0].X; cz += item.Footprint[0].Z; }
   // Max(1, …) keeps an arena without buildings from dividing by zero.
   Vector2 middle = new Vector2(cx, cz) / Mathf.Max(1, arena.Buildings.Count);

   var roofs = arena.Buildings.FindAll(
     (ArenaBuilding b) => b.Top - b.Base >= LowestRoof && b.Top - b.Base <= HighestRoof);
   roofs.Sort((ArenaBuilding a, ArenaBuilding b) =>
   { Vector2 negative = new Vector2(a.Footprint[0].X, a.Footprint[0].Z) - middle;
    Vector2 positive = new Vector2(b.Footprint[0].X, b.Footprint[0].Z) - middle;
    // Squared distances keep the same order as real ones and need no square root.
    return (negative).sqrMagnitude.CompareTo((positive).sqrMagnitude);
   });
   mesh = Ribbons();
   // Falls back to magenta and cyan when the look has no sign colours.
   var colours = look.SignColors != null && look.SignColors.Length > 0 ? look.SignColors : new Color[]{Color.magenta, Color.cyan};
   var spots = new List<Vector3>();      // Beams already placed

   // Stops at count beams, or sooner when roofs run out or are too close together.
   for(int i = 0; i < roofs.Count && beams.Count < count; i++)
    { ArenaBuilding item = roofs[i];
     float x = 0, z = 0;
     foreach(Point2 corner in item.Footprint){ x += corner.X; z += corner.Z; }
     // Stands at the average of the footprint's corners, at roof height.
     Vector3 spot = new Vector3(x / item.Footprint.Count, item.Top, z / item.Footprint.Count);

     bool near = false;
     // Compared against 150² = 22500, the square of Apart.
     foreach(Vector3 other in spots)near |= (other - spot).sqrMagnitude < Apart * Apart;
     if(near)continue;
     spots.Add(spot);

     var material = new Material(look.LightTrail){ name = "Sky beam" };
     // Turned to linear space before brightening, so the shader receives linear values.
     Color source = colours[beams.Count % colours.Length].linear;
     material.SetVector("_BaseColor",
       new Vector4(source.r, source.g, source.b, 1) * Brightness);
     material.SetFloat("_Fog", Fog);
     materials.Add(material);

     var beam = new GameObject("Sky beam", typeof(MeshFilter), typeof(MeshRenderer));
     beam.transform.SetParent(transform, false);
     beam.transform.position = spot;
     beam.GetComponent<MeshFilter>().sharedMesh           = mesh;
     var renderer = beam.GetComponent<MeshRenderer>();
     renderer.sharedMaterial      = material;
     renderer.shadowCastingMode   = ShadowCastingMode.Off;          // It is far away and bright itself
     renderer.receiveShadows      = false;
     beams.Add(beam.transform);
     // Phases are 2.39, 4.78 and so on, so neighbouring beams stay out of step.
     phases.Add(beams.Count * 2.39f);                               // Close to the golden angle
    }
  }


 void Update()
  {
   float at = Time.time;
   for(int i = 0; i < beams.Count; i++)
    { float phase = phases[i];
     // 57 roughly turns the phase from radians into degrees, spreading the starting directions
     // apart.
     float pan = phase * 57f + at * Sweep * (i % 2 == 0 ? 1 : -1);
     float lean = Lean + LeanSwing * Mathf.Sin(at * 0.3f + phase);
     // Turned about Y first, then tilted, so each beam leans away from the vertical toward its pan
     // direction.
     beams[i].rotation = Quaternion.Euler(0, pan, 0) * Quaternion.Euler(lean, 0, 0);
    }
  }


// Two crossing ribbons that widen from the base to the top, opaque at the base and faded out at the top
static Mesh Ribbons()
 {
  var corners = new List<Vector3>();
  var tints = new List<Color>();
  var at = new List<Vector2>();
  var corner = new List<int>();

  for(int i = 0; i < 2; i++)         // Along X and along Z
   { Vector3 across = i == 0 ? Vector3.right : Vector3.forward;
    int first = corners.Count;
    corners.Add(- across * BaseWidth / 2);   tints.Add(Color.white); at.Add(new Vector2(0, 0));
    corners.Add(  across * BaseWidth / 2);   tints.Add(Color.white); at.Add(new Vector2(0, 1));
    corners.Add(Vector3.up * Length - across * TopWidth / 2);   tints.Add(new Color(1, 1, 1, 0)); at.Add(new Vector2(1, 0));
    corners.Add(Vector3.up * Length + across * TopWidth / 2);   tints.Add(new Color(1, 1, 1, 0)); at.Add(new Vector2(1, 1));
    // Both triangles are wound the same way; the material decides whether back faces show.
    corner.AddRange(new int[]{first, first + 2, first + 1, first + 1, first + 2, first + 3});
   }

  var mesh = new Mesh{ name = "Sky beam" };
  mesh.SetVertices(corners);
  mesh.SetColors(tints);
  mesh.SetUVs(0, at);
  mesh.SetTriangles(corner, 0);
  // The bounds have to cover the 600 m height, otherwise the beams would be culled too early.
  mesh.RecalculateBounds();
  return mesh;
 }


// The materials and the mesh were made here, so they are destroyed with it
 void OnDestroy()
  {
   foreach(Material created in materials)if(created != null)UnityEngine.Object.Destroy(created);
   if(mesh != null)UnityEngine.Object.Destroy(mesh);
  }
}

}
