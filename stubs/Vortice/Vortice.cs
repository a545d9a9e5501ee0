// Stand-in for the Vortice.Windows packages (Direct3D 11, DXGI, D3DCompiler, Mathematics; served for
// net8+ only): the members GpuStressTest calls. There is no video adapter here: the DXGI factory
// enumerates none, so the GPU/VRAM test ends in its own "Teste não executado" text. Everything
// past that check is never reached and throws PlatformNotSupportedException.
namespace Vortice
{
    public struct Result
    {
        public int Code;
        public Result(int code) { Code = code; }
        public bool Failure => Code < 0;
        public override string ToString() => "HRESULT 0x" + Code.ToString("X8");
    }

    static class NoGpu
    {
        public static System.PlatformNotSupportedException Error() => new("Direct3D 11 não existe nesta máquina (stand-in).");
    }
}

namespace Vortice.Mathematics
{
    public struct Viewport
    {
        public float Width, Height;
        public Viewport(float width, float height) { Width = width; Height = height; }
    }
}

namespace Vortice.Direct3D
{
    public enum FeatureLevel { Level_11_0 = 0xb000 }
    public enum DriverType { Unknown, Hardware }
    public enum PrimitiveTopology { TriangleList = 4 }
}

namespace Vortice.DXGI
{
    public enum Format { B8G8R8A8_UNorm = 87 }

    public struct SampleDescription
    {
        public uint Count, Quality;
        public SampleDescription(uint count, uint quality) { Count = count; Quality = quality; }
    }

    public struct AdapterDescription1
    {
        public string Description;
        public nuint DedicatedVideoMemory, SharedSystemMemory;
    }

    public class IDXGIAdapter1 : System.IDisposable
    {
        public AdapterDescription1 Description1 => throw NoGpu.Error();
        public void Dispose() { }
    }

    public class IDXGIFactory1 : System.IDisposable
    {
        /// <summary>Nenhum adaptador: DXGI_ERROR_NOT_FOUND.</summary>
        public Result EnumAdapters1(uint index, out IDXGIAdapter1 adapter)
        {
            adapter = null!;
            // Unlike the real factory, which returns each installed adapter for indexes 0, 1, 2
            // and so on, this stub gives DXGI_ERROR_NOT_FOUND and a null adapter for every index.
            // GpuStressTest therefore stops at its no-adapter text.
            return new Result(unchecked((int)0x887A0002));
        }
        public void Dispose() { }
    }

    public static class DXGI
    {
        public static T CreateDXGIFactory1<T>() where T : IDXGIFactory1, new() => new T();
    }
}

namespace Vortice.D3DCompiler
{
    public enum ShaderFlags { None = 0, OptimizationLevel3 = 1 << 15 }
    public enum EffectFlags { None = 0 }

    public static class Compiler
    {
        public static System.ReadOnlyMemory<byte> Compile(string source, string entryPoint, string sourceName, string profile,
            ShaderFlags shaderFlags, EffectFlags effectFlags) => throw NoGpu.Error();
    }
}

namespace Vortice.Direct3D11
{
    using Vortice.Direct3D;
    using Vortice.DXGI;
    using Vortice.Mathematics;

    public enum DeviceCreationFlags { None = 0 }
    public enum ResourceUsage { Default = 0, Staging = 3 }
    [System.Flags] public enum BindFlags { None = 0, RenderTarget = 0x20 }
    [System.Flags] public enum CpuAccessFlags { None = 0, Read = 0x20000 }
    public enum MapMode { Read = 1 }
    [System.Flags] public enum MapFlags { None = 0 }

    public struct Texture2DDescription
    {
        public uint Width, Height, MipLevels, ArraySize;
        public Format Format;
        public SampleDescription SampleDescription;
        public ResourceUsage Usage;
        public BindFlags BindFlags;
        public CpuAccessFlags CPUAccessFlags;
    }

    public struct MappedSubresource
    {
        public nint DataPointer;
        public uint RowPitch, DepthPitch;
    }

    public class ID3D11Resource : System.IDisposable { public void Dispose() { } }
    public class ID3D11Texture2D : ID3D11Resource { }
    public class ID3D11RenderTargetView : System.IDisposable { public void Dispose() { } }
    public class ID3D11DepthStencilView : System.IDisposable { public void Dispose() { } }
    public class ID3D11VertexShader : System.IDisposable { public void Dispose() { } }
    public class ID3D11PixelShader : System.IDisposable { public void Dispose() { } }

    public class ID3D11Device : System.IDisposable
    {
        public ID3D11Texture2D CreateTexture2D(Texture2DDescription description) => throw NoGpu.Error();
        public ID3D11VertexShader CreateVertexShader(System.ReadOnlySpan<byte> bytecode) => throw NoGpu.Error();
        public ID3D11PixelShader CreatePixelShader(System.ReadOnlySpan<byte> bytecode) => throw NoGpu.Error();
        public ID3D11RenderTargetView CreateRenderTargetView(ID3D11Resource resource) => throw NoGpu.Error();
        public Result DeviceRemovedReason => throw NoGpu.Error();
        public void Dispose() { }
    }

    public class ID3D11DeviceContext : System.IDisposable
    {
        public void IASetPrimitiveTopology(PrimitiveTopology topology) => throw NoGpu.Error();
        public void VSSetShader(ID3D11VertexShader shader) => throw NoGpu.Error();
        public void PSSetShader(ID3D11PixelShader shader) => throw NoGpu.Error();
        public void OMSetRenderTargets(ID3D11RenderTargetView view, ID3D11DepthStencilView? depth = null) => throw NoGpu.Error();
        public void RSSetViewports(Viewport[] viewports) => throw NoGpu.Error();
        public void CopyResource(ID3D11Resource destination, ID3D11Resource source) => throw NoGpu.Error();
        public void UpdateSubresource<T>(T[] source, ID3D11Resource resource, uint subresource, uint rowPitch, uint depthPitch) where T : unmanaged => throw NoGpu.Error();
        public void Draw(uint vertexCount, uint startVertex) => throw NoGpu.Error();
        public MappedSubresource Map(ID3D11Resource resource, uint subresource, MapMode mode, MapFlags flags) => throw NoGpu.Error();
        public void Unmap(ID3D11Resource resource, uint subresource) => throw NoGpu.Error();
        /// <summary>
        /// Flush and ClearState do nothing here, where the real context submits or resets GPU work.
        /// The Dispose methods are empty too, where the real wrappers release their COM reference.
        /// </summary>
        public void Flush() { }
        public void ClearState() { }
        public void Dispose() { }
    }

    public static class D3D11
    {
        public static Result D3D11CreateDevice(IDXGIAdapter1? adapter, DriverType driverType, DeviceCreationFlags flags,
            FeatureLevel[]? featureLevels, out ID3D11Device device, out FeatureLevel featureLevel, out ID3D11DeviceContext immediateContext)
            => throw NoGpu.Error();
        public static Result D3D11CreateDevice(System.IntPtr adapterPtr, DriverType driverType, DeviceCreationFlags flags,
            FeatureLevel[]? featureLevels, out ID3D11Device device, out FeatureLevel featureLevel, out ID3D11DeviceContext immediateContext)
            => throw NoGpu.Error();
    }
}
