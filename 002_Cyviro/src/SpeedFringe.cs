using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.RenderGraphModule.Util;
using UnityEngine.Rendering.Universal;

namespace Cyviro
{

// Splits the colours away from the middle of the screen by a strength that whoever watches the speed
// sets each frame

public static class SpeedFringe
{
 /// <summary>
 /// Below Least nothing is drawn; a value older than Stale seconds is ignored.
 /// </summary>
 const float Least = 0.01f, Stale = 0.25f;

 /// <summary>
 /// Starting at -10 means Strength reads 0 until the first Set.
 /// </summary>
 static float strength = 0f, givenAt = -10f;


// Given a value between 0 and 1 each frame, by whoever is watching the speed, and fringed next time
public static void Set(float value)
 { strength  = Mathf.Clamp01(value);
  givenAt   = Time.unscaledTime;

  // The pass is hooked on first real use, so a game that never speeds up loads no shader.
  if(strength > Least)Hook();
 }


// Nothing while the camera stops being given anything, because a fringe nobody turns off is worse
// than a screen that does not have one

public static float Strength
 {
  // Unscaled time, so pausing or slow motion doesn't change the Stale window.
  get { return Time.unscaledTime - givenAt <= Stale && GraphicsLayers.On(GraphicsLayers.Layer.SpeedFringe) ? strength : 0f; }
 }


static Material material;
static Pass pass;
static readonly int StrengthId = Shader.PropertyToID("_Fringe");


static void Hook()
 {
  if(pass != null)return;

  Shader shader = Resources.Load<Shader>("Shaders/SpeedFringe");
  // With no shader, pass stays null and each later Set simply tries again.
  if(shader == null || !shader.isSupported)return;

  material = new Material(shader){ name = "Speed fringe", hideFlags = HideFlags.DontSave };
  pass     = new Pass{ Material = material };

  RenderPipelineManager.beginCameraRendering += OnCamera;
 }


 // Only the main game camera: a world camera stacked over it would fringe the same pixels twice
static void OnCamera(ScriptableRenderContext context, Camera camera)
 {
  // Camera.main is looked up again on every camera of every frame.
  if(camera != Camera.main || camera.cameraType != CameraType.Game)return;

  float amount = Strength;
  if(amount <= Least)return;

  material.SetFloat(StrengthId, amount);

  UniversalAdditionalCameraData data = camera.GetUniversalAdditionalCameraData();
  data.scriptableRenderer.EnqueuePass(pass);
 }


 // Samples one colour target and writes another, because a render graph cannot read and write the same
sealed class Pass : ScriptableRenderPass
 {
  public Material Material;

  public Pass()
   { renderPassEvent          = RenderPassEvent.AfterRenderingPostProcessing - 1;
    // Makes sure there is an intermediate colour texture, since the back buffer cannot be sampled.
    requiresIntermediateTexture = true;
   }

  public override void RecordRenderGraph(RenderGraph graph, ContextContainer frame)
   { var data = frame.Get<UniversalResourceData>();
    if(data.isActiveTargetBackBuffer)return;   // The back buffer cannot be read from

    TextureHandle source = data.activeColorTexture;
    TextureDesc   shape  = graph.GetTextureDesc(source);
    shape.name = "Speed fringe";
    // Every pixel is overwritten by the blit, so clearing first would be wasted work.
    shape.clearBuffer = false;

    TextureHandle output = graph.CreateTexture(shape);
    RenderGraphUtils.AddBlitPass(graph, new RenderGraphUtils.BlitMaterialParameters(source, output, Material, 0), "Speed fringe");
    data.cameraColor = output;                 // Everything after this reads the fringed picture
   }
 }
}

}
