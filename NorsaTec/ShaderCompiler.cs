/*
 * Compiles an HLSL string with D3DCompile and returns the bytecode, or throws with the compiler's
 * error text.
 */
using System.Runtime.InteropServices;

namespace NorsaTec;

internal static partial class ShaderCompiler
{
    /// <summary>
    /// Compiles HLSL straight through d3dcompiler_47.dll with a direct P/Invoke.
    /// </summary>
    [DllImport("d3dcompiler_47.dll", CallingConvention = CallingConvention.Winapi,
        CharSet = CharSet.Ansi, ExactSpelling = true)]
    private static extern int D3DCompile(
        byte[] source, nuint sourceSize, [MarshalAs(UnmanagedType.LPStr)] string sourceName,
        IntPtr defines, IntPtr include, [MarshalAs(UnmanagedType.LPStr)] string entryPoint,
        [MarshalAs(UnmanagedType.LPStr)] string target, uint flags1, uint flags2,
        out IntPtr code, out IntPtr errors);

    public static byte[] Compile(string source, string target)
    {
        // The length is passed explicitly, so no terminator is needed, and the entry point is
        // always main.
        var bytes = System.Text.Encoding.ASCII.GetBytes(source);
        int hr = D3DCompile(bytes, (nuint)bytes.Length, "NorsaTecScreen",
            IntPtr.Zero, IntPtr.Zero, "main", target,
            0x8000 /* OPTIMIZATION_LEVEL3 */, 0, out var code, out var errors);
        try
        {
            // A failing HRESULT or a missing code blob both count as failure. The message is the
            // error text if the compiler produced any, otherwise the HRESULT as eight hex digits.
            if (hr < 0 || code == IntPtr.Zero)
            {
                string message = errors != IntPtr.Zero
                    ? System.Text.Encoding.ASCII.GetString(BlobBytes(errors))
                    : $"0x{hr:X8}";
                throw new InvalidOperationException("Shader compile failed: " + message);
            }
            return BlobBytes(code);
        }
        finally
        {
            // Both blobs are released on success and on throw alike, so the returned array must be
            // managed memory independent of the code blob.
            if (code != IntPtr.Zero) Marshal.Release(code);
            if (errors != IntPtr.Zero) Marshal.Release(errors);
        }
    }
}
