namespace NorsaTec.Protocol;

/// <summary>Seals a stored pairing token and opens it again.</summary>
public interface ITokenProtector
{
    byte[] Protect(byte[] plain);
    /// <summary>
    /// Takes bytes from Protect and gives back the plain bytes.
    /// </summary>
    byte[] Unprotect(byte[] sealedBytes);
}
