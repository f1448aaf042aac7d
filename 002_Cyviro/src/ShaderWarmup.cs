using System;
using System.Collections.Generic;
using System.IO;
using Unity.Jobs;
using UnityEngine;
using UnityEngine.Rendering;

namespace Cyviro
{

// Draws the first frame of a match with the pipeline it needs, instead of setting it up then
public static class ShaderWarmup
{

const string Folder = "Pipelines";
public const string Common = "Common";


// The collections that exist for this machine, found when the run begins
private static readonly List<Part> parts = new List<Part>();
private static readonly List<string> wanted = new List<string>();
private static JobHandle last;
private static bool begun;


/// <summary>
/// Done once every warm-up job chained so far has finished, since each one waits on the one before.
/// </summary>
public static bool Done { get { return last.IsCompleted; }}

public static float Progress
 {
  get
    {
   // Once the chain is complete the counts may lag behind, so a finished run reports exactly 1.
   if(last.IsCompleted)return 1;

   int total = 0;
   int left = 0;
   foreach(Part part in parts)
     if(part.Asked)
       { total += part.Collection.totalGraphicsStateCount;
        left += part.Left;
       }
   // Only parts already asked for count, so a later Need can lower the fraction again; with
   // nothing asked it reads as done.
   return total == 0 ? 1 : 1 - (float)left / total;
  }
}


[RuntimeInitializeOnLoadMethod]
public static void Begin()
 {
  // Runs once per session and never in batch mode.
  if(begun || Application.isBatchMode)return; begun = true;
  // A traced run records every pipeline as it is first drawn, so warming them beforehand would
  // leave the trace empty.
  if(trace != null)return;

  // For example "WindowsPlayer-Direct3D12", so each platform and graphics API keeps its own
  // folder.
  string platform = string.Format("{0}-{1}", Application.platform, SystemInfo.graphicsDeviceType);
  string folder = Path.Combine(Application.streamingAssetsPath, Folder, platform);
  string single = folder + ".graphicsstate";
  if(Directory.Exists(folder))
   { string[] found = Directory.GetFiles(folder, "*.graphicsstate");

 // Sorted, so the log names them one by one and reads just the same from one run to the next
    Array.Sort(found, StringComparer.Ordinal);
    foreach(string path in found)
      Add(Path.GetFileNameWithoutExtension(path), path);
   }
  else if(File.Exists(single))Add(Common, single);
  // With no collection for this machine there is nothing to warm, and no misses are saved.
  if(parts.Count == 0)return;

  // Common is warmed before any look, so its pipelines start first.
  Warm(Find(Common));
  foreach(string look in wanted)Warm(Find(look));
  wanted.Clear();

  // Misses are only saved in debug builds that have one collection, which is then the Common one
  // from the single file.
  if(Tracks)Application.quitting += SaveMisses;
 }


// A look's pipelines. Asked for before Begin, the name is remembered and Begin warms it; a name that
// is not one of the collections warms nothing
public static void Need(string look)
 {
  if(look == null)return;

  // Duplicates are dropped here, and Warm ignores repeats through Asked anyway.
  if(!begun){ if(!wanted.Contains(look))wanted.Add(look); return; }
  Warm(Find(look));
 }


// Waits until every warm-up asked for so far is done
public static void Finish() { last.Complete(); }


sealed class Part
{
 public readonly string Name;
 public readonly GraphicsStateCollection Collection;
 public bool Asked;

 public Part(string name, GraphicsStateCollection collection) { Name = name; Collection = collection; }

