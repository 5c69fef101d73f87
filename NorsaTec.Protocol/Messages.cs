/*
 * Immutable record types for the server and client hello messages and for a pairing request and
 * its accept or reject reply.
 */
namespace NorsaTec.Protocol;

/// <summary>Framed control messages, decoded into typed records.</summary>
public sealed record HelloMessage(
    ushort Version,
    ushort MinVersion,
    byte[] DeviceId,
    string PcName,
    ushort Port,
    Capabilities Capabilities,
    ulong ServerTimeNs);

/// <summary>
/// Record equality compares fields by value, but the byte array in HelloMessage compares by
/// reference.
/// </summary>
public sealed record ClientHelloMessage(
    ushort Version,
    string ClientName,
    string ClientId,
    Capabilities Capabilities);

public sealed record PairRequestMessage(PairMethod Method, string Secret);

public sealed record PairAcceptMessage(string Token, uint SessionId);

public sealed record PairRejectMessage(PairRejectReason Reason, string Message);
