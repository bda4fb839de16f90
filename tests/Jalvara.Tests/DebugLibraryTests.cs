/*
 * Integration tests for ElfDebugBinary, run against ELF files that the fixture builds with g++ in
 * a temporary directory. A g++ must be on the path. The class fixture compiles once for every test
 * in the class and deletes the directory when disposed. The tests look methods up by signature or
 * predicate, compare DWARF line, column and compilation-unit data with positions in the embedded
 * source, list symbols and needed shared libraries, and check the non-ELF, missing-file and
 * stripped cases.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Jalvara.Unix.DebugLibrary;
using Jalvara.Unix.DebugLibrary.Utils;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Jalvara.Tests;

/// <summary>
/// Builds a small two-file C++ program with g++ -g -gdwarf-4 -O0 once, plus a DWARF 5 build and a
/// stripped copy.
/// </summary>
public sealed class DebugLibraryFixture : IDisposable
{
    private const string Geo = """
        namespace geo {
        class Shape {
        public:
            virtual ~Shape() {}
            virtual double area() const = 0;
        };

        class Circle : public Shape {
        public:
            explicit Circle(double r) : r(r) {}
            double area() const override { return 3.0 * r * r; }
            ~Circle() override {}
            void scale(int k) { r *= k; }
        private:
            double r;
        };

        int twice(int x) { return 2 * x; }

        double describe() {
            Circle c(1.5);
            c.scale(twice(1));
            return c.area();
        }
        }

        namespace zoo {
        class Goat : public geo::Shape {
        public:
            double area() const override { return 1.0; }
        };

        double graze() { return Goat().area(); }

        enum Side { Left = -1, Right = 1 };
        Side side() { return Left; }
        }

        """;

    private const string Main = """
        namespace geo { double describe(); }

        int main() {
            return geo::describe() > 0 ? 0 : 1;
        }

        """;

    /// <summary>
    /// A unique new directory is created when the fixture is constructed.
    /// </summary>
    public string Dir { get; } = Directory.CreateTempSubdirectory("dbglib").FullName;
    public string App => Path.Combine(Dir, "app");
    public string App5 => Path.Combine(Dir, "app5");
    public string Stripped => Path.Combine(Dir, "app-stripped");

    public DebugLibraryFixture()
    {
        File.WriteAllText(Path.Combine(Dir, "geo.cpp"), Geo);
        File.WriteAllText(Path.Combine(Dir, "main.cpp"), Main);
        Run("g++", "-g -gdwarf-4 -O0 -o app main.cpp geo.cpp", Dir);
        Run("g++", "-g -gdwarf-5 -O0 -o app5 main.cpp geo.cpp", Dir);
        // -s strips the symbol table, which gives the empty-symbol case.
        Run("g++", "-s -O0 -o app-stripped main.cpp geo.cpp", Dir);
    }

    /// <summary>
    /// Standard output is read to the end before WaitForExit, so a full pipe cannot stall the
    /// child. A non-zero exit fails the assertion, so a failed compile stops the fixture.
    /// </summary>
    public static string Run(string file, string args, string? dir = null)
    {
        var psi = new ProcessStartInfo(file, args)
        {
            WorkingDirectory = dir ?? "",
            RedirectStandardOutput = true,
        };
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
        return output;
    }

    /// <summary>
    /// Deletes the directory recursively, with the sources and all three binaries.
    /// </summary>
    public void Dispose() => Directory.Delete(Dir, true);
}

public class DebugLibraryTests : IClassFixture<DebugLibraryFixture>
{
    private readonly DebugLibraryFixture fx;

    public DebugLibraryTests(DebugLibraryFixture fx) => this.fx = fx;

    [Fact]
    public void GetMethod_FindsClassMethodBySignature()
    {
        using var binary = new ElfDebugBinary(fx.App);

        // The walk to it passes zoo::Left, a negative enumerator with a signed LEB128 value.
        var area = binary.GetMethod("geo::Circle::area() const");
        Assert.Equal("geo::Circle::area() const", area.Signature);
        Assert.Equal((11u, 12u), (area.Line, area.Column));
        // The full path joins the unit's directory and file name. It equals the fixture directory
        // because g++ ran there.
        Assert.Equal(Path.Combine(fx.Dir, "geo.cpp"), area.CompilationUnit.FullPath);
        Assert.Equal(DwarfLanguageKind.CPlusPlus, area.CompilationUnit.Language);

        // Destructor entries have fixed-size attributes, decoded only on demand.
        Assert.True(binary.TryGetMethod(m => m.Signature == "geo::Shape::~Shape()", out var dtor));
        Assert.Equal((4u, 13u), (dtor.Line, dtor.Column));

        // Before geo::Shape::area the predicate reads Line of zoo::Goat's destructor, which the
        // compiler wrote without a declared line.
        Assert.True(binary.TryGetMethod(m => m.Line == 5, out var pure));
        Assert.Equal("geo::Shape::area() const", pure.Signature);

        // In DWARF 5 the unit's name and directory are .debug_line_str offsets, and the column
        // is an implicit constant of the method's abbreviation.
        using var binary5 = new ElfDebugBinary(fx.App5);
        var area5 = binary5.GetMethod("geo::Circle::area() const");
        Assert.Equal((11u, 12u), (area5.Line, area5.Column));
        Assert.Equal(Path.Combine(fx.Dir, "geo.cpp"), area5.CompilationUnit.FullPath);
    }

    [Fact]
    public void GetFunction_GivesLineAndColumn()
    {
        using var binary = new ElfDebugBinary(fx.App);
        // GetFunction below runs on the geo.cpp unit, reached through a method found in it.
        var unit = binary.GetMethod("geo::Circle::area() const").CompilationUnit;

        var twice = unit.GetFunction("twice");

        Assert.Equal((18, 5), (twice.Line, twice.Column));
    }

    [Fact]
    public void SymbolsAndDependencies()
    {
        Assert.True(ElfDebugBinary.TryOpen(fx.App, NullLoggerFactory.Instance, out var binary));
        using (binary)
        {
            // The local g++ is expected to build for the test process's pointer size.
            Assert.Equal(IntPtr.Size == 8, binary.Is64Bit);
            var names = binary.GetSymbolNames().ToList();
            Assert.Contains("main", names);
            // Names are given in demangled C++ form.
            Assert.Contains("geo::twice(int)", names);
            Assert.Contains("geo::Circle::area() const", names);
            // A g++-built C++ program needs libstdc++.so.6.
            Assert.Contains("libstdc++.so.6", binary.GetShLibDependencies());
        }
    }

    [Fact]
    public void TryOpen_NonElf_False_And_StrippedBinary_HasNoSymbols()
    {
        // A source file (not ELF) and a missing path both return false rather than throw.
        Assert.False(ElfDebugBinary.TryOpen(Path.Combine(fx.Dir, "geo.cpp"), NullLoggerFactory.Instance, out _));
        Assert.False(ElfDebugBinary.TryOpen(Path.Combine(fx.Dir, "missing"), NullLoggerFactory.Instance, out _));

        using var stripped = new ElfDebugBinary(fx.Stripped);
        Assert.Empty(stripped.GetSymbolNames());
    }

    [Fact]
    public void MethodNotThere_TryGetMethodFalse_GetMethodThrows()
    {
        using var binary = new ElfDebugBinary(fx.App);

        Assert.False(binary.TryGetMethod(m => m.Signature == "geo::Circle::perimeter() const", out _));
        // A missing method throws NotImplementedException from GetMethod, while TryGetMethod
        // returns false.
        Assert.Throws<NotImplementedException>(() => binary.GetMethod("geo::Circle::perimeter() const"));
    }

    [Fact]
    public void TryGetMethod_PredicateCallingGetFunction_SeesEachMethodOnce()
    {
        using var binary = new ElfDebugBinary(fx.App);
        var seen = new List<string?>();

        // GetFunction walks the unit's entries while TryGetMethod is walking them.
        var found = binary.TryGetMethod(m =>
        {
            seen.Add(m.Signature);
            return m.CompilationUnit.GetFunction("twice").Line == 0;
        }, out _);

        Assert.False(found);
        // Each method appears once, in walk order, even though the predicate starts a nested walk
        // of the same unit.
        Assert.Equal(["zoo::Goat::area() const", "zoo::Goat::~Goat()", "geo::Shape::~Shape()", "geo::Shape::area() const", "geo::Circle::area() const", "geo::Circle::~Circle()"], seen);
    }
}
