/*
 * Turns a BGRA source texture into NV12 bytes using two GPU draw passes and one readback per
 * plane. Convert first makes sure the render targets, staging textures and source view exist.
 * EnsureTargets and EnsureSource keep these across calls until the size or the source texture
 * changes. Convert then draws into the full-size luma target and the half-size chroma target,
 * copies both to staging textures and maps them into the caller's array. Nothing here locks the
 * device context, so calls must not overlap with other work on that context.
 */
using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace NorsaTec;

/// <summary>
/// Converts a captured frame into an NV12 bitmap entirely on the GPU. Only the
/// finished NV12 planes are read back to system memory, instead of reading back
/// the full frame, converting it on the CPU, and uploading it again.
///
/// The output is BT.709 video-range: luma at full size and one chroma pair per
/// 2x2 block.
/// </summary>
internal sealed class GpuNv12Converter : IDisposable
{
    /// <summary>
    /// Builds one oversized triangle from vertex ids alone. Id 0 gives uv (0,0) at clip (-1,1), id
    /// 1 gives uv (2,0) at (3,1), and id 2 gives uv (0,2) at (-1,-3). The viewport clips it to a
    /// rectangle whose uv runs 0..1, with y flipped so that uv (0,0) is the top-left.
    /// </summary>
    private const string VertexSource = @"
struct VOut { float4 pos : SV_Position; float2 uv : TEXCOORD0; };
VOut main(uint id : SV_VertexID)
{
    VOut o;
    float2 uv = float2((id << 1) & 2, id & 2);
    o.uv = uv;
    o.pos = float4(uv * float2(2, -2) + float2(-1, 1), 0, 1);
    return o;
}";

    /// <summary>
    /// The weights sum to one, so black maps to 16/255 and white to (16+219)/255 = 235/255.
    /// </summary>
    private const string LumaSource = @"
Texture2D src : register(t0);
SamplerState smp : register(s0);
float main(float4 pos : SV_Position, float2 uv : TEXCOORD0) : SV_Target
{
    float3 c = src.Sample(smp, uv).rgb;
    return 16.0 / 255.0 + dot(c, float3(0.2126, 0.7152, 0.0722)) * (219.0 / 255.0);
}";

    /// <summary>
    /// Each coefficient row sums to zero, so grey gives exactly 128/255, and the ±0.5 extremes
    /// scale to 128±112, which is 16..240. When the source is twice the target size, each half-size
    /// pixel centre falls between four source texels, so the linear sampler averages that 2x2
    /// block.
    /// </summary>
    private const string ChromaSource = @"
Texture2D src : register(t0);
SamplerState smp : register(s0);
float2 main(float4 pos : SV_Position, float2 uv : TEXCOORD0) : SV_Target
{
    float3 c = src.Sample(smp, uv).rgb;
    float u = dot(c, float3(-0.1146, -0.3854, 0.5));
    float v = dot(c, float3(0.5, -0.4542, -0.0458));
    return float2(128.0 / 255.0 + u * (224.0 / 255.0), 128.0 / 255.0 + v * (224.0 / 255.0));
}";

    private readonly ID3D11Device _device;
    private readonly ID3D11DeviceContext _context;
    private readonly ID3D11VertexShader _vs;
    private readonly ID3D11PixelShader _psY;
    private readonly ID3D11PixelShader _psUv;
    private readonly ID3D11SamplerState _sampler;

    /// <summary>
    /// EnsureTargets creates these at _width by _height. Chroma is half size in both directions,
    /// and it is R8G8 so that each texel holds one U and V pair.
    /// </summary>
    private ID3D11Texture2D? _y, _uv;              // GPU render targets
    private ID3D11RenderTargetView? _yTarget, _uvTarget;
    private ID3D11Texture2D? _yStage, _uvStage;    // CPU-readable copies
    private ID3D11Texture2D? _srcTexture;          // last converted source
    private ID3D11ShaderResourceView? _srcView;
    private int _width, _height;
    /// <summary>
    /// Starts at 0 and is swapped atomically to 1, so a second Dispose returns at once.
    /// </summary>
    private int _disposed;

    public GpuNv12Converter(ID3D11Device device, ID3D11DeviceContext context)
    {
        _device = device;
        _context = context;
        _vs = device.CreateVertexShader(ShaderCompiler.Compile(VertexSource, "vs_4_0"));
        _psY = device.CreatePixelShader(ShaderCompiler.Compile(LumaSource, "ps_4_0"));
        _psUv = device.CreatePixelShader(ShaderCompiler.Compile(ChromaSource, "ps_4_0"));
        // Clamp stops edge samples from wrapping to the opposite side, and linear filtering
        // provides the chroma averaging.
        _sampler = device.CreateSamplerState(new SamplerDescription(
            Filter.MinMagMipLinear, TextureAddressMode.Clamp,
            TextureAddressMode.Clamp, TextureAddressMode.Clamp));
    }

    public int Width => _width;
    public int Height => _height;

