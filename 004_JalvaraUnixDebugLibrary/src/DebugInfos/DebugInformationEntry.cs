/*
 * Represents one debugging entry whose attributes are decoded on demand from the bytes its
 * abbreviation describes. The constructor keeps the raw bytes and sizes the value list. The first
 * lookup through the indexer or find calls ensureLoaded, which decodes every attribute in
 * abbreviation order with a reader set to the unit's offset size. Presence checks such as HasName
 * and Has consult only the abbreviation, while Name is computed once and cached.
 */
#nullable enable

using Microsoft.Extensions.Logging;
using Jalvara.Unix.DebugLibrary.Abbreviations;
using Jalvara.Unix.DebugLibrary.Infrastructure;
using Jalvara.Unix.DebugLibrary.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Jalvara.Unix.DebugLibrary.DebugInfos;

internal class DebugInformationEntry : LazyLoadedItem
{
    public IDwarfUnit Unit { get; }
    public DieValue? this[DwarfAttributeKind kind]
    {
        get
        {
            ensureLoaded();
            return values?.Find(x => x.Kind == kind);
        }
    }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly Lazy<string?> name;
    private List<DieValue>? values;
    private readonly AbbreviationItem abbrev;
    private readonly ReadOnlyMemory<byte> data;
    private readonly ILogger<DebugInformationEntry> log;

    public ulong Code { get; }
    internal bool HasName => abbrev.Has(DwarfAttributeKind.Name);

    internal bool HasLinkageName =>
        abbrev.Has(DwarfAttributeKind.LinkageName) ||
        abbrev.Has(DwarfAttributeKind.MIPSLinkageName);

    /// <summary>
    /// Prefers the standard linkage name and falls back to the MIPS-specific one; null when neither
    /// is present.
    /// </summary>
    internal string? LinkageName
    {
        get
        {
            var value = this[DwarfAttributeKind.LinkageName]
                ?? this[DwarfAttributeKind.MIPSLinkageName];
            return value?.GetValueAsString();
        }
    }

    public string? Name => name.Value;
    public DW_TAG Tag => abbrev.Tag;

    public DebugInformationEntry(IDwarfUnit unit, ulong code, AbbreviationItem abbrev, ReadOnlyMemory<byte> data, int attributeCount, ILogger<DebugInformationEntry> log)
    {
        Unit = unit;
        // Capacity attributeCount with Count 0 marks attributes that are still to be read; see
        // ensureLoaded.
        values = new List<DieValue>(attributeCount);
        Code = code;
        this.abbrev = abbrev;
        this.data = data;
        // An empty slice leaves Length at its default of 0.
        if (data.Length > 0)
            Length = data.Length;

        // Deferred so that the name, and with it all attributes, is decoded only when first read.
        name = new(getName);
        this.log = log;
    }

    internal void Add(AttribValue attribValue)
    {
        (values ??= new()).Add(new DieValue(this, attribValue));
    }

    private string? getName()
    {
        var value = this[DwarfAttributeKind.Name];
        if (value is null)
            return null;

        return value.GetValueAsString();
    }

    internal string GetString(DwarfAttributeKind attribute)
    {
        var value = find(attribute);
        return value.GetValueAsString()!;
    }

    internal T GetEnum<T>(DwarfAttributeKind attribute)
        where T : unmanaged, Enum
    {
        var value = find(attribute);
        return value.GetEnum<T>()!;
    }

    internal int GetInt(DwarfAttributeKind attribute)
    {
        var value = find(attribute);
        // The attribute is read as a ushort and widened, so results range from 0 to 65535.
        return value.GetNumber<ushort>();
    }

    private DieValue find(DwarfAttributeKind attribute)
    {
        ensureLoaded();
        // Unlike the indexer, which gives null, a missing attribute throws here.
        var value = values.Find(x => x.Kind == attribute);
        if (value is not null)
            return value;

        throw new NotImplementedException();
    }

    private void ensureLoaded()
    {
        // Decoded once: a non-empty list means values are already present, and capacity 0 means
        // the abbreviation has no attributes to read.
        if (values.Count > 0 || values.Capacity == 0)
            return;

        ReadAttributes();
    }

    internal int GetDeclColumn() => GetInt(DwarfAttributeKind.DeclColumn);
    internal int GetDeclLine() => GetInt(DwarfAttributeKind.DeclLine);

    /// <summary>
    /// Looks at the abbreviation's attribute specs, so nothing has to be decoded first.
    /// </summary>
    internal bool Has(DwarfAttributeKind type) => abbrev.Has(type);

    internal void ReadAttributes(ref MemoryReader reader)
    {
        // Order matters: each attribute's form sets how many bytes it takes, so the next attribute
        // starts where this one ends.
        foreach (var abbrevAttrib in abbrev.Attributes)
        {
            // Implicit constants take no bytes in the entry: GetValue gives the spec's constant
            // and leaves the reader where it is.
            LoggerMessages.AttributeRead(log, abbrevAttrib);
            var value = abbrevAttrib.GetValue(Unit.PointerSize, ref reader);
            Add(value);
        }
    }

    internal void ReadAttributes()
    {
        // The unit's offset size decides how offset-sized forms are read.
        var reader = new MemoryReader(data, Unit.IntSize);
        ReadAttributes(ref reader);
    }
}
