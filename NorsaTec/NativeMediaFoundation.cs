/*
 * Defines a camera-start exception that carries technical details behind the fixed friendly
 * message, stream-ID selection from a query result, and encoder state enums.
 */
namespace NorsaTec;

internal sealed class CameraStartException : Exception
{
    public CameraStartException(string details, Exception inner)
        : base(VideoCapturePlan.FriendlyFailure, inner)
    {
        Details = details;
    }

    public string Details { get; }
}

internal static class MftStreamIds
{
    public const int NotImplemented = unchecked((int)0x80004001);

    /// <summary>
    /// Yields (0, 0) when the result is NotImplemented or either array is null or empty; otherwise
    /// it takes the first ID from each array.
    /// </summary>
    public static (int InputId, int OutputId) FromResult(int hresult, int[] inputIds, int[] outputIds)
        => hresult == NotImplemented || inputIds is not { Length: > 0 } || outputIds is not { Length: > 0 }
            ? (0, 0)
            : (inputIds[0], outputIds[0]);
}

internal enum EncoderSignal { NeedInput, HaveOutput, StreamChange }

internal enum OutputKind { Sample, NeedMoreInput, StreamChange, Failed }
