// Stand-in for the parts of SharpDX that the server's window (003) calls and no registry serves in
// a usable form: Direct3D 11, DXGI, the D3D compiler and SharpDX.Windows. It draws nothing. The
// window is a real WinForms form, buffers map to real memory, shader files are read and checked
// for their entry point, textures must exist, and Present with vsync waits one 60 Hz frame. The
// served SharpDX core and SharpDX.Mathematics stay real (vectors, matrices, colours, viewports).
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using SharpDX.Direct3D;
using SharpDX.DXGI;
using SharpDX.Mathematics.Interop;

namespace SharpDX.Direct3D11
{
	public enum DeviceCreationFlags { None }
	public enum ResourceUsage { Default, Immutable, Dynamic, Staging }
	[Flags] public enum BindFlags { None = 0, VertexBuffer = 1, IndexBuffer = 2, ConstantBuffer = 4, DepthStencil = 64 }
	[Flags] public enum CpuAccessFlags { None = 0, Write = 0x10000, Read = 0x20000 }
	[Flags] public enum ResourceOptionFlags { None = 0 }
	public enum DepthStencilViewDimension { Unknown, Texture2D = 3 }
	public enum DepthWriteMask { Zero, All }
	public enum Comparison { Never = 1, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
	public enum StencilOperation { Keep = 1, Zero, Replace, IncrementAndClamp, DecrementAndClamp, Invert, Increment, Decrement }
	public enum CullMode { None = 1, Front, Back }
	public enum FillMode { Wireframe = 2, Solid }
	public enum BlendOption { Zero = 1, One, SourceColor, InverseSourceColor, SourceAlpha, InverseSourceAlpha }
	public enum BlendOperation { Add = 1, Subtract }
	[Flags] public enum ColorWriteMaskFlags { All = 15 }
	[Flags] public enum DepthStencilClearFlags { Depth = 1, Stencil = 2 }
	public enum MapMode { Read = 1, Write, ReadWrite, WriteDiscard, WriteNoOverwrite }
	[Flags] public enum MapFlags { None = 0 }
	public enum Filter { MinMagMipLinear = 0x15 }
	public enum TextureAddressMode { Wrap = 1, Mirror, Clamp, Border }
	public enum InputClassification { PerVertexData, PerInstanceData }

	public struct BufferDescription
	{
		public int SizeInBytes;
		public ResourceUsage Usage;
		public BindFlags BindFlags;
		public CpuAccessFlags CpuAccessFlags;
		public ResourceOptionFlags OptionFlags;
		public int StructureByteStride;
	}

	public struct Texture2DDescription
	{
		public int Width, Height, MipLevels, ArraySize;
		public Format Format;
		public SampleDescription SampleDescription;
		public ResourceUsage Usage;
		public BindFlags BindFlags;
		public CpuAccessFlags CpuAccessFlags;
		public ResourceOptionFlags OptionFlags;
	}

	public struct DepthStencilViewDescription
	{
		public Format Format;
		public DepthStencilViewDimension Dimension;
	}

	public struct DepthStencilOperationDescription
	{
		public StencilOperation FailOperation, DepthFailOperation, PassOperation;
		public Comparison Comparison;
	}

	public struct DepthStencilStateDescription
	{
		public bool IsDepthEnabled, IsStencilEnabled;
		public DepthWriteMask DepthWriteMask;
		public Comparison DepthComparison;
		public byte StencilReadMask, StencilWriteMask;
		public DepthStencilOperationDescription FrontFace, BackFace;
	}

	public struct RasterizerStateDescription
	{
		public bool IsAntialiasedLineEnabled, IsDepthClipEnabled, IsFrontCounterClockwise, IsMultisampleEnabled, IsScissorEnabled;
		public CullMode CullMode;
		public FillMode FillMode;
		public int DepthBias;
		public float DepthBiasClamp, SlopeScaledDepthBias;
	}

	public struct RenderTargetBlendDescription
	{
		public bool IsBlendEnabled;
		public BlendOption SourceBlend, DestinationBlend, SourceAlphaBlend, DestinationAlphaBlend;
		public BlendOperation BlendOperation, AlphaBlendOperation;
		public ColorWriteMaskFlags RenderTargetWriteMask;
	}

	public class BlendStateDescription
	{
		public readonly RenderTargetBlendDescription[] RenderTarget = new RenderTargetBlendDescription[8];
	}

