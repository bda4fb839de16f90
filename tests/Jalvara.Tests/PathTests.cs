/*
 * Checks path helpers and file listing against a real temporary tree. xUnit builds a fresh
 * PathTests for each fact, so each fact gets its own root directory. The constructor creates that
 * directory, and Dispose deletes it with everything inside. Touch writes a file under root after
 * creating its parent directories. The Unix-path and comparer facts only work on strings and never
 * touch the disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jalvara.IO;
using Microsoft.Extensions.FileProviders;
using Xunit;

namespace Jalvara.Tests;

public sealed class PathTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "jalvara-" + Guid.NewGuid().ToString("N"));

    public PathTests() => Directory.CreateDirectory(root);

    public void Dispose() => Directory.Delete(root, true);

    private string Touch(string relative, string content = "x")
    {
        var path = Path.Combine(root, relative);
        // Parents are created first because File.WriteAllText does not create missing directories.
        PathUtils.EnsureDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    [Fact]
    public void LocalPathUtilities_WorkOnATemporaryTree()
    {
        // From /home/u/src to /home/u/lib/x.c the path climbs one level and descends, giving
        // ../lib/x.c, and the common ancestor keeps its trailing slash.
        Assert.Equal("../lib/x.c", PathUtils.MakeRelative("/home/u/src", "/home/u/lib/x.c"));
        Assert.Equal("/home/u/", PathUtils.FindCommonAncestor("/home/u/src/a.c", "/home/u/lib/x.c"));
        Assert.Equal("/tmp/a/", PathUtils.EnsureTrailingSlash("/tmp/a"));
        Assert.True(PathUtils.IsSamePath("/tmp/a/", "/tmp/a"));
        // File times lose their fraction of a second: the 750 ms are dropped, not rounded up.
        Assert.Equal(new DateTime(2024, 1, 2, 3, 4, 5), PathUtils.NormalizeFileTime(new DateTime(2024, 1, 2, 3, 4, 5, 750)));

        var a = Path.Combine(root, "a");
        var b = Path.Combine(root, "b");
        var tool = Touch("b/tool");
        // Directory a exists but is empty, so the search must move on to b, in list order.
        PathUtils.EnsureDirectory(a);
        Assert.True(PathUtils.TryFindExe("tool", new[] { a, b }, out var exe));
        Assert.Equal(tool, exe);
        Assert.True(PathUtils.TryFindFile("tool", new[] { a, b }, out var found));
        Assert.Equal(tool, found);
        // FindExe yields every match, here only the one in b.
        Assert.Equal(new[] { tool }, PathUtils.FindExe("tool", new[] { a, b }).ToArray());

        PathUtils.Delete(tool);
        Assert.False(File.Exists(tool));
    }

    [Fact]
    public void IsOutsideDirectory_CountsTheParentItselfAsOutside()
    {
        Assert.True(PathUtils.IsOutsideDirectory("/a/b", "/a"));
        Assert.True(PathUtils.IsOutsideDirectory("/a/b", "/a/c"));
        // ..c is an ordinary child name, not a parent step, so that path stays inside /a/b.
        Assert.False(PathUtils.IsOutsideDirectory("/a/b", "/a/b/..c"));
        Assert.True(PathUtils.IsInsideDirectory("/a/b", "/a/b/c"));
    }

    [Fact]
    public void GetCaseSensitiveFilename_MatchesWholeDirectoryNames()
    {
        var real = Touch("Src/Main.c");
        // The sibling xsrc ends with the same letters as src, so only whole-name matching picks
        // Src.
        Touch("xsrc/Main.c");

        // The result must carry the on-disk casing, Src/Main.c, for a query spelled SRC/main.C.
        Assert.Equal(real, PathUtils.GetCaseSensitiveFilename(Path.Combine(root, "SRC", "main.C")));
    }

    [Fact]
    public void UnixPaths_NormalizeCombineTranslateExcludeAndEscape()
    {
        Assert.Equal("/a/c", PathUtils.Unix.NormalizePath("/a/./b/../c"));
        // Unlike Path.Combine, a rooted middle part does not discard the earlier ones, and the
        // slashes between parts are merged.
        Assert.Equal("a/b/c", PathUtils.Unix.Combine("a/", "/b", "c"));
        Assert.Equal(@"C:\Users\x", PathUtils.Unix.TranslateWSLPathToWindowsPath("/mnt/c/Users/x"));
        // An exclusion entry names a directory under the base, so anything below /src/obj is
        // excluded.
        Assert.True(PathUtils.Unix.IsPathExcluded("/src", "/src/obj/x.o", new[] { "bin", "obj" }));
        Assert.False(PathUtils.Unix.IsPathExcluded("/src", "/src/app/x.c", new[] { "*.o" }));
        // Spaces and parentheses get a backslash so the shell reads them literally.
        Assert.Equal(@"my\ file\(1\).txt", PathUtils.Unix.EscapeFilenameForUnixShell("my file(1).txt"));
    }

    [Fact]
    public void UnixPaths_KeepParentsAndSegmentBoundaries()
    {
        // A leading .. has nothing to cancel and is kept, while a/.. cancels out.
        Assert.Equal("..", PathUtils.Unix.NormalizePath("../a/.."));
        Assert.Equal("../b", PathUtils.Unix.NormalizePath("a/../../b"));
        // Conversion only swaps separators and leaves .. in place.
        Assert.Equal(@"a\..", PathUtils.Unix.ConvertUnixPathToWindowsPath("a/.."));
        // /mnt is translated only at the start of a path.
        Assert.Equal("/home/user/mnt/data", PathUtils.Unix.TranslateWSLPathToWindowsPath("/home/user/mnt/data"));
        // /home/u/proj is not a directory ancestor of proj2, so it is not stripped; only the
        // leading slash goes.
        Assert.Equal("home/u/proj2/a.c", PathUtils.Unix.RemoveParentPath("/home/u/proj2/a.c", "/home/u/proj"));
        // Entries may span several segments: w/x under the base /w matches /w/w/x.
        Assert.True(PathUtils.Unix.IsPathExcluded("/w", "/w/w/x/a.c", new[] { "obj", "w/x" }));
    }

    [Fact]
    public void PathComparer_IgnoresTrailingSlash_AndDoesNotEquateHashCollisions()
    {
        var comparer = PathComparer.Default;
        Assert.True(comparer.Equals("/tmp/a/", "/tmp/a"));
        Assert.Contains("/tmp/a", new HashSet<string>(new[] { "/tmp/a/" }, comparer));
        // null and the empty string compare as equal.
        Assert.Equal(0, comparer.Compare(null, ""));

        // Two different paths with the same hash (string hashing is randomized per process).
        var seen = new Dictionary<int, string>();
        string x, y;
        // With 32-bit hashes a repeat is expected after roughly 82,000 strings on average, so the
        // loop ends quickly.
        for (var i = 0; ; i++)
        {
            y = "/p/" + i;
            if (seen.TryGetValue(comparer.GetHashCode(y), out x!)) break;
            seen.Add(comparer.GetHashCode(y), y);
        }
        // Equal hashes alone must not make two different paths equal.
        Assert.False(comparer.Equals(x, y));
    }

    [Fact]
    public void FileSystemAndFileProvider_ListFilesWithGlobs()
    {
        var a = Touch("a.txt", "abc");
        Touch("sub/b.txt");
        Touch("sub/c.log");
        Touch("obj/d.txt");

        var fs = FileSystem.Instance;
        // GetFiles lists only the top level, so the files under sub and obj are left out; given a
        // file path, it returns that file.
        Assert.Equal(new[] { a }, fs.GetFiles(root).ToArray());
        Assert.Equal(new[] { a }, fs.GetFiles(a).ToArray());
        var info = fs.GetFile(a);
        Assert.True(info.Exists);
        Assert.Equal(3, info.Length);
        using (var reader = new StreamReader(info.CreateReadStream()))
        using (info.CreateReadStream())
            Assert.Equal("abc", reader.ReadToEnd());
        // Directories are reached from the file system root by the path relative to it, then one
        // level further.
        var sub = fs.Root.GetDirectory(Path.GetRelativePath(fs.Root.FullPath, root)).GetDirectory("sub");
        Assert.Equal(Path.Combine(root, "sub", "b.txt"), sub.GetFile("b.txt", false).FullPath);

        using var provider = new PhysicalFileProvider(root);
        // The provider's GetFiles is top level only, while GetAllFiles recurses and finds all four
        // files.
        Assert.Equal(new[] { "a.txt" }, provider.GetFiles().Select(f => f.Name).ToArray());
        Assert.Equal(4, provider.GetAllFiles().Count());
        // The include glob takes .txt files at any depth and the exclude drops everything under
        // obj, leaving a.txt and b.txt.
        Assert.Equal(new[] { "a.txt", "b.txt" },
            provider.GetAllFiles(new[] { "**/*.txt" }, new[] { "obj/**" }).Select(f => f.Name).OrderBy(n => n).ToArray());
    }
}
