/*
 * Provides the native plumbing for screen capture: a Direct3D 11 device for the capture source, a
 * Windows Graphics Capture item for a window or display, the texture behind a captured frame's
 * surface, and the bytes of a compiled shader blob. Each helper pairs every raw COM reference it
 * gets with a Release in a finally block, so it frees them on failure too. HRESULTs are returned
 * unchanged and then thrown as exceptions.
 */
using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;

namespace NorsaTec;

internal sealed partial class ScreenCaptureSource
{
    /// <summary>
    /// A Direct3D 11 device with BGRA support, which Windows Graphics Capture needs, on the given
    /// adapter, or on the default adapter when it is zero.
    /// </summary>
    private void CreateDevice(nint adapter)
    {
        // An explicit adapter takes DriverType.Unknown; Hardware applies only to the default one.
        D3D11.D3D11CreateDevice(adapter, adapter == 0 ? DriverType.Hardware : DriverType.Unknown,
            DeviceCreationFlags.BgraSupport,
            new[] { FeatureLevel.Level_11_0, FeatureLevel.Level_10_1, FeatureLevel.Level_10_0 },
            out ID3D11Device device, out _, out ID3D11DeviceContext context).CheckError();
        // The device and its immediate context are kept in fields of ScreenCaptureSource for its
        // later use.
        _device = device;
        _context = context;
    }
}

internal static partial class CaptureInterop
{
    /// <summary>
    /// The members follow the native vtable order and return HRESULTs, so CreateItem can release
    /// the interop object before it throws.
    /// </summary>
    [ComImport]
    [Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IGraphicsCaptureItemInterop
    {
        [PreserveSig]
        int CreateForWindow(nint window, ref Guid iid, out nint item);

        [PreserveSig]
        int CreateForMonitor(nint monitor, ref Guid iid, out nint item);
    }

    [ComImport]
    [Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDirect3DDxgiInterfaceAccess
    {
        [PreserveSig]
        int GetInterface(ref Guid iid, out nint instance);
    }

    /// <summary>A capture item for a window or a display, made by the item class's activation factory.</summary>
    private static global::Windows.Graphics.Capture.GraphicsCaptureItem CreateItem(nint handle, bool isWindow)
    {
        const string className = "Windows.Graphics.Capture.GraphicsCaptureItem";
        // The class name goes in as an HSTRING. If creating it fails, nothing has been allocated
        // yet, so the try block is never entered.
        Marshal.ThrowExceptionForHR(WindowsCreateString(className, (uint)className.Length, out var classId));
        nint factory = 0;
        try
        {
            // A local copy is passed by ref, so the call cannot change the shared Guid.
            var interopIid = ItemInteropIid;
            Marshal.ThrowExceptionForHR(RoGetActivationFactory(classId, ref interopIid, out factory));
            var interop = (IGraphicsCaptureItemInterop)Marshal.GetObjectForIUnknown(factory);
            var itemIid = GraphicsCaptureItemIid;
            var hr = isWindow
                ? interop.CreateForWindow(handle, ref itemIid, out var item)
                : interop.CreateForMonitor(handle, ref itemIid, out item);
            // The wrapper is released before the HRESULT is checked, so a failed create does not
            // leak it.
            Marshal.ReleaseComObject(interop);
            Marshal.ThrowExceptionForHR(hr);
            // The raw item reference is released after wrapping, whether FromAbi succeeds or
            // throws.
            try { return global::Windows.Graphics.Capture.GraphicsCaptureItem.FromAbi(item); }
            finally { Marshal.Release(item); }
        }
        finally
        {
            // The factory stays zero when RoGetActivationFactory fails, so it is released only if
            // it was obtained.
            if (factory != 0) Marshal.Release(factory);
            WindowsDeleteString(classId);
        }
    }

    /// <summary>The Direct3D 11 texture behind a captured frame's surface; the caller disposes it.</summary>
    public static ID3D11Texture2D TextureFromSurface(global::Windows.Graphics.DirectX.Direct3D11.IDirect3DSurface surface)
    {
        // The surface's ABI pointer carries a reference that the outer finally releases.
        var surfacePointer = WinRT.MarshalInterface<global::Windows.Graphics.DirectX.Direct3D11.IDirect3DSurface>.FromManaged(surface);
        try
        {
            var accessIid = DxgiInterfaceAccessIid;
            // QueryInterface adds its own reference, which the inner finally releases.
            Marshal.ThrowExceptionForHR(Marshal.QueryInterface(surfacePointer, in accessIid, out var accessPointer));
            try
            {
                var access = (IDirect3DDxgiInterfaceAccess)Marshal.GetObjectForIUnknown(accessPointer);
                // The IID comes from the Vortice texture type, so GetInterface returns the
                // interface that the wrapper expects.
                var textureIid = typeof(ID3D11Texture2D).GUID;
                var hr = access.GetInterface(ref textureIid, out var texture);
                Marshal.ReleaseComObject(access);
                Marshal.ThrowExceptionForHR(hr);
                // The texture wrapper takes over the reference that GetInterface returned.
                return new ID3D11Texture2D(texture);
            }
            finally { Marshal.Release(accessPointer); }
        }
        finally { Marshal.Release(surfacePointer); }
    }
}

internal static partial class ShaderCompiler
{
    /// <summary>
    /// Only the first two blob methods are declared, in vtable order after IUnknown. That is enough
    /// to read the buffer.
    /// </summary>
    [ComImport]
    [Guid("8BA5FB08-5195-40E2-AC58-0D989C3A0102")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ID3DBlob
    {
        [PreserveSig]
        nint GetBufferPointer();

        [PreserveSig]
        nuint GetBufferSize();
    }

    /// <summary>The bytes of an ID3DBlob, copied out; the caller still releases the blob.</summary>
    private static byte[] BlobBytes(nint blob)
    {
        var wrapper = (ID3DBlob)Marshal.GetObjectForIUnknown(blob);
        try
        {
            // The size is cast to int, and the copy reads exactly that many bytes from the blob's
            // pointer.
            var bytes = new byte[(int)wrapper.GetBufferSize()];
            Marshal.Copy(wrapper.GetBufferPointer(), bytes, 0, bytes.Length);
            return bytes;
        }
        finally { Marshal.ReleaseComObject(wrapper); }
    }
}
