/*
 * Checks string, URI, XML, Guid and SecureString helpers by calling each one with small inputs and
 * comparing against fixed results. Some helpers exist in both Jalvara.Extensions and
 * System.Extensions, so those calls name the class to pick one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using Microsoft.Extensions.Primitives;
using Xunit;

namespace Jalvara.Tests;

public class TextAndUriTests
{
    [Fact]
    public void StringHelpers_FormatTrimRepeatQuoteAndCompare()
    {
        // A null value leaves its placeholder as it is: "{b}" stays.
        Assert.Equal("1-{b}", Jalvara.Extensions.Format("{a}-{b}", new Dictionary<string, object> { ["a"] = 1, ["b"] = null! }));
        Assert.True("  ".IsMissing());
        Assert.Equal("x", " ".IfMissing("x"));
        // System.Extensions.TrimEnd removes every repeated trailing "--", while Jalvara's TrimEnd
        // below removes ".txt" only once.
        Assert.Equal("a--b", System.Extensions.TrimEnd("a--b----", "--"));
        Assert.Equal("file.txt", Jalvara.Extensions.TrimEnd("file.txt.txt", ".txt"));
        Assert.Equal("ababab", "ab".Repeat(3));
        Assert.Equal("\"a\"", "a".Quote());
        // With true, the space run and the line break produce no empty entries, leaving three
        // parts.
        Assert.Equal(new[] { "a", "b", "c" }, Jalvara.Extensions.Split("a  b\r\nc", true));
        Assert.True("Abc".EqualsOrdI("aBC"));
        Assert.True(new[] { "x", "y" }.ContainsO("y"));
        Assert.True("Hello".ContainsOI("ELL"));
        // Ordinal matching does not skip the soft hyphen U+00AD, so "coop" is not found, though
        // culture-aware matching could ignore it.
        Assert.False("co\u00ADop".ContainsO("coop"));
        // Likewise, searching for a lone soft hyphen in a string without one gives false.
        Assert.False("ab".ContainsO("\u00AD"));
        Assert.True(StringComparison.OrdinalIgnoreCase.ToComparer().Equals("a", "A"));
        Assert.True(StringComparison.InvariantCultureIgnoreCase.ToComparer().Equals("a", "A"));
        Assert.True(new StringBuilder("abc").StartsWith("ab"));
        Assert.True(new StringBuilder("abc").EndsWith("bc"));
        // A suffix longer than the builder gives false rather than an exception.
        Assert.False(new StringBuilder("abc").EndsWith("abcd"));
    }

    [Fact]
    public void StringSegmentIndexOf_RestartsAfterPartialMatch()
    {
        // In "aab", the match that starts at 0 fails at the second character, and the search must
        // restart at index 1 instead of skipping past it.
        Assert.Equal(1, new StringSegment("aab").IndexOf("ab"));
        Assert.Equal(1, new StringSegment("abcd").IndexOf("bc"));
        // "bd" does not occur as a contiguous run.
        Assert.Equal(-1, new StringSegment("abcd").IndexOf("bd"));
    }

    [Fact]
    public void UrlAndUriHelpers()
    {
        Assert.Equal("a/", "a".EnsureTrailingSlash());
        Assert.Equal("/a", "a".EnsureLeadingSlash());
        Assert.Equal("/a", "//a".RemoveLeadingSlash());
        Assert.Equal("a", "a//".RemoveTrailing('/'));

        // Combine appends the segment to the path and keeps the query.
        Assert.Equal("http://h/a/b?x=1", new Uri("http://h/a?x=1").Combine("b").ToString());
        Assert.Equal("http://h/a/b", new Uri("http://h/a/").Combine(new Uri("/b", UriKind.Relative)).ToString());
        // RemoveTrailingSlash strips trailing slashes from the path and keeps the query and
        // fragment.
        Assert.Equal("http://h/a", new Uri("http://h/a/").RemoveTrailingSlash().ToString());
        Assert.Equal("a/b?x=1#f", new Uri("a/b//?x=1#f", UriKind.Relative).RemoveTrailingSlash().ToString());
        // Here "?x" lies inside the fragment, so the slash removed is the one before '#'.
        Assert.Equal("a#f?x", new Uri("a/#f?x", UriKind.Relative).RemoveTrailingSlash().ToString());
        Assert.Equal("someresource.aspx", new Uri("http://localhost/path/someresource.aspx").GetLastSegment());
        // For a relative URI with a trailing slash, the last segment comes back without the slash.
        Assert.Equal("abc", new Uri("abc/", UriKind.Relative).GetLastSegment());
        // The relative path is resolved against "/base" into a file URI.
        Assert.Equal(new Uri("file:///base/data/a.txt"), new Uri("data/a.txt", UriKind.Relative).MakeAbsoluteLocalPath("/base"));
    }

    [Fact]
    public void UriComparer_RelativeUris_AndHashAgreesWithEquals()
    {
        Assert.True(new Uri("a/b", UriKind.Relative).HasSamePath(new Uri("a/b", UriKind.Relative)));
        // HasSamePath ignores host case, doubled and trailing slashes, and the query.
        Assert.True(new Uri("http://h/a//b/").HasSamePath(new Uri("http://H/a/b?q=1")));

        // UriComparer's hash must agree with its equality, or the HashSet lookups below would miss
        // the case, slash and doubled-slash variants.
        var set = new HashSet<Uri>(UriComparer.Instance) { new Uri("http://host/a"), new Uri("a/b", UriKind.Relative) };
        Assert.Contains(new Uri("http://Host/A/"), set);
        Assert.Contains(new Uri("A/B/", UriKind.Relative), set);
        Assert.Contains(new Uri("a//b", UriKind.Relative), set);
    }

    [Fact]
    public void XmlHelpers_FindByNamespaceAndPrefixes()
    {
        var doc = new XmlDocument();
        doc.LoadXml("<root xmlns=\"urn:a\" xmlns:b=\"urn:b\"><b:item>x</b:item></root>");

        // The node is selected by local name and namespace URI, not by prefix.
        Assert.Equal("x", doc.SelectSingleNode("item", "urn:b")!.InnerText);
        // "d" becomes the prefix for the default namespace, urn:a.
        var nsmgr = doc.GetNamespaceManager("d");
        Assert.Equal("urn:a", nsmgr.LookupNamespace("d"));
        Assert.Equal("b", nsmgr.GetPrefixOfNamespace("urn:b"));
        Assert.Contains("<b:item>x</b:item>", doc.GetText());
        // ToBoolean accepts YES and TRUE in upper case, and "0" gives false.
        Assert.True(XmlUtil.ToBoolean("YES"));
        Assert.True(XmlUtil.ToBoolean("TRUE"));
        Assert.False(XmlUtil.ToBoolean("0"));
    }

    [Fact]
    public void Guids_NameBasedAndLenientParsing()
    {
        // A name-based Guid derived from a name and a namespace Guid is compared with a fixed
        // value, so the derivation must be deterministic.
        Assert.Equal(new Guid("2ed6657d-e927-568b-95e1-2665a8aea6a2"),
            Utils.ToGuid("www.example.com", new Guid("6ba7b810-9dad-11d1-80b4-00c04fd430c8")));

        Assert.True(Utils.TryParseBool("yes", out var yes) && yes);
        // Leading whitespace is tolerated.
        Assert.True(Utils.TryParseBool(" 0", out var zero) && !zero);
        Assert.False(Utils.TryParseBool("maybe", out _));
        // Whitespace-only input gives Guid.Empty.
        Assert.Equal(Guid.Empty, " ".AsGuid());
    }

    [Fact]
    public void SecureString_RoundTripsAnyUtf16Unit()
    {
        // The non-ASCII character checks that whole UTF-16 units come back, not just values below
        // 128.
        using var secure = "a한".ToSecureString();

        Assert.Equal(new[] { 'a', '한' }, secure.GetUnicodeChars().ToArray());
        // The bytes must match Encoding.Unicode, that is UTF-16 little-endian.
        Assert.Equal(Encoding.Unicode.GetBytes("a한"), secure.GetUnicodeBytes());
        Assert.Equal("a한", secure.ToManagedString());
        // An empty string gives null rather than an empty SecureString.
        Assert.Null("".ToSecureString());
    }
}
