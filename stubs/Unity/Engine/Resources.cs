// Stand-in for Unity: Resources.Load/LoadAll/LoadAsync from the Resources folder the start sets. Assets the start
// registers come first, then loaders registered per type (the UI stand-in registers one for .uxml), then a
// ScriptableObject from its .asset file (its fields as JsonUtility writes them), then TextAsset from any file;
// anything else absent (art, audio, prefabs) is null.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace UnityEngine
{
    public static partial class Resources
    {
        static readonly Dictionary<(string, Type), Object> loaded = new();

        static string Key(string p) => p.Replace('\\', '/').Trim('/');

        public static T Load<T>(string p) where T : Object => Load(p, typeof(T)) as T;
        public static Object Load(string p) => Load(p, typeof(Object));
        public static Object Load(string p, Type t)
        {
            if (string.IsNullOrEmpty(p)) return null;
            string key = Key(p);
            if (loaded.TryGetValue((key, t), out Object cached) && cached) return cached;
            Object asset = Find(key, t);
            if (asset) loaded[(key, t)] = asset;
            return asset ? asset : null;
        }

        static Object Find(string key, Type t)
        {
            if (StandIn.assets.TryGetValue(key, out Object given) && given && t.IsInstanceOfType(given)) return given;
            for (Type k = t; k != null && k != typeof(object); k = k.BaseType) RuntimeHelpers.RunClassConstructor(k.TypeHandle);
            foreach (var (type, load) in StandIn.loaders)
            {
                if (!t.IsAssignableFrom(type) && !type.IsAssignableFrom(t)) continue;
                Object made = load(key);
                if (made && t.IsInstanceOfType(made)) { if (string.IsNullOrEmpty(made.name)) made.name = Path.GetFileName(key); return made; }
            }
            if (typeof(ScriptableObject).IsAssignableFrom(t) && !t.IsAbstract && StandIn.ResourceFile(key, ".asset") is string asset)
            {
                // Its fields are read before Awake and OnEnable, as Unity deserialises an asset before they run.
                var made = (ScriptableObject)Activator.CreateInstance(t, true);
                JsonUtility.FromJsonOverwrite(File.ReadAllText(asset), made);
                made.name = Path.GetFileName(key);
                ScriptableObject.Created(made);
                return made;
            }
            if (t.IsAssignableFrom(typeof(TextAsset)))
            {
                string file = StandIn.ResourceFile(key);
                if (file != null) return new TextAsset(File.ReadAllBytes(file)) { name = Path.GetFileName(key) };
            }
            return null;
        }

        public static T[] LoadAll<T>(string p) where T : Object
        {
            string folder = Key(p);
            var found = new List<T>();
            foreach (var (key, asset) in StandIn.assets)
            {
                if (asset is T t && asset && (folder.Length == 0 || key.StartsWith(folder + "/", StringComparison.Ordinal))) found.Add(t);
            }
            string dir = StandIn.ResourcesFolder == null ? null : Path.Combine(StandIn.ResourcesFolder, folder);
            if (dir != null && Directory.Exists(dir))
            {
                foreach (string file in Directory.GetFiles(dir).OrderBy(f => f, StringComparer.Ordinal))
                {
                    if (file.EndsWith(".meta", StringComparison.Ordinal)) continue;
                    string key = (folder.Length == 0 ? "" : folder + "/") + Path.GetFileNameWithoutExtension(file);
                    if (Load(key, typeof(T)) is T t && !found.Contains(t)) found.Add(t);
                }
            }
            return found.ToArray();
        }

        public static ResourceRequest LoadAsync<T>(string p) where T : Object
        {
            // The request is finished before it is returned, so its asset is ready at once; in
            // Unity a LoadAsync request usually completes on a later frame.
            var request = new ResourceRequest(Load<T>(p));
            request.Finish();
            return request;
        }

        public static void UnloadAsset(Object o)
        {
            // Only the cache entries holding this object are dropped, so a later Load builds a
            // fresh one; Unity frees the asset's loaded data instead.
            foreach (var key in loaded.Where(kv => ReferenceEquals(kv.Value, o)).Select(kv => kv.Key).ToArray()) loaded.Remove(key);
        }
        public static AsyncOperation UnloadUnusedAssets()
        {
            // Completes at once and unloads nothing, unlike Unity, whose operation frees
            // unreferenced assets and finishes later.
            var op = new AsyncOperation();
            op.Finish();
            return op;
        }
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindAll<T>(true).Concat(loaded.Values.OfType<T>()).Distinct().ToArray();
        /// <summary>
        /// Reads from the Resources folder through Load, whereas Unity returns assets built into
        /// the engine itself.
        /// </summary>
        public static T GetBuiltinResource<T>(string p) where T : Object => Load<T>(p);
    }

    public partial class ResourceRequest : AsyncOperation
    {
        readonly Object loadedAsset;
        internal ResourceRequest(Object asset) { loadedAsset = asset; }
        public Object asset => loadedAsset;
    }

    public partial class TextAsset : Object
    {
        readonly byte[] data;
        public TextAsset() : this("") { }
        public TextAsset(string t) { data = Encoding.UTF8.GetBytes(t ?? ""); }
        internal TextAsset(byte[] bytes) { data = bytes; }
        public string text
        {
            get
            {
                int skip = data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF ? 3 : 0;
                return Encoding.UTF8.GetString(data, skip, data.Length - skip);
            }
        }
        public byte[] bytes => (byte[])data.Clone();
        public long dataSize => data.Length;
        public Unity.Collections.NativeArray<T> GetData<T>() where T : struct
        {
            var span = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, T>(data);
            return new Unity.Collections.NativeArray<T>(span.ToArray(), Unity.Collections.Allocator.None);
        }
        public override string ToString() => text;
    }
}