	public struct SamplerStateDescription
	{
		public Filter Filter;
		public TextureAddressMode AddressU, AddressV, AddressW;
		public int MaximumAnisotropy;
		public Comparison ComparisonFunction;
		public RawColor4 BorderColor;
		public float MipLodBias, MinimumLod, MaximumLod;
	}

	public struct InputElement
	{
		public const int AppendAligned = -1;

		public InputElement(string name, int index, Format format, int offset, int slot)
			: this(name, index, format, offset, slot, InputClassification.PerVertexData, 0) { }

		public InputElement(string name, int index, Format format, int offset, int slot, InputClassification classification, int stepRate)
		{
			SemanticName = name;
			SemanticIndex = index;
			Format = format;
			AlignedByteOffset = offset;
			Slot = slot;
			Classification = classification;
			InstanceDataStepRate = stepRate;
		}

		public string SemanticName;
		public int SemanticIndex, AlignedByteOffset, Slot, InstanceDataStepRate;
		public Format Format;
		public InputClassification Classification;
	}

	public struct VertexBufferBinding
	{
		public VertexBufferBinding(Buffer buffer, int stride, int offset)
		{
			Buffer = buffer;
			Stride = stride;
			Offset = offset;
		}

		public Buffer Buffer;
		public int Stride, Offset;
	}

	/// <summary>A device object that holds nothing but can be disposed.</summary>
	public abstract class DeviceChild : IDisposable
	{
		public bool IsDisposed { get; private set; }

		public virtual void Dispose() => IsDisposed = true;
	}

	public class Resource : DeviceChild
	{
		/// <summary>
		/// Returns a fresh object of type T unrelated to the swap chain, while SharpDX hands back
		/// the swap chain's buffer at that index.
		/// </summary>
		public static T FromSwapChain<T>(SwapChain swapChain, int index) where T : Resource, new() => new T();
	}

	/// <summary>A buffer backed by real unmanaged memory of its size, which mapping hands out.</summary>
	public class Buffer : Resource
	{
		public Buffer(Device device, BufferDescription description)
		{
			Description = description;
			// Allocates at least one byte of process memory for the buffer, where SharpDX creates
			// a Direct3D buffer. Only Dispose frees this memory.
			Memory = Marshal.AllocHGlobal(Math.Max(1, description.SizeInBytes));
		}

		public BufferDescription Description { get; }

		internal IntPtr Memory { get; private set; }

		public static Buffer Create<T>(Device device, T[] data, BufferDescription description) where T : struct
		{
			var buffer = new Buffer(device, description);
			if (data.Length > 0)
				Utilities.Write(buffer.Memory, data, 0, Math.Min(data.Length, description.SizeInBytes / Math.Max(1, Utilities.SizeOf<T>())));
			return buffer;
		}

		public override void Dispose()
		{
			if (Memory != IntPtr.Zero)
				Marshal.FreeHGlobal(Memory);
			Memory = IntPtr.Zero;
			base.Dispose();
		}
	}

	public class Texture2D : Resource
	{
		public Texture2D() { }

		public Texture2D(Device device, Texture2DDescription description) => Description = description;

		public Texture2DDescription Description { get; }
	}

	public class RenderTargetView : DeviceChild
	{
		public RenderTargetView(Device device, Resource resource) { }
	}

	public class DepthStencilView : DeviceChild
	{
		public DepthStencilView(Device device, Resource resource, DepthStencilViewDescription description) { }
	}

	public class DepthStencilState : DeviceChild
	{
		public DepthStencilState(Device device, DepthStencilStateDescription description) { }
	}

	public class RasterizerState : DeviceChild
	{
		public RasterizerState(Device device, RasterizerStateDescription description) { }
	}

	public class BlendState : DeviceChild
	{
		public BlendState(Device device, BlendStateDescription description) { }
	}

	public class SamplerState : DeviceChild
	{
		public SamplerState(Device device, SamplerStateDescription description) { }
	}

	public class VertexShader : DeviceChild
	{
		public VertexShader(Device device, D3DCompiler.CompilationResult bytecode) { }
	}

	public class PixelShader : DeviceChild
	{
		public PixelShader(Device device, D3DCompiler.CompilationResult bytecode) { }
	}

	public class InputLayout : DeviceChild
	{
		public InputLayout(Device device, D3DCompiler.CompilationResult bytecode, InputElement[] elements) { }
	}

	public class ShaderResourceView : DeviceChild
	{
		/// <summary>Fails as the real one does when the texture file cannot be opened.</summary>
		public static ShaderResourceView FromFile(Device device, string fileName)
		{
			using (File.OpenRead(fileName)) { }
			return new ShaderResourceView();
		}
	}

