using IPGames.HTraceAO.Runtime.Globals;
using IPGames.HTraceAO.Runtime.URP.Infrastructure;
using OccaSoftware.MotionBlur.Runtime;
using UnityEngine;
using UnityEngine.Rendering;

namespace Cyviro
{
  /// <summary>
  /// The screen effects that follow the drive: ambient occlusion, a motion blur that rises
  /// with speed and boost, and a colour fringe that rises the same way, each with its own
  /// player preference.
  /// </summary>
  public sealed class ScreenEffects
  {
    public enum Occlusion { Off, On, High }

    /// <summary>The blur's shutter at full speed.</summary>
    public const float TopShutter = 0.045f;

    /// <summary>What boosting adds to the blur's shutter.</summary>
    public const float BoostShutter = 0.015f;
    public const float BlurFrom = 8f;
    public const float FullAt = 0.75f;
    public const int SharpLayer = 13;
    public const float FringeAtSpeed = 0.55f;
    public const float FringeBoost = 0.45f;

    // Occlusion's volume, kept so it can be switched on and off between modes.
    readonly IPGames.HTraceAO.Runtime.URP.Infrastructure.HTraceAOVolume occlusionVolume;
    readonly OccaSoftware.MotionBlur.Runtime.BetterMotionBlur blur;
    Transform sharpened;

    float fringe;
    static int occlusion = -1;
    static int blurring = -1;
    static int hitting = -1;
    static int fringing = -1;

    float sharpenedAt = -10f;

    public ScreenEffects(VolumeProfile profile)
    {
      // The volume and blur are added overriding, so their values here take effect over any
      // profile defaults.
      occlusionVolume = profile.Add<HTraceAOVolume>(true);
      occlusionVolume.InjectionPoint.value = URPInjectionPoint.AfterOpaque;
      occlusionVolume.Intensity.value = 2f;
      occlusionVolume.DirectLightingOcclusion.value = 0.3f;
      occlusionVolume.GTAOResolution.value = GTAOResolutionMode.FullResolution;
      occlusionVolume.GTAOSliceCount.value = 2;
      occlusionVolume.GTAODenoising.value = GTAODenoisingMode.Medium;
      occlusionVolume.GTAOWorldSpaceRadius.value = 1.0f;

      blur = profile.Add<BetterMotionBlur>(true);
      blur.qualityLevel.value = QualityLevel.Medium;
      blur.depthSeparationMode.value = OccaSoftware.MotionBlur.Runtime.Mode.Threshold;
      blur.maskMode.value = OccaSoftware.MotionBlur.Runtime.Mode.Threshold;
      blur.layerMask.value = 1 << SharpLayer;
      blur.preferStrictMasks.value = true;
      blur.shutterSpeed.value = 0f;
      // Runs one zero-speed step so occlusion and blur match the saved preferences before the
      // first frame.
      Update(0f, 0f, false, 0f);
    }

    public static Occlusion AmbientOcclusion
    {
      get
      {
        // The preference is read once and cached in a static; -1 means not yet read, and a stored
        // value outside 0..2 is clamped.
        if (occlusion < 0) occlusion = Mathf.Clamp(Preferences.Number("Cyviro.AmbientOcclusion", (int)Occlusion.Off), 0, 2);
        return (Occlusion)occlusion;
      }
      set
      {
        occlusion = (int)value;
        Preferences.Set("Cyviro.AmbientOcclusion", occlusion);
      }
    }

    /// <remarks>On by default.</remarks>
    public static bool MotionBlur
    {
      get
      {
        // Unlike occlusion, this value is not clamped; any stored number other than 1 reads as
        // off.
        if (blurring < 0) blurring = Preferences.Number("Cyviro.MotionBlur", 1);
        return blurring == 1;
      }
      set
      {
        blurring = value ? 1 : 0;
        Preferences.Set("Cyviro.MotionBlur", blurring);
      }
    }

    /// <summary>The blur's current shutter speed.</summary>
    public float Shutter => blur.shutterSpeed.value;