 /// <summary>
 /// Never below zero, even if more warm-ups complete than the collection counts.
 /// </summary>
 public int Left { get { return Mathf.Max(0, Collection.totalGraphicsStateCount - Collection.completedWarmupCount); }}
}


/// <summary>
/// Also decides whether WarmUp records cache misses, so only these runs have misses to save.
/// </summary>
static bool Tracks { get { return Debug.isDebugBuild && parts.Count == 1; }}


static void Add(string name, string path)
 {
  var collection = new GraphicsStateCollection(path);

 // A collection only describes the platform it was made on, and a part that asks for nothing is no part
  if(collection.graphicsDeviceType != SystemInfo.graphicsDeviceType
  || collection.runtimePlatform   != Application.platform
  || collection.totalGraphicsStateCount == 0)return;

  parts.Add(new Part(name, collection));
 }

static Part Find(string name) { return parts.Find(part => string.Equals(part.Name, name, StringComparison.Ordinal)); }


static void Warm(Part part)
 {
  if(part == null || part.Asked)return;
  part.Asked = true;

  // The part is marked asked first, so a collection with nothing left is never tried again.
  int count = part.Left; if(count == 0)return;

  // Each warm-up waits on the previous one, so `last` completing means all of them have.
  last = part.Collection.WarmUp(last, Tracks);
  Debug.Log(string.Format("[Cyviro] Warming up {0} pipelines of {1} shader variants ({2}, {3:0.0} s into the run).",
                          count, part.Collection.variantCount, part.Name, Time.realtimeSinceStartup));
 }


// Trace -----------------------------------------------------------------------------------------------


static GraphicsStateCollection trace;
static string tracePath;

// Records the pipeline every shader variant was drawn with, over the run given by the launch options
[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
static void Trace()
 {
  LaunchOptions label = LaunchOptions.Current;
  if(!label.Has("-tracepso"))return;

  string file = label.Value("-tracepso");
  // A value that starts with "-" is the next option, not a file name, so the default path is used.
  tracePath = file != null && !file.StartsWith("-") ? file : Path.Combine(Application.persistentDataPath, "pipelines-trace.graphicsstate");

  trace = new GraphicsStateCollection();
  if(!trace.BeginTrace())
   { Debug.LogWarning("[Cyviro] Pipelines cannot be traced in this run.");
    // Left null, so Begin warms as usual and SaveTrace does nothing.
    trace = null; return;
   }
  Application.quitting += SaveTrace;

  float seconds;
  // Without a positive -tracefor the trace runs until the player quits.
  if(!label.TryFloat("-tracefor", out seconds) || seconds <= 0)return;
  var automated = new GameObject("Pipeline trace") { hideFlags = HideFlags.HideAndDontSave }; UnityEngine.Object.DontDestroyOnLoad(automated);
  automated.AddComponent<QuitAfter>().Seconds = seconds;
 }

sealed class QuitAfter : MonoBehaviour
{
 public float Seconds;
 /// <summary>
 /// Counted from the start of the run rather than from when the component was added.
 /// </summary>
 void Update() { if(Time.realtimeSinceStartup >= Seconds)Application.Quit(); }
}


static void SaveTrace()
 {
  if(trace == null)return;
  trace.EndTrace();
  Keep(trace, tracePath);
  trace = null;
 }


// The pipelines this session had to prepare while running: what the build names is missing
static void SaveMisses()
 {
  Part common = Find(Common);
  // Misses are only read from the Common part.
  var missed = common == null ? null : common.Collection.cacheMissCollection;
  if(missed == null || missed.totalGraphicsStateCount == 0)return;

  Keep(missed, Path.Combine(Application.persistentDataPath, "pipelines-missed.graphicsstate"));
 }


static void Keep(GraphicsStateCollection collection, string path)
 {
  // An existing file is merged rather than overwritten, so traces from several runs add up.
  if(File.Exists(path))
   { var before = new GraphicsStateCollection(path);
    before.Append(collection);
    collection = before;
   }

  if(collection.SaveToFile(path))Debug.Log(string.Format("[Cyviro] {0} pipelines of {1} shader variants kept in {2}.",
                                                         collection.totalGraphicsStateCount, collection.variantCount, path));
  else Debug.LogWarning("[Cyviro] The pipelines could not be kept in " + path + ".");
 }
}

}
