/*
 * Pairs a decoded attribute value with its owning entry, so string forms can be resolved through
 * the entry's unit and its loader. Numbers and enums pass straight to the underlying value.
 * KeyValuePair shows kind, form and printable value in the debugger.
 */
#nullable enable

using Jalvara.Unix.DebugLibrary.Abbreviations;
using Jalvara.Unix.DebugLibrary.Utils;
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;

namespace Jalvara.Unix.DebugLibrary.DebugInfos;

internal sealed class DieValue
{
    private readonly DebugInformationEntry entry;
    private readonly AttribValue value;
    public DwarfAttributeKind Kind => value.Kind;
    public DwarfAttributeForm Form => value.Form;

    public bool ValueLoaded { get; private set; }

    public DieValue(DebugInformationEntry entry, AttribValue value)
    {
        this.entry = entry;
        this.value = value;
    }

    internal Integral GetNumber() => value.GetNumber();

    internal T GetNumber<T>()
        where T : unmanaged =>
        value.GetNumber<T>();

    [DebuggerDisplay("{Value,nq}", Name = @"{Name,nq}")]
    internal struct KeyValuePair
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly DieValue value;

        public KeyValuePair(DieValue value)
        {
            this.value = value;
        }

        public string Name => $"{value.Kind} ({value.Form})";
        public string Value => value.value.GetPrintString();
    }

    internal string? GetValueAsString()
    {
        // Strp holds an offset into the string table that the loader reads from.
        if (Form == DwarfAttributeForm.Strp)
        {
            ulong stringOffset = this.value.Raw;
            return entry.Unit.Loader.GetString(stringOffset);
        }
        else if (Form == DwarfAttributeForm.LineStrp)
        {
            // For LineStrp the raw value is an offset into .debug_line_str.
            var lineStrings = entry.Unit.Loader.File.GetSectionContent(".debug_line_str");
            return DwarfUtils.ReadString(lineStrings.Span.Slice(checked((int)value.Raw)), out _);
        }
        else if (Form == DwarfAttributeForm.String)
        {
            // The String form carries its text inline in the entry's bytes.
            return value.GetString();
        }

        // Any other form, such as a plain number, is not turned into a string here and throws.
        throw new NotImplementedException();
    }

    internal T GetEnum<T>()
        where T : unmanaged, Enum => value.GetEnum<T>();
}
