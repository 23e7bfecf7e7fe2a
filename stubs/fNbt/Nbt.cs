// Stand-in for the fNbt library (not served by NuGet here), written from the bridge's calls in
// GameLauncher.WriteServersDat: compounds, lists and strings, saved as real uncompressed
// big-endian NBT, the format the game reads servers.dat in.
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
    private readonly string _value;

    public NbtString(string name, string value) : base(name) => _value = value;

    internal override NbtTagType TagType => NbtTagType.String;

    internal override void WritePayload(Stream output) => WriteString(output, _value);
}

public sealed class NbtCompound : NbtTag
{
    private readonly List<NbtTag> _tags = new();

    public NbtCompound() : base(null)
    {
    }

    public NbtCompound(string name) : base(name)
    {
    }

    internal override NbtTagType TagType => NbtTagType.Compound;

    public void Add(NbtTag tag) => _tags.Add(tag);

    internal override void WritePayload(Stream output)
    {
        foreach (NbtTag tag in _tags)
            tag.WriteNamed(output);
        output.WriteByte((byte)NbtTagType.End);
    }
}

public sealed class NbtList : NbtTag
{
    private readonly NbtTagType _listType;
    private readonly List<NbtTag> _tags = new();

    public NbtList(string name, NbtTagType listType) : base(name) => _listType = listType;

    internal override NbtTagType TagType => NbtTagType.List;

    public int Count => _tags.Count;

    public void Add(NbtTag tag) => _tags.Add(tag);

    // List elements carry no type byte and no name of their own.
    internal override void WritePayload(Stream output)
    {
        output.WriteByte((byte)_listType);
        Span<byte> count = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(count, _tags.Count);
        output.Write(count);
        foreach (NbtTag tag in _tags)
            tag.WritePayload(output);
    }
}

public sealed class NbtFile
{
    private readonly NbtCompound _root;

    public NbtFile(NbtCompound root) => _root = root;

    public void SaveToFile(string path, NbtCompression compression)
    {
        using FileStream output = File.Create(path);
        _root.WriteNamed(output);
    }
}
