#nullable disable

using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;
using Jalvara.Unix.DebugLibrary.Elf;
using Jalvara.Unix.DebugLibrary.Infrastructure;
using Jalvara.Unix.DebugLibrary.Utils;

namespace Jalvara.Unix.DebugLibrary.Abbreviations;

/// <summary>
/// One attribute spec from an abbreviation: its kind, its form and, when given, a constant value.
/// </summary>
internal sealed class AbbrevAttribute
{
    private readonly AttribValue? constantValue;
    public DwarfAttributeKind Kind { get; }
    public DwarfAttributeForm Form { get; }

    public AbbrevAttribute(DwarfAttributeKind kind, DwarfAttributeForm form, ulong? value)
    {
        Kind = kind;
        Form = form;
        // A constant is kept only when the spec supplies one, as implicit-constant forms do.
        if (value.HasValue)
        {
            constantValue = new(kind, value.Value, form);
        }
    }

    /// <summary>
    /// Gives the spec's constant, which takes no entry bytes, or else reads from the entry's bytes
    /// using the form and the unit's address size.
    /// </summary>
    internal AttribValue GetValue(DwarfAddressSize pointerSize, ref MemoryReader reader) =>
        constantValue ?? DwarfUtils.ReadAttribute(Kind, Form, pointerSize, ref reader);
}
