// Prints the line and column where a C++ class method is declared, read from an ELF file's DWARF
// debug information, and the compilation unit whose entries hold it. The declaration may be in
// another file, such as a header.
// Usage: DebugInfo <elf-file> "<signature>", e.g. DebugInfo ./app "geo::Circle::area() const"
using System;
using Jalvara.Unix.DebugLibrary;

if (args.Length != 2) {
    Console.Error.WriteLine("usage: DebugInfo <elf-file> \"<method signature>\"");
    return 2;
}

var binary = new ElfDebugBinary(args[0]);
try {
    if (!binary.TryGetMethod(m => m.Signature == args[1], out var method)) {
        Console.Error.WriteLine($"{args[1]}: not found");
        return 1;
    }
    Console.WriteLine($"declared at line {method.Line}, column {method.Column}");
    Console.WriteLine($"compilation unit: {method.CompilationUnit.FullPath}");
    return 0;
} finally {
    binary.Close();
}
