/*
 * Flags for read access, write access or both; ReadWrite is their bitwise OR.
 */
using System;

namespace Jalvara.IO;

[Flags]
public enum StreamCursor : int
{
    Read = 1,
    Write = 2,
    ReadWrite = Read | Write,
}
