/*
 * Builds and parses the protocol's binary fields. ByteWriter appends little-endian integers, raw
 * bytes, and strings and blobs with a 16-bit length prefix to an array that grows as needed.
 * ByteReader walks a span through the same layouts, so fields written by a sequence of writer
 * calls are read back by the matching reader calls in the same order.
 */
using System.Buffers.Binary;
using System.Text;

namespace NorsaTec.Protocol;

public sealed class ByteWriter
{
    private byte[] _buffer;
    private int _length;

    public ByteWriter(int capacity = 256)
    {
        // Never smaller than 16 bytes, so a capacity of zero or below still gives a usable buffer.
        _buffer = new byte[Math.Max(16, capacity)];
    }

    public int Length => _length;
    public void Reset() => _length = 0;

    public byte[] ToArray()
    {
        // Copies exactly the written bytes, so a later write or Reset does not change the returned
        // array.
        var result = new byte[_length];
        Buffer.BlockCopy(_buffer, 0, result, 0, _length);
        return result;
    }

    public void U8(byte value)
    {
        Grow(1);
        _buffer[_length++] = value;
    }

    public void U16(ushort value)
    {
        Grow(2);
        BinaryPrimitives.WriteUInt16LittleEndian(_buffer.AsSpan(_length), value);
        _length += 2;
    }

    public void U32(uint value)
    {
        Grow(4);
        BinaryPrimitives.WriteUInt32LittleEndian(_buffer.AsSpan(_length), value);
        _length += 4;
    }

    public void I32(int value) => U32(unchecked((uint)value));

    public void U64(ulong value)
    {
        Grow(8);
        BinaryPrimitives.WriteUInt64LittleEndian(_buffer.AsSpan(_length), value);
        _length += 8;
    }

    public void Bytes(ReadOnlySpan<byte> value)
    {
        Grow(value.Length);
        value.CopyTo(_buffer.AsSpan(_length));
        _length += value.Length;
    }

    public void Utf8(string value)
    {
        // A null string is written the same as an empty one, as a zero length prefix with no bytes
        // after it.
        var bytes = Encoding.UTF8.GetBytes(value ?? "");
        if (bytes.Length > ushort.MaxValue)
            throw new InvalidDataException("String is too long for the protocol.");
        U16((ushort)bytes.Length);
        Bytes(bytes);
    }

    public void Blob16(ReadOnlySpan<byte> value)
    {
        if (value.Length > ushort.MaxValue)
            throw new InvalidDataException("Blob is too long for the protocol.");
        U16((ushort)value.Length);
        Bytes(value);
    }

    private void Grow(int count)
    {
        var needed = _length + count;
        if (needed <= _buffer.Length) return;

        var capacity = _buffer.Length;
        // Doubles up to 1 MiB, then grows in 1 MiB steps. For example, 16 bytes needing 40 goes to
        // 32 and then 64, and 1 MiB needing 1.5 MiB becomes 2 MiB.
        while (capacity < needed)
            capacity = capacity < 1024 * 1024 ? capacity * 2 : capacity + 1024 * 1024;
        Array.Resize(ref _buffer, capacity);
    }
}

public ref struct ByteReader
{
    private readonly ReadOnlySpan<byte> _span;
    private int _offset;

    public ByteReader(ReadOnlySpan<byte> span)
    {
        _span = span;
        _offset = 0;
    }

    public int Remaining => _span.Length - _offset;

    public byte U8()
    {
        Need(1);
        return _span[_offset++];
    }

    public ushort U16()
    {
        Need(2);
        var value = BinaryPrimitives.ReadUInt16LittleEndian(_span[_offset..]);
        _offset += 2;
        return value;
    }

    public uint U32()
    {
        Need(4);
        var value = BinaryPrimitives.ReadUInt32LittleEndian(_span[_offset..]);
        _offset += 4;
        return value;
    }

    public int I32() => unchecked((int)U32());

    public ulong U64()
    {
        Need(8);
        var value = BinaryPrimitives.ReadUInt64LittleEndian(_span[_offset..]);
        _offset += 8;
        return value;
    }

    /// <summary>
    /// Returns a view into the source span without copying, so it stays valid only while that
    /// memory does; BytesCopy keeps its own copy.
    /// </summary>
    public ReadOnlySpan<byte> Bytes(int count)
    {
        Need(count);
        var slice = _span.Slice(_offset, count);
        _offset += count;
        return slice;
    }

    public byte[] BytesCopy(int count) => Bytes(count).ToArray();

    public string Utf8()
    {
        var length = U16();
        return Encoding.UTF8.GetString(Bytes(length));
    }

    public byte[] Blob16() => BytesCopy(U16());

    private void Need(int count)
    {
        // Checks before any read or offset change, so a message that ends short throws and leaves
        // the reader where it was.
        if (_offset + count > _span.Length)
            throw new InvalidDataException("Protocol message ended early.");
    }
}