	public class Device : DeviceChild
	{
		/// <summary>
		/// Always reports Level_10_0, whereas the real device reports the level it was created
		/// with.
		/// </summary>
		public FeatureLevel FeatureLevel { get; } = FeatureLevel.Level_10_0;

		public DeviceContext ImmediateContext { get; } = new DeviceContext();

		public static void CreateWithSwapChain(DriverType driverType, DeviceCreationFlags flags, SwapChainDescription description, out Device device, out SwapChain swapChain)
		{
			// Driver type and creation flags are ignored here, while SharpDX passes them to
			// Direct3D when it creates the device.
			device = new Device();
			swapChain = new SwapChain(description);
		}
	}

	public class DeviceContext : DeviceChild
	{
		public InputAssemblerStage InputAssembler { get; } = new InputAssemblerStage();
		public OutputMergerStage OutputMerger { get; } = new OutputMergerStage();
		public RasterizerStage Rasterizer { get; } = new RasterizerStage();
		public ShaderStage VertexShader { get; } = new ShaderStage();
		public ShaderStage PixelShader { get; } = new ShaderStage();

		/// <summary>
		/// Clear and draw calls here do nothing, whereas the real context issues them to the GPU.
		/// </summary>
		public void ClearRenderTargetView(RenderTargetView view, RawColor4 colour) { }

		public void ClearDepthStencilView(DepthStencilView view, DepthStencilClearFlags flags, float depth, byte stencil) { }

		/// <summary>
		/// Only buffers can be mapped in this stub, because the cast throws for any other resource,
		/// while SharpDX also maps textures. Mode and flags are ignored.
		/// </summary>
		public DataBox MapSubresource(Resource resource, int subresource, MapMode mode, MapFlags flags) =>
			new DataBox(((Buffer)resource).Memory);

		public void UnmapSubresource(Resource resource, int subresource) { }

		public void DrawIndexed(int indexCount, int startIndex, int baseVertex) { }

		public void DrawInstanced(int vertexCount, int instanceCount, int startVertex, int startInstance) { }
	}

	public class InputAssemblerStage
	{
		public InputLayout InputLayout { get; set; }
		public PrimitiveTopology PrimitiveTopology { get; set; }

		public void SetVertexBuffers(int slot, params VertexBufferBinding[] bindings) { }

		public void SetIndexBuffer(Buffer buffer, Format format, int offset) { }
	}

	public class OutputMergerStage
	{
		public BlendState BlendState { get; set; }
		public DepthStencilState DepthStencilState { get; set; }

		public void SetTargets(RenderTargetView target) { }

		public void SetTargets(DepthStencilView depth, RenderTargetView target) { }
	}

	public class RasterizerStage
	{
		public RasterizerState State { get; set; }

		public void SetViewport(RawViewportF viewport) { }
	}

	public class ShaderStage
	{
		public void Set(DeviceChild shader) { }

		public void SetConstantBuffer(int slot, Buffer buffer) { }

		public void SetShaderResource(int slot, ShaderResourceView view) { }

		public void SetSampler(int slot, SamplerState sampler) { }
	}
}

namespace SharpDX.DXGI
{
	public enum Format { Unknown, R32G32B32_Float = 6, R32G32_Float = 16, R8G8B8A8_UNorm = 28, R32_UInt = 42, D24_UNorm_S8_UInt = 45 }
	[Flags] public enum DisplayModeEnumerationFlags { Interlaced = 1, Scaling = 2 }
	[Flags] public enum Usage { RenderTargetOutput = 32 }
	[Flags] public enum SwapChainFlags { None = 0, AllowModeSwitch = 2 }
	public enum SwapEffect { Discard, Sequential }
	[Flags] public enum PresentFlags { None = 0 }

	public struct Rational
	{
		public Rational(int numerator, int denominator)
		{
			Numerator = numerator;
			Denominator = denominator;
		}

		public int Numerator, Denominator;
	}

	public struct SampleDescription
	{
		public SampleDescription(int count, int quality)
		{
			Count = count;
			Quality = quality;
		}

		public int Count, Quality;
	}

	public struct ModeDescription
	{
		public ModeDescription(int width, int height, Rational refreshRate, Format format)
		{
			Width = width;
			Height = height;
			RefreshRate = refreshRate;
			Format = format;
		}

		public int Width, Height;
		public Rational RefreshRate;
		public Format Format;
	}

