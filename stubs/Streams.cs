// Stand-in for Windows' buffers and their readers and writers: they carry the bytes for real.
namespace Windows.Storage.Streams;

public interface IBuffer
{
    uint Length { get; }
}

internal sealed class ByteBuffer(byte[] bytes) : IBuffer
{
    public byte[] Bytes { get; } = bytes;
    public uint Length => (uint)Bytes.Length;
}

public sealed class DataReader : IDisposable
{
    private readonly byte[] _bytes;
    private int _position;

    private DataReader(byte[] bytes) => _bytes = bytes;

    public static DataReader FromBuffer(IBuffer buffer) => new(((ByteBuffer)buffer).Bytes);

    public void ReadBytes(byte[] value)
    {
        Array.Copy(_bytes, _position, value, 0, value.Length);
        _position += value.Length;
    }

    public void Dispose()
    {
    }
}

public sealed class DataWriter : IDisposable
{
    private readonly MemoryStream _bytes = new();

    public void WriteBytes(byte[] value) => _bytes.Write(value);

    /// <summary>
    /// Hands over what was written and starts the writer afresh.
    /// </summary>
    public IBuffer DetachBuffer()
    {
        var buffer = new ByteBuffer(_bytes.ToArray());
        _bytes.SetLength(0);
        return buffer;
    }

    public void Dispose() => _bytes.Dispose();
}
