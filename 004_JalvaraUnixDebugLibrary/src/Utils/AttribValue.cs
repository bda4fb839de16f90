namespace Jalvara.Unix.DebugLibrary.Utils;

/// <summary>
/// One decoded attribute: an inline string, block bytes, or a number (constant, address,
/// reference, flag or section offset; for Strp the .debug_str offset).
/// </summary>
internal sealed class AttribValue
{
    private readonly string? text;
    private readonly ReadOnlyMemory<byte>? block;

    public DwarfAttributeKind Kind { get; }
    public DwarfAttributeForm Form { get; }
    public ulong Raw { get; }

    public AttribValue(DwarfAttributeKind kind, ulong value, DwarfAttributeForm form)
    {
        Kind = kind;
        Form = form;
        Raw = value;
    }

    public AttribValue(DwarfAttributeKind kind, string value, DwarfAttributeForm form)
    {
        Kind = kind;
        Form = form;
        text = value;
    }

    public AttribValue(DwarfAttributeKind kind, ReadOnlyMemory<byte> value, DwarfAttributeForm form)
    {
        Kind = kind;
        Form = form;
        block = value;
    }

    public string? GetString() => text;

    public Integral GetNumber() => new Integral { Size = sizeof(ulong), I8 = (long)Raw };

    /// <summary>
    /// The low sizeof(T) bytes of the number.
    /// </summary>
    public T GetNumber<T>()
        where T : unmanaged
    {
        T val = default;
        DwarfUtils.UnsafeCast(ref val, Raw);
        return val;
    }

    public T GetEnum<T>()
        where T : unmanaged, Enum => GetNumber<T>();

    public string GetPrintString() =>
        text
        ?? (block is { } bytes ? BitConverter.ToString(bytes.ToArray()) : "0x" + Raw.ToString("x"));
}
