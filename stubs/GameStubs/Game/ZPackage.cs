// Stand-in for the game's ZPackage: a byte buffer that really writes and reads its values
// (strings as length-prefixed UTF-8, as BinaryWriter does).
using System.IO;
using System.Text;

public sealed class ZPackage
{
    private readonly MemoryStream _stream;
    private readonly BinaryWriter _writer;
    private readonly BinaryReader _reader;

    public ZPackage()
    {
        _stream = new MemoryStream();
        _writer = new BinaryWriter(_stream, Encoding.UTF8, true);
        _reader = new BinaryReader(_stream, Encoding.UTF8, true);
    }

    public ZPackage(byte[] data) : this()
    {
        _writer.Write(data);
        _writer.Flush();
        _stream.Position = 0;
    }

    public void Write(int value) => _writer.Write(value);
    public void Write(long value) => _writer.Write(value);
    public void Write(bool value) => _writer.Write(value);
    public void Write(float value) => _writer.Write(value);
    public void Write(string value) => _writer.Write(value ?? string.Empty);

    public void Write(byte[] value)
    {
        _writer.Write(value.Length);
        _writer.Write(value);
    }

    public void Write(ZPackage package) => Write(package.GetArray());

    public int ReadInt() => _reader.ReadInt32();
    public long ReadLong() => _reader.ReadInt64();
    public bool ReadBool() => _reader.ReadBoolean();
    public float ReadSingle() => _reader.ReadSingle();
    public string ReadString() => _reader.ReadString();
    public byte[] ReadByteArray() => _reader.ReadBytes(_reader.ReadInt32());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    public byte[] GetArray()
    {
        _writer.Flush();
        return _stream.ToArray();
    }

    public int GetPos() => (int)_stream.Position;
    public void SetPos(int position) => _stream.Position = position;
    public int Size() => (int)_stream.Length;
}
