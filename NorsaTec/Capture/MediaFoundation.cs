/*
 * Declares the Media Foundation entry points, constants and COM interfaces that the camera and
 * encoder code calls, plus helpers that read and write attributes on any Media Foundation object.
 * The enumeration functions return native arrays of IMFActivate pointers, which TakeActivates
 * turns into managed wrappers while releasing the array. Activating one of those yields a device
 * source or a transform. The attribute helpers cast their argument to IMFAttributes, which is a
 * COM QueryInterface, so they work on media types, activates and transform attributes alike.
 * MFStartup must succeed before any of the other functions are used.
 */
using System.Runtime.InteropServices;

namespace NorsaTec.Capture;

/// <summary>
/// The Media Foundation calls that the camera and the encoder need. Method order must match the
/// native vtable; an interface that derives from IMFAttributes keeps its 30 slots as placeholders,
/// and its attributes are read and set through a cast to <see cref="IMFAttributes"/>.
/// </summary>
internal static class MediaFoundation
{
    public const uint Version = 0x00020070;             // MF_VERSION
    public const uint EventNoWait = 1;                   // MF_EVENT_FLAG_NO_WAIT
    /// <summary>
    /// As an unsigned number this HRESULT exceeds int.MaxValue, so it is cast unchecked to the
    /// negative int that PreserveSig methods return.
    /// </summary>
    public const int NotAccepting = unchecked((int)0xC00D36B5);

    // Source reader stream flags.
    public const int ReaderError = 0x1;
    /// <summary>
    /// These bits are tested in the streamFlags that ReadSample reports.
    /// </summary>
    public const int ReaderEndOfStream = 0x2;

    // Media event types an asynchronous MFT raises.
    public const uint TransformNeedInput = 601;
    /// <summary>
    /// These are compared with the value that IMFMediaEvent.GetType returns.
    /// </summary>
    public const uint TransformHaveOutput = 602;

    // MFT_ENUM_FLAG values.
    public const uint EnumSync = 0x1;
    /// <summary>
    /// These are combined with bitwise OR into the flags argument of MFTEnumEx.
    /// </summary>
    public const uint EnumHardware = 0x4;
    public const uint EnumLocal = 0x10;
    public const uint EnumSortAndFilter = 0x40;

    // MFT_MESSAGE_TYPE values.
    public const int MessageBeginStreaming = 0x10000000;
    /// <summary>
    /// These are passed as the message argument of IMFTransform.ProcessMessage.
    /// </summary>
    public const int MessageEndStreaming = 0x10000001;
    public const int MessageEndOfStream = 0x10000002;
    public const int MessageStartOfStream = 0x10000003;

    // MFT_OUTPUT_STREAM_INFO flags: the encoder allocates its own output samples.
    public const uint ProvidesSamples = 0x100;
    /// <summary>
    /// These are tested against OutputStreamInfo.Flags as filled by GetOutputStreamInfo.
    /// </summary>
    public const uint CanProvideSamples = 0x200;

    /// <summary>
    /// Attribute keys for device enumeration. Each is passed by ref to the IMFAttributes calls
    /// through the helpers below.
    /// </summary>
    public static readonly Guid SourceType = new("c60ac5fe-252a-478f-a0ef-bc8fa5f7cad3");
    public static readonly Guid SourceTypeVideoCapture = new("8ac3587a-4ae7-42d8-99e0-0a6013eef90f");
    public static readonly Guid FriendlyName = new("60d0e559-52f8-4fa2-bbce-acdb34a8ec01");
    public static readonly Guid SymbolicLink = new("58f0aad8-22bf-4f8a-bb3d-d2c4978c6e2f");
    public static readonly Guid AdvancedVideoProcessing = new("0f81da2c-b537-4672-a8b2-a681b17307a3");

