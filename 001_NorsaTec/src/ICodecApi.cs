using System.Runtime.InteropServices;

namespace NorsaTec;

/// <summary>
/// Method order must match the native vtable. Only SetValue returns its HRESULT instead of
/// throwing.
/// </summary>
[ComImport]
[Guid("901DB4C7-31CE-41A2-85DC-8FAA7103C96B")]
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