    public void Update(VehicleActor car, float deltaTime, params Transform[] markers)
    {
      var motor = car.Motor;
      // Without tuning, top speed is 0, so full blur falls back to BlurFrom plus 1.
      Update(motor.Speed, motor.Tuning != null ? motor.Tuning.TopSpeed : 0f, motor.Boosting, deltaTime);

      // A camera that moved or turned further in one step than it could by following
      // the car has cut, and the blur is dropped for that frame.
      var eye = Camera.main != null ? Camera.main.transform : null;
      if (eye != null)
      {
        // This check runs after the eased update, so on a cut it overrides that frame's shutter
        // and mode.
        if ((eye.position - lastEye).sqrMagnitude > JumpMetres * JumpMetres
            || Vector3.Angle(eye.forward, lastLook) > JumpDegrees)
        {
          blur.shutterSpeed.value = 0f;
          blur.mode.value = OccaSoftware.MotionBlur.Runtime.Mode.Disabled;
        }
        lastEye = eye.position;
        lastLook = eye.forward;
      }

      // Re-layering searches the whole car, so it is repeated at most once a second per car unless
      // the car changes.
      if (car.transform == sharpened && Time.unscaledTime - sharpenedAt < 1f)
      {
        return;
      }

      sharpened = car.transform;
      sharpenedAt = Time.unscaledTime;
      KeepSharp(car.transform);
      foreach (var marker in markers)
      {
        if (marker != null)
        {
          KeepSharp(marker);
        }
      }
    }

    /// <summary>
    /// Moves every renderer under the root that carries no collider and is solid by
    /// <see cref="CarOverlay.Solid"/> onto the layer the blur keeps sharp.
    /// </summary>
    public static void KeepSharp(Transform root)
    {
      foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
      {
        // Renderers with a collider are left on their layer, so moving them would not change
        // physics layers.
        if (renderer.gameObject.layer != SharpLayer
            && !renderer.TryGetComponent<Collider>(out var collider)
            && CarOverlay.Solid(renderer))
        {
          renderer.gameObject.layer = SharpLayer;
        }
      }
    }

    public void Update(float speed, float topSpeed, bool boosting, float deltaTime)
    {
      // Off disables the volume as well as setting its mode off.
      var grade = AmbientOcclusion;
      occlusionVolume.Enable.value = grade != Occlusion.Off;
      occlusionVolume.AmbientOcclusionMode.value = grade != Occlusion.Off
        ? AmbientOcclusionMode.GTAO
        : AmbientOcclusionMode.Off;
      // On samples one slice; High samples two, which costs more speed.
      occlusionVolume.GTAOSliceCount.value = grade == Occlusion.High ? 2 : 1;

      // The blur starts at BlurFrom and is at full at FullAt of the top speed.
      float magnitude = Mathf.Abs(speed);
      // With top speed 40, full is at 30, so at 19 the drive is (19-8)/22 = 0.5.
      float drive = Mathf.InverseLerp(BlurFrom, Mathf.Max(topSpeed * FullAt, BlurFrom + 1f), magnitude);

      // Eased towards its target, with the boost adding to it.
      blur.shutterSpeed.value = MotionBlur
        ? Mathf.MoveTowards(blur.shutterSpeed.value, TopShutter * drive + (boosting ? BoostShutter : 0f), deltaTime * 0.06f)
        : 0f;

      // Off entirely, not a zero-length smear.
      blur.mode.value = blur.shutterSpeed.value > 0.0005f
        ? OccaSoftware.MotionBlur.Runtime.Mode.Threshold
        : OccaSoftware.MotionBlur.Runtime.Mode.Disabled;

      // The fringe follows the same drive and is eased the same way.
      fringe = Aberration
        ? Mathf.MoveTowards(fringe, FringeAtSpeed * drive + (boosting ? FringeBoost : 0f), deltaTime * 1.5f)
        : 0f;
      SpeedFringe.Set(fringe);
    }

    public static bool HitEffects
    {
      get
      {
        if (hitting < 0) hitting = Preferences.Number("Cyviro.HitEffects", 1);
        return hitting == 1;
      }
      set
      {
        hitting = value ? 1 : 0;
        Preferences.Set("Cyviro.HitEffects", hitting);
      }
    }

    public static bool Aberration
    {
      get
      {
        if (fringing < 0) fringing = Preferences.Number("Cyviro.Aberration", 1);
        return fringing == 1;
      }
      set
      {
        fringing = value ? 1 : 0;
        Preferences.Set("Cyviro.Aberration", fringing);
      }
    }

    const float JumpMetres = 10f;
    const float JumpDegrees = 30f;
    Vector3 lastEye, lastLook;
  }
}
