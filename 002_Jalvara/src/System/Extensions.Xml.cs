/*
 * XPath and namespace helpers for XmlDocument: finding an element by local name and namespace URI
 * whatever prefix it uses, looking up a prefix from a URI, and building an XmlNamespaceManager
 * from the namespaces in scope. The default namespace is bound to a caller-chosen prefix so XPath
 * 1.0 expressions can address it.
 */
using System.Xml;
using System.Xml.XPath;
using Jalvara;
namespace System;
partial class Extensions
{
    public static XmlNode? SelectSingleNode(this XmlDocument document, string localName, string @namespace)
    {
        // Matching on local-name() and namespace-uri() needs no namespace manager. The first
        // matching element in document order is returned.
        string xpath = $"//*[local-name()={ToXPathLiteral(localName)} and namespace-uri()={ToXPathLiteral(@namespace)}]";
        return document.SelectSingleNode(xpath);
    }

    private static string ToXPathLiteral(string value)
    {
        value ??= string.Empty;
        // XPath 1.0 literals have no escape, so single quotes are used unless the value contains
        // one, and then double quotes. A value with both kinds is split into concat() pieces, so
        // a'b"c becomes concat('a',"'",'b"c').
        if (value.IndexOf('\'') < 0) return "'" + value + "'";
        if (value.IndexOf('"') < 0) return "\"" + value + "\"";
        return "concat('" + value.Replace("'", "',\"'\",'") + "')";
    }

    public static string? GetPrefixOfNamespace(this XmlNamespaceManager namespaceManager, string @namespace)
    {
        foreach (var item in namespaceManager.GetNamespacesInScope(XmlNamespaceScope.ExcludeXml))
        {
            if (string.Equals(@namespace, item.Value))
                return item.Key;
        }
        return null;
    }

    public static XmlNamespaceManager GetNamespaceManager(this XmlElement element, string defaultPrefix, XmlNameTable nameTable)
    {
        Guard.NotNullOrWhitespace(defaultPrefix);
        var nav = element.CreateNavigator();
        return CreateNamespaceManager(defaultPrefix, nameTable, nav);
    }

    public static XmlNamespaceManager GetNamespaceManager(this XmlDocument document, string defaultPrefix)
    {
        Guard.NotNullOrWhitespace(defaultPrefix);

        var nav = document.DocumentElement.CreateNavigator();
        var nt = document.NameTable;

        return CreateNamespaceManager(defaultPrefix, nt, nav);
    }

    private static XmlNamespaceManager CreateNamespaceManager(string defaultPrefix, XmlNameTable nameTable, XPathNavigator nav)
    {
        var nsmgr = new XmlNamespaceManager(nameTable);
        foreach (var item in nav.GetNamespacesInScope(XmlNamespaceScope.ExcludeXml))
        {
            // The default namespace has an empty key and is registered under defaultPrefix. A
            // declared prefix equal to defaultPrefix would collide with it, so that case throws
            // InvalidOperationException.
            if (item.Key.IsMissing())
            {
                nsmgr.AddNamespace(defaultPrefix, item.Value);
                continue;
            }

            if (item.Key == defaultPrefix)
                throw new InvalidOperationException();
            nsmgr.AddNamespace(item.Key, item.Value);
        }

        return nsmgr;
    }
}
