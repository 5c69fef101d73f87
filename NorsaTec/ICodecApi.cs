using System.Runtime.InteropServices;

namespace NorsaTec;

/// <summary>
/// Method order must match the native vtable. Only SetValue returns its HRESULT instead of
/// throwing.
/// </summary>
[ComImport]
[Guid("901DB4C7-31CE-41A2-85DC-8FA0BF41B8DA")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface ICodecApi
{
    void IsSupported(ref Guid api);
    void IsModifiable(ref Guid api);
    void GetParameterRange(ref Guid api, nint min, nint max, nint step);
    void GetParameterValues(ref Guid api, out nint values, out int count);
    void GetDefaultValue(ref Guid api, nint value);
    void GetValue(ref Guid api, nint value);

    [PreserveSig]
    int SetValue(ref Guid api, ref CodecVariant value);
}

/// <summary>
/// The VARIANT that ICodecApi.SetValue reads: the type tag, three reserved words, then the value.
/// The trailing pointer gives the 24 bytes that a VARIANT takes in a 64-bit process.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct CodecVariant
{
    private const ushort VtBool = 11;
    private const ushort VtUi4 = 19;

    public ushort Type;
    public ushort Reserved1;
    public ushort Reserved2;
    public ushort Reserved3;
    public ulong Value;
    public nint Record;

    public static CodecVariant FromUInt32(uint value) => new() { Type = VtUi4, Value = value };

    /// <summary>VARIANT_TRUE is -1 as a 16-bit value, so true is stored as 0xFFFF.</summary>
    public static CodecVariant FromBool(bool value) => new() { Type = VtBool, Value = value ? 0xFFFFu : 0u };
}