    /// <summary>
    /// Media type keys, read and written through the attribute helpers.
    /// </summary>
    public static readonly Guid MajorType = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    public static readonly Guid Subtype = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    public static readonly Guid FrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d");
    public static readonly Guid FrameRate = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    public static readonly Guid PixelAspectRatio = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    public static readonly Guid InterlaceMode = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    public static readonly Guid AverageBitrate = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    public static readonly Guid Profile = new("ad76a80b-2d5c-4e0b-b375-64e520137036");
    /// <summary>
    /// The major type and subtypes, set on media types and placed in the RegisterTypeInfo filters
    /// given to MFTEnumEx.
    /// </summary>
    public static readonly Guid VideoMajorType = new("73646976-0000-0010-8000-00aa00389b71");
    public static readonly Guid H264 = new("34363248-0000-0010-8000-00aa00389b71");
    public static readonly Guid Hevc = new("43564548-0000-0010-8000-00aa00389b71");

    /// <summary>
    /// The category is passed to MFTEnumEx, and the keys after it are read from activates or from a
    /// transform's attributes.
    /// </summary>
    public static readonly Guid VideoEncoderCategory = new("f79eac7d-e545-4387-bdee-d647d7bde42a");
    public static readonly Guid TransformFriendlyName = new("314ffbae-5b41-4c95-9c19-4e7d586face3");
    public static readonly Guid TransformAsync = new("f81a699a-649a-497d-8c73-29f8fed6ad7a");
    public static readonly Guid TransformAsyncUnlock = new("e5666d6b-3422-4eb6-a421-da7db1f8e207");
    /// <summary>
    /// The same GUID as the one on IMFTransform, so passing it to IMFActivate.ActivateObject
    /// returns an object that can be cast to IMFTransform.
    /// </summary>
    public static readonly Guid TransformIid = new("bf94c121-5b05-4e6f-8000-ba598961414d");

    // ICodecAPI properties.
    public static readonly Guid RateControl = new("1c0608e9-370c-4710-8a58-cb6181c42423");
    public static readonly Guid MeanBitRate = new("f7222374-2144-4815-b550-a37f8e12ee52");
    public static readonly Guid BufferSize = new("0db96574-b6a4-4c8b-8106-3773de0310cd");
    public static readonly Guid GopSize = new("95f31b26-95a4-41aa-9303-246a7fc6eef1");
    public static readonly Guid LowLatencyMode = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");
    public static readonly Guid ForceKeyFrame = new("398c1b98-8353-475a-9ef2-8f265d260345");

    // eAVEncCommonRateControlMode values.
    public const uint RateControlCbr = 0;
    /// <summary>
    /// Values for the RateControl property.
    /// </summary>
    public const uint RateControlLowDelayVbr = 4;

    /// <summary>
    /// This is the only import that returns its HRESULT raw, so the caller must check it. The
    /// others set PreserveSig = false, which turns a failing HRESULT into a thrown exception.
    /// </summary>
    [DllImport("mfplat.dll", ExactSpelling = true)]
    public static extern int MFStartup(uint version, uint flags);

    [DllImport("mfplat.dll", ExactSpelling = true, PreserveSig = false)]
    public static extern void MFCreateAttributes(out IMFAttributes attributes, uint initialSize);

    [DllImport("mfplat.dll", ExactSpelling = true, PreserveSig = false)]
    public static extern void MFCreateMediaType(out IMFMediaType mediaType);

    [DllImport("mfplat.dll", ExactSpelling = true, PreserveSig = false)]
    public static extern void MFCreateSample(out IMFSample sample);

    [DllImport("mfplat.dll", ExactSpelling = true, PreserveSig = false)]
    public static extern void MFCreateMemoryBuffer(int maxLength, out IMFMediaBuffer buffer);

    /// <summary>
    /// Both type infos act as filters, one for accepted input and one for produced output. The
    /// returned pointer and count must go to TakeActivates, which releases them.
    /// </summary>
    [DllImport("mfplat.dll", ExactSpelling = true, PreserveSig = false)]
    public static extern void MFTEnumEx(Guid category, uint flags, ref RegisterTypeInfo inputType,
        ref RegisterTypeInfo outputType, out nint activates, out uint count);

    /// <summary>
    /// The array ownership is the same as for MFTEnumEx, so the result goes to TakeActivates.
    /// </summary>
    [DllImport("mf.dll", ExactSpelling = true, PreserveSig = false)]
    public static extern void MFEnumDeviceSources(IMFAttributes attributes, out nint activates, out uint count);