    /// <summary>
    /// Convert <paramref name="source"/> and return the result as NV12 bytes —
    /// luma rows first, then interleaved chroma rows. <paramref name="nv12"/> is
    /// reused when it is already the right size.
    /// </summary>
    public bool Convert(ID3D11Texture2D source, int width, int height, ref byte[] nv12)
    {
        // NV12 needs even dimensions in both directions.
        width = Math.Max(2, width & ~1);
        // Odd sizes round down and are floored at 2, so 1919x1081 becomes 1918x1080 and the chroma
        // plane always divides evenly.
        height = Math.Max(2, height & ~1);
        EnsureTargets(width, height);
        EnsureSource(source);

        // Full-screen triangle pass per plane.
        _context.IASetInputLayout(null);
        _context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        _context.VSSetShader(_vs);
        _context.PSSetShaderResource(0, _srcView);
        _context.PSSetSampler(0, _sampler);

        _context.OMSetRenderTargets(_yTarget, null);
        _context.RSSetViewport(0, 0, width, height, 0, 1);
        _context.PSSetShader(_psY);
        _context.Draw(3, 0);

        _context.OMSetRenderTargets(_uvTarget, null);
        // The viewport matches the half-size chroma target, and the same three vertices cover it.
        _context.RSSetViewport(0, 0, width / 2, height / 2, 0, 1);
        _context.PSSetShader(_psUv);
        _context.Draw(3, 0);

        // Unbinds the source so the context holds no reference to it as shader input after the
        // passes.
        _context.PSSetShaderResource(0, null);
        _context.CopyResource(_yStage!, _y!);
        _context.CopyResource(_uvStage!, _uv!);

        // The size is the luma plane plus half as many chroma bytes. For 1920x1080 that is
        // 2,073,600 + 1,036,800 = 3,110,400 bytes, and an array of any other length is replaced
        // through the ref parameter.
        var size = width * height * 3 / 2;
        if (nv12.Length != size) nv12 = new byte[size];
        // The chroma plane has width/2 two-byte texels per row, so each row is width bytes, and
        // the plane starts right after the luma rows. If luma fails, the && skips chroma.
        return ReadPlane(_yStage!, width, height, nv12, 0, width)
            && ReadPlane(_uvStage!, width, height / 2, nv12, width * height, width);
    }

    /// <summary>Map a staging texture and copy it out as tightly-packed rows.</summary>
    private bool ReadPlane(ID3D11Texture2D staging, int rowBytes, int rows,
        byte[] dest, int offset, int destStride)
    {
        // Mapping a staging texture for reading waits until the queued copy into it has finished,
        // which is where the CPU synchronises with the GPU.
        var map = _context.Map(staging, 0, MapMode.Read);
        try
        {
            if (map.DataPointer == IntPtr.Zero) return false;
            // RowPitch can exceed the row's byte count, so rows are copied one at a time into
            // tightly packed destination rows.
            int pitch = (int)map.RowPitch;
            for (int y = 0; y < rows; y++)
            {
                Marshal.Copy(IntPtr.Add(map.DataPointer, y * pitch), dest,
                    offset + y * destStride, rowBytes);
            }
            return true;
        }
        finally { _context.Unmap(staging, 0); }
    }

    /// <summary>The source view follows the capture texture — rebuilt only when
    /// a different texture comes in.</summary>
    private void EnsureSource(ID3D11Texture2D source)
    {
        if (source == _srcTexture && _srcView != null) return;
        ReleaseSource();
        _srcTexture = source;
        _srcView = _device.CreateShaderResourceView(source);
    }

    private void ReleaseSource()
    {
        _srcView?.Dispose();
        _srcView = null;
        _srcTexture = null;
    }

    private void EnsureTargets(int width, int height)
    {
        // All six resources are rebuilt together, so they always share one size.
        if (_y != null && width == _width && height == _height) return;
        ReleaseTargets();
        _width = width;
        _height = height;
        _y = _device.CreateTexture2D(Target(width, height, Format.R8_UNorm));
        _uv = _device.CreateTexture2D(Target(width / 2, height / 2, Format.R8G8_UNorm));
        _yTarget = _device.CreateRenderTargetView(_y);
        _uvTarget = _device.CreateRenderTargetView(_uv);
        _yStage = _device.CreateTexture2D(Staging(width, height, Format.R8_UNorm));
        _uvStage = _device.CreateTexture2D(Staging(width / 2, height / 2, Format.R8G8_UNorm));
    }

    private void ReleaseTargets()
    {
        _yTarget?.Dispose(); _yTarget = null;
        _uvTarget?.Dispose(); _uvTarget = null;
        _y?.Dispose(); _y = null;
        _uv?.Dispose(); _uv = null;
        _yStage?.Dispose(); _yStage = null;
        _uvStage?.Dispose(); _uvStage = null;
    }

    private static Texture2DDescription Target(int width, int height, Format format) => new()
    {
        Width = (uint)width,
        Height = (uint)height,
        MipLevels = 1,
        ArraySize = 1,
        Format = format,
        SampleDescription = new SampleDescription(1, 0),
        BindFlags = BindFlags.RenderTarget,
        Usage = ResourceUsage.Default,
    };

    private static Texture2DDescription Staging(int width, int height, Format format) => new()
    {
        Width = (uint)width,
        Height = (uint)height,
        MipLevels = 1,
        ArraySize = 1,
        Format = format,
        SampleDescription = new SampleDescription(1, 0),
        BindFlags = BindFlags.None,
        Usage = ResourceUsage.Staging,
        CPUAccessFlags = CpuAccessFlags.Read,
    };

    /// <summary>
    /// The device and context passed to the constructor are not disposed here.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        ReleaseSource();
        ReleaseTargets();
        _sampler.Dispose();
        _psUv.Dispose();
        _psY.Dispose();
        _vs.Dispose();
    }
}
