// Stand-in for Unity's render graph (UnityEngine.Rendering.RenderGraphModule and .Util): a graph
// keeps the passes added to it, their names, the textures they use and their render functions;
// textures are handles to kept descriptions. Nothing executes a pass: nothing is rendered.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering.RenderGraphModule
{
    public partial class RenderGraph
    {
        internal readonly List<Pass> passes = new List<Pass>();
        readonly List<TextureDesc> textures = new List<TextureDesc>();

        /// <summary>One added pass: its name, the textures it reads or writes, its render function.</summary>
        internal sealed class Pass : IUnsafeRenderGraphBuilder, IRasterRenderGraphBuilder, IComputeRenderGraphBuilder
        {
            readonly RenderGraph graph;
            public readonly string Name;
            public readonly object Data;
            public readonly List<(TextureHandle Texture, AccessFlags Access)> Uses = new List<(TextureHandle, AccessFlags)>();
            public Delegate Render;
            public bool Cullable = true, GlobalState;

            public Pass(RenderGraph g, string name, object data) { graph = g; Name = name; Data = data; }
            public void Dispose() {}
            public void UseTexture(in TextureHandle t, AccessFlags f = AccessFlags.Read) => Uses.Add((t, f));
            public void AllowPassCulling(bool v) => Cullable = v;
            public void AllowGlobalStateModification(bool v) => GlobalState = v;
            public void SetGlobalTextureAfterPass(in TextureHandle t, int id) => Uses.Add((t, AccessFlags.Write));
            public void UseGlobalTexture(int id, AccessFlags f = AccessFlags.Read) {}
            public void UseAllGlobalTextures(bool v) {}
            public TextureHandle CreateTransientTexture(in TextureDesc d) => graph.CreateTexture(d);
            public void SetRenderAttachment(TextureHandle t, int index, AccessFlags f = AccessFlags.Write) => Uses.Add((t, f));
            public void SetRenderAttachmentDepth(TextureHandle t, AccessFlags f = AccessFlags.Write) => Uses.Add((t, f));
            public void SetRenderFunc<PassData>(BaseRenderFunc<PassData, RasterGraphContext> f) where PassData : class, new() => Render = f;
            public void SetRenderFunc<PassData>(BaseRenderFunc<PassData, UnsafeGraphContext> f) where PassData : class, new() => Render = f;
            public void SetRenderFunc<PassData>(BaseRenderFunc<PassData, ComputeGraphContext> f) where PassData : class, new() => Render = f;
        }

        Pass Add<PassData>(string name, out PassData data) where PassData : class, new()
        {
            data = new PassData();
            var pass = new Pass(this, name, data);
            passes.Add(pass);
            return pass;
        }

        public IUnsafeRenderGraphBuilder AddUnsafePass<PassData>(string name, out PassData data) where PassData : class, new() => Add(name, out data);
        public IRasterRenderGraphBuilder AddRasterRenderPass<PassData>(string name, out PassData data) where PassData : class, new() => Add(name, out data);
        public IComputeRenderGraphBuilder AddComputePass<PassData>(string name, out PassData data) where PassData : class, new() => Add(name, out data);

        public TextureHandle CreateTexture(TextureDesc d)
        {
            textures.Add(d);
            return new TextureHandle(textures.Count);
        }

        public TextureHandle CreateTexture(TextureHandle t) => CreateTexture(GetTextureDesc(t));
        public TextureDesc GetTextureDesc(TextureHandle t) => t.IsValid() && t.id <= textures.Count ? textures[t.id - 1] : default;
        public TextureHandle ImportTexture(UnityEngine.Rendering.RTHandle h) => CreateTexture(new TextureDesc(h?.descriptor.width ?? 0, h?.descriptor.height ?? 0) { name = h?.name });
        /// <summary>
        /// The identifier is ignored. The imported texture gets the screen's width and height and
        /// the name "Backbuffer", and a new handle is made on each call.
        /// </summary>
        public TextureHandle ImportBackbuffer(UnityEngine.Rendering.RenderTargetIdentifier r) => CreateTexture(new TextureDesc(Screen.width, Screen.height) { name = "Backbuffer" });

        public IBaseRenderGraphBuilder AddBlitPass(UnityEngine.Rendering.RenderGraphModule.Util.RenderGraphUtils.BlitMaterialParameters p, string passName = "", bool returnBuilder = false)
        {
            var pass = Add(passName, out object _);
            pass.UseTexture(p.source);
            pass.SetRenderAttachment(p.destination, 0);
            return returnBuilder ? pass : null;
        }

        public IBaseRenderGraphBuilder AddCopyPass(TextureHandle s, TextureHandle d, string passName = "", bool returnBuilder = false)
        {
            var pass = Add(passName, out object _);
            pass.UseTexture(s);
            pass.SetRenderAttachment(d, 0);
            return returnBuilder ? pass : null;
        }
    }

    public partial struct TextureHandle
    {
        internal readonly int id;
        internal TextureHandle(int id) { this.id = id; }
        public bool IsValid() => id > 0;
        public static TextureHandle nullHandle => default;
        /// <summary>
        /// Both this conversion and the one to Texture always give null here. In Unity a handle
        /// resolves to the graph's actual resource while the graph executes.
        /// </summary>
        public static implicit operator UnityEngine.Rendering.RTHandle(TextureHandle h) => null;
        public static implicit operator UnityEngine.Rendering.RenderTargetIdentifier(TextureHandle h) => new UnityEngine.Rendering.RenderTargetIdentifier(h.id);
        public static implicit operator UnityEngine.Texture(TextureHandle h) => null;
    }

    public partial struct BufferHandle
    {
    }

    public partial struct TextureDesc
    {
        public TextureDesc(int w, int h, bool dynamicResolution = false, bool xrReady = false) : this() { width = w; height = h; slices = 1; msaaSamples_ = 1; }
        public TextureDesc(UnityEngine.RenderTextureDescriptor d) : this(d.width, d.height) {}
        public int width, height, slices, msaaSamples_;
        public UnityEngine.Experimental.Rendering.GraphicsFormat format { get; set; }
        public string name; public UnityEngine.FilterMode filterMode; public UnityEngine.TextureWrapMode wrapMode; public bool clearBuffer; public UnityEngine.Color clearColor; public bool enableRandomWrite; public bool useMipMap; public UnityEngine.Rendering.TextureDimension dimension; public DepthBits depthBufferBits;
    }

    public partial interface IBaseRenderGraphBuilder : IDisposable
    {
        void UseTexture(in TextureHandle t, AccessFlags f = AccessFlags.Read); void AllowPassCulling(bool v); void AllowGlobalStateModification(bool v); void SetGlobalTextureAfterPass(in TextureHandle t, int id); void UseGlobalTexture(int id, AccessFlags f = AccessFlags.Read); void UseAllGlobalTextures(bool v); TextureHandle CreateTransientTexture(in TextureDesc d);
    }

    public partial interface IRasterRenderGraphBuilder : IBaseRenderGraphBuilder
    {
        void SetRenderAttachment(TextureHandle t, int index, AccessFlags f = AccessFlags.Write); void SetRenderAttachmentDepth(TextureHandle t, AccessFlags f = AccessFlags.Write); void SetRenderFunc<PassData>(BaseRenderFunc<PassData, RasterGraphContext> f) where PassData : class, new();
    }

    public partial interface IUnsafeRenderGraphBuilder : IBaseRenderGraphBuilder
    {
        void SetRenderFunc<PassData>(BaseRenderFunc<PassData, UnsafeGraphContext> f) where PassData : class, new();
    }

    public partial interface IComputeRenderGraphBuilder : IBaseRenderGraphBuilder
    {
        void SetRenderFunc<PassData>(BaseRenderFunc<PassData, ComputeGraphContext> f) where PassData : class, new();
    }

    public partial class RasterGraphContext
    {
        public RasterCommandBuffer cmd;
    }

    public partial class RasterCommandBuffer
    {
    }

    public partial class UnsafeCommandBuffer
    {
        internal readonly UnityEngine.Rendering.CommandBuffer native = new UnityEngine.Rendering.CommandBuffer();
    }

    public partial class UnsafeGraphContext
    {
        public UnsafeCommandBuffer cmd;
    }

    public partial class ComputeGraphContext
    {
    }

    public delegate void BaseRenderFunc<PassData, ContextType>(PassData data, ContextType renderGraphContext);

    [Flags]
    public enum AccessFlags
    {
        None = 0, Read = 1, Write = 2, ReadWrite = 3, Discard = 4, WriteAll = 6,
    }

    public enum DepthBits
    {
        None = 0, Depth8 = 8, Depth16 = 16, Depth24 = 24, Depth32 = 32,
    }
}

namespace UnityEngine.Rendering.RenderGraphModule.Util
{
    public static partial class RenderGraphUtils
    {
        public static void AddBlitPass(RenderGraph g, BlitMaterialParameters p, string passName = "") => g?.AddBlitPass(p, passName);
        public static void AddCopyPass(RenderGraph g, TextureHandle s, TextureHandle d, string passName = "") => g?.AddCopyPass(s, d, passName);

        public partial struct BlitMaterialParameters
        {
            public BlitMaterialParameters(TextureHandle s, TextureHandle d, UnityEngine.Material m, int p) { source = s; destination = d; material = m; shaderPass = p; }
            public TextureHandle source, destination;
            public UnityEngine.Material material;
            public int shaderPass;
        }
    }
}