    [DllImport("mf.dll", ExactSpelling = true, PreserveSig = false)]
    public static extern void MFCreateDeviceSource(IMFAttributes attributes, out IMFMediaSource source);

    /// <summary>
    /// The attributes argument may be null.
    /// </summary>
    [DllImport("mfreadwrite.dll", ExactSpelling = true, PreserveSig = false)]
    public static extern void MFCreateSourceReaderFromMediaSource(IMFMediaSource source,
        IMFAttributes? attributes, out IMFSourceReader reader);

    /// <summary>
    /// The IMFActivate objects of an array that MFEnumDeviceSources or MFTEnumEx allocated; the
    /// array and the references it held are released here.
    /// </summary>
    public static List<IMFActivate> TakeActivates(nint array, uint count)
    {
        var result = new List<IMFActivate>();
        // A zero pointer means nothing was allocated. The count is ignored and there is nothing to
        // free.
        if (array == 0) return result;
        for (var i = 0; i < count; i++)
        {
            // Entries are packed at the native pointer size, 8 bytes apart in a 64-bit process.
            var pointer = Marshal.ReadIntPtr(array, i * IntPtr.Size);
            // The runtime wrapper takes its own reference, so the reference owned by the array is
            // dropped next. Each object then lives as long as its wrapper.
            result.Add((IMFActivate)Marshal.GetObjectForIUnknown(pointer));
            Marshal.Release(pointer);
        }
        // The array is freed with the COM task allocator, and only after every entry has been
        // read.
        Marshal.FreeCoTaskMem(array);
        return result;
    }

    /// <summary>A string attribute, or "" when it is missing.</summary>
    public static string GetString(object item, Guid key)
    {
        var attributes = (IMFAttributes)item;
        // A failing HRESULT, such as for a missing key, or a null pointer gives an empty string
        // instead of an exception.
        if (attributes.GetAllocatedString(ref key, out var text, out _) < 0 || text == 0) return "";
        // The callee allocated the string, and the finally block frees it even if the conversion
        // throws.
        try { return Marshal.PtrToStringUni(text) ?? ""; }
        finally { Marshal.FreeCoTaskMem(text); }
    }

    /// <summary>Two 32-bit values packed as one attribute: width and height, or a ratio.</summary>
    public static (int High, int Low) GetPair(object item, Guid key)
    {
        var attributes = (IMFAttributes)item;
        // The upper 32 bits go to High and the lower 32 to Low. A value stored as (1920 << 32) |
        // 1080 reads back as (1920, 1080), and a failure gives (0, 0).
        return attributes.GetUINT64(ref key, out var value) < 0 ? (0, 0) : ((int)(value >> 32), (int)(value & 0xFFFFFFFF));
    }

    /// <summary>
    /// Both halves pass through uint first so a negative low value cannot sign-extend into the high
    /// half. For example, −1 as low becomes 0xFFFFFFFF rather than setting all 64 bits. Unlike the
    /// getters, the setters throw on failure.
    /// </summary>
    public static void SetPair(object item, Guid key, int high, int low)
        => ((IMFAttributes)item).SetUINT64(ref key, ((ulong)(uint)high << 32) | (uint)low);

    public static void SetUInt32(object item, Guid key, uint value) => ((IMFAttributes)item).SetUINT32(ref key, value);

    public static void SetGuid(object item, Guid key, Guid value) => ((IMFAttributes)item).SetGUID(ref key, ref value);

    /// <summary>
    /// A failing HRESULT returns the default value instead of throwing.
    /// </summary>
    public static Guid GetGuid(object item, Guid key)
        => ((IMFAttributes)item).GetGUID(ref key, out var value) < 0 ? Guid.Empty : value;

    /// <summary>
    /// A missing key therefore reads as 0, the same as a stored 0.
    /// </summary>
    public static uint GetUInt32(object item, Guid key)
        => ((IMFAttributes)item).GetUINT32(ref key, out var value) < 0 ? 0 : value;
}

