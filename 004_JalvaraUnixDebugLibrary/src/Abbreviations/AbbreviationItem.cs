using Microsoft.Extensions.Logging;
using Jalvara.Unix.DebugLibrary.DebugInfos;
using Jalvara.Unix.DebugLibrary.Utils;

namespace Jalvara.Unix.DebugLibrary.Abbreviations;

/// <summary>
/// One abbreviation declaration: code, tag, children flag and attribute specs. When every form has
/// a fixed size, FixedLength is the byte length of an entry using it.
/// </summary>
internal sealed class AbbreviationItem
{
    public ulong Code { get; }
    public DW_TAG Tag { get; }
    public bool HasChildren { get; }
    public IReadOnlyList<AbbrevAttribute> Attributes { get; }
    public int AttributeCount => Attributes.Count;
    public bool HasFixedLength => FixedLength != Constants.VariableAbbrevLength;
    public int FixedLength { get; }

    public AbbreviationItem(ulong code, DW_TAG tag, bool hasChildren, IReadOnlyList<AbbrevAttribute> attributes, IDwarfUnit unit, ILogger<AbbreviationItem> log)
    {
        Code = code;
        Tag = tag;
        HasChildren = hasChildren;
        Attributes = attributes;

        foreach (var attribute in attributes)
        {
            var length = DwarfUtils.GetLength(attribute.Form, unit.PointerSize, unit.IntSize);
            if (length == Constants.VariableAbbrevLength)
            {
                log.VariableSizeAbbrev(code, attribute.Kind, attribute.Form);
                FixedLength = Constants.VariableAbbrevLength;
                break;
            }
            FixedLength += length;
        }
    }

    /// <summary>
    /// Looks at the attribute specs, not at decoded values.
    /// </summary>
    public bool Has(DwarfAttributeKind kind) => Attributes.Any(x => x.Kind == kind);
}
