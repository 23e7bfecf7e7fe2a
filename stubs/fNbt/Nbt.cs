// Stand-in for the fNbt library (not served by NuGet here), written from the bridge's calls in
// GameLauncher.WriteServersDat: compounds, lists and strings, read and saved as real uncompressed
// big-endian NBT, the format the game keeps servers.dat in. Tags of other types are read and
// written back byte for byte.
using System.Buffers.Binary;
using System.Text;

namespace fNbt;

public enum NbtTagType : byte
{
    End = 0,
    String = 8,
    List = 9,
    Compound = 10,
}

public enum NbtCompression
{
    None,
}

public abstract class NbtTag
{
    protected NbtTag(string? name) => Name = name;

    public string? Name { get; }

    internal abstract NbtTagType TagType { get; }

    internal abstract void WritePayload(Stream output);

    internal void WriteNamed(Stream output)
    {
        output.WriteByte((byte)TagType);
        WriteString(output, Name ?? string.Empty);
        WritePayload(output);
    }

    internal static void WriteString(Stream output, string value)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(value);
        Span<byte> length = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16BigEndian(length, checked((ushort)bytes.Length));
        output.Write(length);
        output.Write(bytes);
    }
}

public sealed class NbtString : NbtTag
{
    public NbtString(string? name, string value) : base(name) => Value = value;

    public string Value { get; }

    internal override NbtTagType TagType => NbtTagType.String;

    internal override void WritePayload(Stream output) => WriteString(output, Value);
}

/// <summary>A tag of a type the bridge doesn't use, kept as the bytes of its payload.</summary>
internal sealed class NbtRaw : NbtTag
{
    private readonly byte[] _payload;

    public NbtRaw(string? name, NbtTagType type, byte[] payload) : base(name) => (TagType, _payload) = (type, payload);

    internal override NbtTagType TagType { get; }

    internal override void WritePayload(Stream output) => output.Write(_payload);
}

public sealed class NbtCompound : NbtTag
{
    private readonly List<NbtTag> _tags = new();

    public NbtCompound() : base(null)
    {
    }

    public NbtCompound(string? name) : base(name)
    {
    }

    /// <summary>
    /// The child tags are shared with other, unlike fNbt, whose copy constructor clones them
    /// deeply.
    /// </summary>
    public NbtCompound(NbtCompound other) : base(other.Name) => _tags.AddRange(other._tags);

    internal override NbtTagType TagType => NbtTagType.Compound;

    /// <summary>
    /// fNbt throws for an unnamed tag or a duplicate name. This stub adds either without a check.
    /// </summary>
    public void Add(NbtTag tag) => _tags.Add(tag);

    public T? Get<T>(string name) where T : NbtTag => (T?)_tags.FirstOrDefault(tag => tag.Name == name);

    internal override void WritePayload(Stream output)
    {
        foreach (NbtTag tag in _tags)
            tag.WriteNamed(output);
        output.WriteByte((byte)NbtTagType.End);
    }
}

public sealed class NbtList : NbtTag, IEnumerable<NbtTag>
{
    private readonly List<NbtTag> _tags = new();

    public NbtList(string name, NbtTagType listType) : base(name) => ListType = listType;

    internal NbtTagType ListType { get; }

    internal override NbtTagType TagType => NbtTagType.List;

    public int Count => _tags.Count;

    /// <summary>
    /// fNbt throws when the tag's type differs from ListType or the tag has a name. This stub
    /// checks neither.
    /// </summary>
    public void Add(NbtTag tag) => _tags.Add(tag);

    public IEnumerator<NbtTag> GetEnumerator() => _tags.GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    // List elements carry no type byte and no name of their own.
    internal override void WritePayload(Stream output)
    {
        output.WriteByte((byte)ListType);
        Span<byte> count = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(count, _tags.Count);
        output.Write(count);
        foreach (NbtTag tag in _tags)
            tag.WritePayload(output);
    }
}

public sealed class NbtFile
{
    public NbtFile(NbtCompound root) => RootTag = root;

    public NbtFile(string path)
    {
        var reader = new NbtReader(File.ReadAllBytes(path));
        var type = reader.ReadType();
        RootTag = type == NbtTagType.Compound
            ? (NbtCompound)reader.ReadPayload(type, reader.ReadString())
            : throw new InvalidDataException($"{path} does not start with a compound tag.");
    }

    public NbtCompound RootTag { get; }

    /// <summary>
    /// compression is ignored. fNbt would write gzip or zlib when asked for it.
    /// </summary>
    public void SaveToFile(string path, NbtCompression compression)
    {
        using FileStream output = File.Create(path);
        RootTag.WriteNamed(output);
    }
}

internal sealed class NbtReader(byte[] data)
{
    private int _position;

    public byte[] Take(int count)
    {
        if (count < 0 || count > data.Length - _position) throw new EndOfStreamException("The NBT data ends inside a tag.");
        _position += count;
        return data[(_position - count).._position];
    }

    public NbtTagType ReadType() => (NbtTagType)Take(1)[0];

    private int ReadInt() => BinaryPrimitives.ReadInt32BigEndian(Take(4));

    public string ReadString() => Encoding.UTF8.GetString(Take(BinaryPrimitives.ReadUInt16BigEndian(Take(2))));

    public NbtTag ReadPayload(NbtTagType type, string? name)
    {
        int start = _position;
        switch ((byte)type)
        {
            case 8:
                return new NbtString(name, ReadString());
            case 9:
                var list = new NbtList(name ?? "", ReadType());
                for (int i = ReadInt(); i > 0; i--) list.Add(ReadPayload(list.ListType, null));
                return list;
            case 10:
                var compound = new NbtCompound(name);
                for (var child = ReadType(); child != NbtTagType.End; child = ReadType())
                    compound.Add(ReadPayload(child, ReadString()));
                return compound;
            // Byte, short, int, long, float, double; then byte, int and long arrays.
            case >= 1 and <= 6:
                Take(new[] { 1, 2, 4, 8, 4, 8 }[(byte)type - 1]);
                break;
            case 7 or 11 or 12:
                Take(checked(ReadInt() * ((byte)type == 7 ? 1 : (byte)type == 11 ? 4 : 8)));
                break;
            default:
                throw new InvalidDataException($"Unknown NBT tag type {(byte)type}.");
        }
        return new NbtRaw(name, type, data[start.._position]);
    }
}
