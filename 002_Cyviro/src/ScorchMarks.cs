using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Cyviro
{
  /// <summary>
  /// Burn marks left on the arena floor: a charred decal and a disc of embers, held in a
  /// small ring of slots that are reused once they have all been taken.
  /// </summary>
  public sealed class ScorchMarks : MonoBehaviour
  {
    public const int Slots = 8;
    public const float Lasts = 14f;
    public const float FadesFor = 5f;
    const float DecalAbove = 0.6f;
    const float DecalDepth = 1.6f;
    const float EmberLift = 0.09f;

    int next;
    Material charMaterial;
    Texture2D charLook;
    Mesh disc;
    Shader emberShader;
    readonly Slot[] slots = new Slot[Slots];
    System.Random scatter = new System.Random(4127);

    /// <summary>
    /// One arena has one floor, so the first marks it is asked for are the marks for it,
    /// and every circuit after that finds them rather than making another set.
    /// </summary>
    public static ScorchMarks For(PrototypeArena arena)
    {
      var existing = arena.GetComponentInChildren<ScorchMarks>();
      if (existing != null) return existing;

      var marks = new GameObject("Scorch marks").AddComponent<ScorchMarks>();
      marks.transform.SetParent(arena.transform, false);
      return marks;
    }

    /// <summary>
    /// Leave a circular burn at a point and let it go.
    /// <para>
    /// The charring is a decal projected straight down onto the floor; the embers are a
    /// disc lying just above the floor, tinted with the given colour.
    /// </para>
    /// </summary>
    public void Leave(Vector3 at, float radius, Color ember)
    {
      // Cast from 2 m above down 6 m, so the floor is found from up to 4 m below the point; layer
      // 6 is skipped, and with no floor hit no slot is taken.
      if (!Physics.Raycast(at + Vector3.up * 2f, Vector3.down, out var floor, 6f,
        ~(1 << 6), QueryTriggerInteraction.Ignore))
      {
        return;
      }

      ref var slot = ref slots[next];
      // A slot is only built when first reached, so no objects exist until the first burn.
      var mark = slot ?? (slot = Make());
      // The ring wraps after Slots marks, so the ninth burn reuses the first slot and moves its
      // mark, whatever its age.
      next = (next + 1) % Slots;

      float spin = (float)scatter.NextDouble() * 360f;

      if (mark.Char != null)
      {
        // The projector sits DecalAbove over the floor and points straight down; with the 0.8
        // pivot and DecalDepth 1.6, its box reaches from 0.6 m above the floor to 1 m below it.
        mark.Char.transform.SetPositionAndRotation(floor.point + Vector3.up * DecalAbove,
          Quaternion.Euler(90f, spin, 0f));
        mark.Char.size = new Vector3(radius * 2f, radius * 2f, DecalDepth);
        mark.Char.fadeFactor = 1f;
        mark.Char.gameObject.SetActive(true);
      }

      mark.Embers.SetPositionAndRotation(floor.point + floor.normal * EmberLift,
        Quaternion.FromToRotation(Vector3.up, floor.normal) * Quaternion.Euler(0f, spin, 0f));
      mark.Embers.localScale = Vector3.one * radius;
      mark.EmberMaterial.SetColor("_Colour", ember);
      // The shader gets level-load time while ageing uses Time.time, so the two clocks must not be
      // mixed when changing either.
      mark.EmberMaterial.SetFloat("_Born", Time.timeSinceLevelLoad);
      mark.EmberMaterial.SetFloat("_Seed", (float)scatter.NextDouble() * 100f);
      mark.Embers.gameObject.SetActive(true);

      // Born is set last: a finite Born is what Update treats as a live mark.
      mark.Born = Time.time;
    }

    /// <summary>
    /// A slot is made the first time one is asked for and reused after that; the char
    /// material, its texture and the disc mesh are shared by every slot.
    /// </summary>
    Slot Make()
    {
      var mark = new Slot();

      // The char borrows the oil slick's decal material, with its own texture and no
      // normal blend.
      if (charMaterial == null)
      {
        var slick = Resources.Load<Material>("Materials/OilSlick");
        if (slick != null)
        {
          charLook ??= CharLook(256);
          charMaterial = new Material(slick) { name = "Scorch" };
          charMaterial.SetTexture("Base_Map", charLook);
          charMaterial.SetFloat("Normal_Blend", 0f);
        }
      }

      // Without the oil slick material there is no char at all, and every use of Char checks for
      // null.
      if (charMaterial != null)
      {
        mark.Char = new GameObject("Scorch", typeof(DecalProjector)).GetComponent<DecalProjector>();
        mark.Char.transform.SetParent(transform);
        mark.Char.material = charMaterial;
        mark.Char.pivot = new Vector3(0f, 0f, 0.8f);
        mark.Char.startAngleFade = 30f;
        mark.Char.endAngleFade = 55f;
        mark.Char.drawDistance = 250f;
      }

      disc ??= Disc(40);
      emberShader ??= Resources.Load<Shader>("Shaders/Scorch");

      var go = new GameObject("Embers", typeof(MeshFilter), typeof(MeshRenderer));
      go.transform.SetParent(transform);
      go.GetComponent<MeshFilter>().sharedMesh = disc;

      var renderer = go.GetComponent<MeshRenderer>();
      // A missing ember shader still yields a material, so EmberMaterial and Embers are never null
      // once a slot exists.
      mark.EmberMaterial = emberShader != null
        ? new Material(emberShader) { name = "Embers" }
        : new Material(Shader.Find("Hidden/InternalErrorShader"));
      renderer.sharedMaterial = mark.EmberMaterial;
      renderer.shadowCastingMode = ShadowCastingMode.Off;
      renderer.receiveShadows = false;

      mark.Embers = go.transform;
      return mark;
    }

    /// <summary>
    /// Fades each mark's char over its last seconds and puts the mark away once it has lasted.
    /// </summary>
    void Update()
    {
      foreach (var mark in slots)
      {
        if (mark == null || float.IsNegativeInfinity(mark.Born))
        {
          continue;
        }

        float age = Time.time - mark.Born;

        if (mark.Char != null)
        {
          // Full until Lasts minus FadesFor, then linear to zero: at age 11.5 of 14 with a 5 s
          // fade the factor is 0.5.
          mark.Char.fadeFactor = Mathf.Clamp01((Lasts - age) / FadesFor);
        }

        if (age >= Lasts)
        {
          if (mark.Char != null)
          {
            mark.Char.gameObject.SetActive(false);
          }

          mark.Embers.gameObject.SetActive(false);
          // Negative infinity marks the slot as idle so the next frames skip it until Leave sets
          // Born again.
          mark.Born = float.NegativeInfinity;
        }
      }
    }

    void OnDestroy()
    {
      if (charMaterial != null)
      {
        Destroy(charMaterial);
      }

      if (charLook != null)
      {
        Destroy(charLook);
      }

      if (disc != null)
      {
        Destroy(disc);
      }

      foreach (var mark in slots)
      {
        if (mark?.EmberMaterial != null)
        {
          Destroy(mark.EmberMaterial);
        }
      }
    }

    /// <summary>
    /// A flat disc of unit radius, fanned out from its centre.
    /// </summary>
    static Mesh Disc(int sides)
    {
      var positions = new Vector3[sides + 1];
      var uv = new Vector2[sides + 1];
      var triangles = new int[sides * 3];

      for (int i = 0; i < sides; i++)
      {
        float angle = i * Mathf.PI * 2f / sides;
        positions[i + 1] = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
        // UV is the rim position itself, running from -1 to 1 rather than 0 to 1.
        uv[i + 1] = new Vector2(positions[i + 1].x, positions[i + 1].z);
        triangles[i * 3] = 0;
        // The last triangle closes back to vertex 1, so the rim has no gap and no duplicate
        // vertex.
        triangles[i * 3 + 1] = i + 1 == sides ? 1 : i + 2;
        triangles[i * 3 + 2] = i + 1;
      }

      var mesh = new Mesh { name = "Scorch disc", vertices = positions, uv = uv, triangles = triangles };
      mesh.RecalculateNormals();
      mesh.RecalculateBounds();
      return mesh;
    }

    /// <summary>The char texture, made once and shared by every slot.</summary>
    static Texture2D CharLook(int size)
    {
      var look = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = "Scorch" };
      look.wrapMode = TextureWrapMode.Clamp;
      look.SetPixels32(CharPixels(size));
      look.Apply(true, true);
      return look;
    }

    /// <summary>
    /// The char as RGBA: a dark, noisy-edged disc whose alpha is how much of the floor it covers.
    /// </summary>
    public static Color32[] CharPixels(int size)
    {
      var pixels = new Color32[size * size];
      for (int y = 0; y < size; y++)
      {
        for (int x = 0; x < size; x++)
        {
          // Pixel coordinates map to -1..1, so the disc's centre is the texture's centre.
          float u = x / (size - 1f) * 2f - 1f;
          float v = y / (size - 1f) * 2f - 1f;
          float distance = Mathf.Sqrt(u * u + v * v);
          float angle = Mathf.Atan2(v, u);

          // Continuous around since cos/sin end up at the same numbers on both sides,
          // so the coarser of the two noises is sampled over the circle rather than a
          // square and does not band where they meet.
          float around = Mathf.PerlinNoise(Mathf.Cos(angle) * 3.1f + 5.7f, Mathf.Sin(angle) * 3.1f + 2.3f);
          // The edge sits between about 0.59 and 0.95 of the half width, so the burn never reaches
          // the texture border.
          float edge = 0.62f + around * 0.30f + 0.06f * (Mathf.PerlinNoise(u * 6f + 1f, v * 6f + 4f) - 0.5f);
          float inside = Mathf.Clamp01(1f - distance / edge);
          // Pixels outside the edge keep the default all-zero colour, fully transparent.
          if (inside <= 0f)
          {
            continue;
          }

          float breakup = 0.75f + 0.25f * Mathf.PerlinNoise(u * 4.3f + 8f, v * 4.3f + 3f);
          float opacity = Mathf.Clamp01(Mathf.Pow(inside, 0.7f) * 1.25f) * breakup;
          float charred = Mathf.Lerp(0.05f, 0.015f, inside);
          // Alpha tops out at 0.92, so even the darkest middle lets a little floor through.
          pixels[y * size + x] = new Color(charred, charred * 0.95f, charred * 0.9f, opacity * 0.92f);
        }
      }
      return pixels;
    }

    sealed class Slot
    {
      public DecalProjector Char;
      public Transform Embers;
      public Material EmberMaterial;
      public float Born = float.NegativeInfinity;
    }
  }
}