	public struct SwapChainDescription
	{
		public int BufferCount;
		public Usage Usage;
		public IntPtr OutputHandle;
		public bool IsWindowed;
		public ModeDescription ModeDescription;
		public SampleDescription SampleDescription;
		public SwapChainFlags Flags;
		public SwapEffect SwapEffect;
	}

	public struct AdapterDescription
	{
		public string Description;
		public long DedicatedVideoMemory, DedicatedSystemMemory, SharedSystemMemory;
	}

	public class Factory : IDisposable
	{
		/// <summary>
		/// Any index gives a new adapter here, while SharpDX throws when the index is past the last
		/// adapter.
		/// </summary>
		public Adapter GetAdapter(int index) => new Adapter();

		public void Dispose() { }
	}

	/// <summary>One adapter with one output that offers the primary screen's mode at 60 Hz.</summary>
	public class Adapter : IDisposable
	{
		public Output[] Outputs { get; } = { new Output() };

		public AdapterDescription Description { get; } = new AdapterDescription { Description = "Direct3D stand-in" };

		public void Dispose() { }
	}

	public class Output : IDisposable
	{
		/// <summary>
		/// Gives one mode at the primary screen's size and 60 Hz whatever the flags, where the real
		/// output lists every mode it supports for the format.
		/// </summary>
		public ModeDescription[] GetDisplayModeList(Format format, DisplayModeEnumerationFlags flags) =>
			new[] { new ModeDescription(Screen.PrimaryScreen.Bounds.Width, Screen.PrimaryScreen.Bounds.Height, new Rational(60, 1), format) };

		public void Dispose() { }
	}

	public class SwapChain : IDisposable
	{
		public SwapChain(SwapChainDescription description) => Description = description;

		public SwapChainDescription Description { get; private set; }

		/// <summary>With a sync interval, waits one 60 Hz frame as a vsynced present does.</summary>
		public void Present(int syncInterval, PresentFlags flags)
		{
			if (syncInterval > 0)
				Thread.Sleep(16 * syncInterval);
		}

		/// <summary>
		/// Records only the new width and height. Buffer count, format and flags are ignored,
		/// unlike DXGI, which reallocates the buffers with them.
		/// </summary>
		public void ResizeBuffers(int count, int width, int height, Format format, SwapChainFlags flags)
		{
			SwapChainDescription description = Description;
			description.ModeDescription.Width = width;
			description.ModeDescription.Height = height;
			Description = description;
		}

		public void Dispose() { }
	}
}

namespace SharpDX.D3DCompiler
{
	[Flags] public enum ShaderFlags { None = 0, EnableStrictness = 2048, OptimizationLevel3 = 32768, WarningsAreErrors = 262144 }

	public class CompilationResult : IDisposable
	{
		internal CompilationResult(string source) => Source = source;

		public string Source { get; }

		public void Dispose() { }
	}

	public static class ShaderBytecode
	{
		/// <summary>Reads the shader and fails, as compiling would, when the entry point is not in it.</summary>
		public static CompilationResult CompileFromFile(string fileName, string entryPoint, string profile, ShaderFlags flags)
		{
			string source = File.ReadAllText(fileName);
			if (!System.Text.RegularExpressions.Regex.IsMatch(source, @"\b" + entryPoint + @"\s*\("))
				throw new CompilationException(fileName + ": entry point " + entryPoint + " not found for " + profile);
			return new CompilationResult(source);
		}
	}

	public class CompilationException : Exception
	{
		public CompilationException(string message) : base(message) { }
	}
}

namespace SharpDX.Windows
{
	public delegate void RenderCallback();

	/// <summary>A WinForms window that raises UserResized when its client size changes.</summary>
	public class RenderForm : Form
	{
		public RenderForm(string text) => Text = text;

		public event EventHandler<EventArgs> UserResized;

		/// <summary>
		/// Raised on every client size change, including each step of a drag, while SharpDX's
		/// RenderForm raises it once a user resize ends.
		/// </summary>
		protected override void OnClientSizeChanged(EventArgs e)
		{
			base.OnClientSizeChanged(e);
			UserResized?.Invoke(this, e);
		}
	}

	public static class RenderLoop
	{
		/// <summary>Calls the frame callback while the form is open, processing its messages between frames.</summary>
		public static void Run(Control form, RenderCallback renderCallback)
		{
			bool closed = false;
			form.Disposed += (o, e) => closed = true;
			if (form is Form window)
				window.FormClosed += (o, e) => closed = true;
			while (!closed && !form.IsDisposed)
			{
				Application.DoEvents();
				if (closed || form.IsDisposed)
					break;
				renderCallback();
			}
		}
	}
}