/// <summary>
/// Its layout matches the native pair of GUIDs that MFTEnumEx takes as an input or output filter.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct RegisterTypeInfo
{
    public Guid MajorType;
    public Guid Subtype;
}

/// <summary>
/// Its layout matches the struct filled by GetOutputStreamInfo. Flags is tested against
/// ProvidesSamples and CanProvideSamples, and Size and Alignment describe a buffer the caller would
/// supply.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct OutputStreamInfo
{
    public uint Flags;
    public int Size;
    public int Alignment;
}

/// <summary>MFT_OUTPUT_DATA_BUFFER, with its sample and events as raw pointers.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct OutputDataBuffer
{
    /// <summary>
    /// With sequential layout, padding follows StreamId in a 64-bit process, so the pointer fields
    /// keep the alignment of the native struct.
    /// </summary>
    public int StreamId;
    /// <summary>
    /// A raw pointer creates no runtime wrapper, so any sample or event collection the transform
    /// writes here must be wrapped or released by the caller.
    /// </summary>
    public nint Sample;
    public uint Status;
    public nint Events;
}

/// <summary>
/// The methods follow the native slot order, which must not change. Methods without PreserveSig
/// throw on failure. The four getters marked PreserveSig return the HRESULT instead, so a missing
/// key can be handled without an exception.
/// </summary>
[ComImport]
[Guid("2cd2d921-c447-44a7-a13c-4adabfc247e3")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFAttributes
{
    void GetItem(ref Guid key, nint value);
    void GetItemType(ref Guid key, out int type);
    void CompareItem(ref Guid key, nint value, out int result);
    void Compare(IMFAttributes other, int matchType, out int result);
    [PreserveSig] int GetUINT32(ref Guid key, out uint value);
    [PreserveSig] int GetUINT64(ref Guid key, out ulong value);
    void GetDouble(ref Guid key, out double value);
    [PreserveSig] int GetGUID(ref Guid key, out Guid value);
    void GetStringLength(ref Guid key, out int length);
    void GetString(ref Guid key, nint buffer, int size, out int length);
    /// <summary>
    /// The text it returns must be freed with the COM task allocator, as GetString does.
    /// </summary>
    [PreserveSig] int GetAllocatedString(ref Guid key, out nint text, out int length);
    void GetBlobSize(ref Guid key, out int size);
    void GetBlob(ref Guid key, nint buffer, int size, out int written);
    void GetAllocatedBlob(ref Guid key, out nint buffer, out int size);
    void GetUnknown(ref Guid key, ref Guid iid, out nint unknown);
    void SetItem(ref Guid key, nint value);
    void DeleteItem(ref Guid key);
    void DeleteAllItems();
    void SetUINT32(ref Guid key, uint value);
    void SetUINT64(ref Guid key, ulong value);
    void SetDouble(ref Guid key, double value);
    void SetGUID(ref Guid key, ref Guid value);
    /// <summary>
    /// The managed string is marshalled as a null-terminated UTF-16 string.
    /// </summary>
    void SetString(ref Guid key, [MarshalAs(UnmanagedType.LPWStr)] string value);
    void SetBlob(ref Guid key, nint buffer, int size);
    void SetUnknown(ref Guid key, nint unknown);
    void LockStore();
    void UnlockStore();
    void GetCount(out int count);
    void GetItemByIndex(int index, out Guid key, nint value);
    /// <summary>
    /// This is the thirtieth slot. IMFActivate, IMFSample and IMFMediaEvent reserve A00 to A29 for
    /// these thirty slots, in this order.
    /// </summary>
    void CopyAllItems(IMFAttributes destination);
}

/// <summary>Only passed on; its attributes are used through <see cref="IMFAttributes"/>.</summary>
[ComImport]
[Guid("44ae0fa8-ea31-4109-8d2e-4cae4997c555")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFMediaType
{
}

/// <summary>Only passed on: the source reader shuts the source down when it is released.</summary>
[ComImport]
[Guid("279a808d-aec7-40c8-9c6b-a6b492c78a66")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFMediaSource
{
}

/// <summary>
/// Because the thirty attribute slots come first, ActivateObject is the thirty-first method. Given
/// an interface ID such as TransformIid, it returns the activated device source or transform.
/// Attributes on an activate are read by casting it to IMFAttributes.
/// </summary>
[ComImport]
[Guid("7fee9e9a-4a89-47a6-899c-b6a53a70fb67")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFActivate
{
    // IMFAttributes' slots.
    void A00(); void A01(); void A02(); void A03(); void A04(); void A05(); void A06(); void A07(); void A08(); void A09();
    void A10(); void A11(); void A12(); void A13(); void A14(); void A15(); void A16(); void A17(); void A18(); void A19();
    void A20(); void A21(); void A22(); void A23(); void A24(); void A25(); void A26(); void A27(); void A28(); void A29();

    void ActivateObject(ref Guid iid, [MarshalAs(UnmanagedType.IUnknown)] out object instance);
    void ShutdownObject();
    void DetachObject();
}

[ComImport]
[Guid("70ae66f2-c809-4e4f-8915-bdcb406b7993")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFSourceReader
{
    void GetStreamSelection(int streamIndex, [MarshalAs(UnmanagedType.Bool)] out bool selected);
    void SetStreamSelection(int streamIndex, [MarshalAs(UnmanagedType.Bool)] bool selected);
    /// <summary>
    /// It returns its HRESULT, so a loop over typeIndex can end at the first failing index without
    /// an exception.
    /// </summary>
    [PreserveSig] int GetNativeMediaType(int streamIndex, int typeIndex, out IMFMediaType mediaType);
    void GetCurrentMediaType(int streamIndex, out IMFMediaType mediaType);
    /// <summary>
    /// It returns its HRESULT so a rejected type can be detected and another tried. The reserved
    /// argument is passed as zero.
    /// </summary>
    [PreserveSig] int SetCurrentMediaType(int streamIndex, nint reserved, IMFMediaType mediaType);
    void SetCurrentPosition(ref Guid timeFormat, nint position);
    /// <summary>
    /// The sample can come back null, for example when streamFlags carries ReaderEndOfStream or
    /// ReaderError. The timestamp is in the 100 ns units Media Foundation uses for time.
    /// </summary>
    [PreserveSig] int ReadSample(int streamIndex, int controlFlags, out int actualStreamIndex,
        out int streamFlags, out long timestamp, out IMFSample? sample);
}

/// <summary>
/// Its own methods start after the thirty attribute slots. Sample times and durations use 100 ns
/// units.
/// </summary>
[ComImport]
[Guid("c40a00f2-b93a-4d80-ae8c-5a1c634f58e4")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFSample
{
    // IMFAttributes' slots.
    void A00(); void A01(); void A02(); void A03(); void A04(); void A05(); void A06(); void A07(); void A08(); void A09();
    void A10(); void A11(); void A12(); void A13(); void A14(); void A15(); void A16(); void A17(); void A18(); void A19();
    void A20(); void A21(); void A22(); void A23(); void A24(); void A25(); void A26(); void A27(); void A28(); void A29();

    void GetSampleFlags(out int flags);
    void SetSampleFlags(int flags);
    void GetSampleTime(out long time);
    void SetSampleTime(long time);
    void GetSampleDuration(out long duration);
    void SetSampleDuration(long duration);
    void GetBufferCount(out int count);
    void GetBufferByIndex(int index, out IMFMediaBuffer buffer);
    /// <summary>
    /// It returns a single buffer even when the sample holds several, so the data can be read
    /// through one Lock.
    /// </summary>
    void ConvertToContiguousBuffer(out IMFMediaBuffer buffer);
    void AddBuffer(IMFMediaBuffer buffer);
}

[ComImport]
[Guid("045fa593-8799-42b8-bc8d-8968c6453507")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFMediaBuffer
{
    /// <summary>
    /// The pointer stays valid only until Unlock, so every Lock needs a matching Unlock.
    /// currentLength is the valid data and maxLength is the capacity.
    /// </summary>
    void Lock(out nint buffer, out int maxLength, out int currentLength);
    void Unlock();
    void GetCurrentLength(out int length);
    /// <summary>
    /// Call this after writing into a locked buffer, because consumers read only the current
    /// length.
    /// </summary>
    void SetCurrentLength(int length);
    void GetMaxLength(out int length);
}

[ComImport]
[Guid("bf94c121-5b05-4e6f-8000-ba598961414d")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFTransform
{
    void GetStreamLimits(out int inputMinimum, out int inputMaximum, out int outputMinimum, out int outputMaximum);
    void GetStreamCount(out int inputStreams, out int outputStreams);
    /// <summary>
    /// It returns its HRESULT, so a transform that does not implement it is reported through the
    /// return value rather than by throwing.
    /// </summary>
    [PreserveSig] int GetStreamIDs(int inputSize, [Out] int[] inputIds, int outputSize, [Out] int[] outputIds);
    void GetInputStreamInfo(int streamId, nint info);
    void GetOutputStreamInfo(int streamId, out OutputStreamInfo info);
    /// <summary>
    /// It returns the HRESULT, and the attributes can be null when the transform offers none.
    /// </summary>
    [PreserveSig] int GetAttributes(out IMFAttributes? attributes);
    void GetInputStreamAttributes(int streamId, out IMFAttributes attributes);
    void GetOutputStreamAttributes(int streamId, out IMFAttributes attributes);
    void DeleteInputStream(int streamId);
    void AddInputStreams(int count, [In] int[] ids);
    void GetInputAvailableType(int streamId, int typeIndex, out IMFMediaType mediaType);
    /// <summary>
    /// A loop over typeIndex ends at the first failing HRESULT.
    /// </summary>
    [PreserveSig] int GetOutputAvailableType(int streamId, int typeIndex, out IMFMediaType mediaType);
    void SetInputType(int streamId, IMFMediaType? mediaType, int flags);
    void SetOutputType(int streamId, IMFMediaType? mediaType, int flags);
    void GetInputCurrentType(int streamId, out IMFMediaType mediaType);
    void GetOutputCurrentType(int streamId, out IMFMediaType mediaType);
    void GetInputStatus(int streamId, out int flags);
    void GetOutputStatus(out int flags);
    void SetOutputBounds(long lower, long upper);
    void ProcessEvent(int streamId, nint mediaEvent);
    /// <summary>
    /// The message argument takes one of the MFT_MESSAGE_TYPE constants above.
    /// </summary>
    void ProcessMessage(int message, nint parameter);
    /// <summary>
    /// ProcessInput and ProcessOutput return their HRESULTs because a transform that cannot take or
    /// give data right now reports it through failure codes such as NotAccepting. The caller
    /// compares these codes rather than catching exceptions.
    /// </summary>
    [PreserveSig] int ProcessInput(int streamId, IMFSample sample, int flags);
    /// <summary>
    /// Only one OutputDataBuffer is passed by ref, so count must be 1.
    /// </summary>
    [PreserveSig] int ProcessOutput(int flags, int count, ref OutputDataBuffer buffer, out int status);
}

[ComImport]
[Guid("2cd0bd52-bcd5-4b89-b62c-eadc0c031e7d")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFMediaEventGenerator
{
    /// <summary>
    /// With EventNoWait it returns at once, giving a failing HRESULT when no event is queued
    /// instead of blocking.
    /// </summary>
    [PreserveSig] int GetEvent(uint flags, out IMFMediaEvent mediaEvent);
}

[ComImport]
[Guid("df598932-f10c-4e39-bba2-c308f101daa3")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFMediaEvent
{
    // IMFAttributes' slots.
    void A00(); void A01(); void A02(); void A03(); void A04(); void A05(); void A06(); void A07(); void A08(); void A09();
    void A10(); void A11(); void A12(); void A13(); void A14(); void A15(); void A16(); void A17(); void A18(); void A19();
    void A20(); void A21(); void A22(); void A23(); void A24(); void A25(); void A26(); void A27(); void A28(); void A29();

    /// <summary>
    /// GetType sits directly after the thirty attribute slots, and its value is compared with
    /// TransformNeedInput and TransformHaveOutput.
    /// </summary>
    void GetType(out uint type);
}
