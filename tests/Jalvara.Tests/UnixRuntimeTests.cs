/*
 * Exercises UnixRuntime's native loading and libc helpers, and FDSocket's select wrapper, against
 * the real libc and libm of the running process. Libraries are opened with DlOpen, symbols are
 * resolved with DlSym or LoadFunction and called through matching delegates, and addresses are
 * mapped back to their library with DlAddress. Side effects are checked natively through libc
 * functions bound with GetProcAddress. The shared LibC handle is opened once, when the class's
 * statics initialize. Socket tests take their descriptors from managed Socket objects, which stay
 * the owners and are disposed by using.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using Jalvara.Infrastructure;
using Jalvara.Net.Sockets;
using Jalvara.Runtime;
using Xunit;

namespace Jalvara.Tests;

public class UnixRuntimeTests
{
    /// <summary>
    /// Delegate shapes matching the C signatures called below: cos takes and returns a double, dup2
    /// takes two ints, close takes one, and getenv returns a char pointer that is read back with
    /// PtrToStringAnsi.
    /// </summary>
    private delegate double Cos(double x);
    private delegate int FdToFd(int fd, int fd2);
    private delegate int Close(int fd);
    private delegate nint Getenv(string name);

    /// <summary>
    /// Opened during type initialization, so a failure here surfaces as a
    /// TypeInitializationException in every test of the class.
    /// </summary>
    private static readonly DllHandle LibC = UnixRuntime.DlOpen("libc.so.6");

    [Fact]
    public void LoadFunction_CallsLibmCos()
    {
        DllHandle libm = UnixRuntime.DlOpen("libm.so.6");
        // The result must equal Math.Cos exactly, so the double argument and return value cross
        // the native boundary unchanged.
        Assert.Equal(Math.Cos(0.5), UnixRuntime.DlSym<Cos>(libm, "cos")(0.5));

        // A bare name outside LD_LIBRARY_PATH, /usr/local/lib and /usr/lib goes to dlopen; a full path is taken as is.
        Assert.Equal(0.8775825618903728, UnixRuntime.LoadFunction<Cos>("libm.so.6", "cos")(0.5));
        // DlAddress on the symbol's own address yields the library's resolved path, which is
        // handed back to LoadFunction to cover the full-path case.
        Assert.True(UnixRuntime.DlAddress(UnixRuntime.DlSym(libm, "cos"), out var info));
        Assert.Equal(Math.Cos(0.5), UnixRuntime.LoadFunction<Cos>(info.PathName, "cos")(0.5));
    }

    [Fact]
    public void FailedLookups_ThrowWithDlerrorText_EveryTime()
    {
        DllHandle libm = UnixRuntime.DlOpen("libm.so.6");
        // Two rounds check that every failure builds its message anew, so the second failure must
        // carry the same error text as the first.
        for (var i = 0; i < 2; i++)
        {
            Assert.Contains("': libnothere.so.9", Assert.Throws<DllNotFoundException>(() => UnixRuntime.DlOpen("libnothere.so.9")).Message);
            Assert.EndsWith("no_such_fn", Assert.Throws<EntryPointNotFoundException>(() => UnixRuntime.DlSym(libm, "no_such_fn")).Message);
        }
        Assert.Contains("': libnothere.so.9", Assert.Throws<DllNotFoundException>(() => UnixRuntime.LoadFunction<Cos>("libnothere.so.9", "cos")).Message);
        // A path that names a directory gives FileNotFoundException rather than the
        // DllNotFoundException raised for a bare name.
        Assert.Throws<FileNotFoundException>(() => UnixRuntime.DlOpen("/no/such/lib.so"));
    }

    [Fact]
    public void DlAddress_GivesLibraryBaseAndSymbol_FalseWithoutSymbol()
    {
        DllHandle libm = UnixRuntime.DlOpen("libm.so.6");
        nint cos = UnixRuntime.DlSym(libm, "cos");

        // cos + 1 lies inside the function, so the lookup must report cos itself as SymbolAddress
        // and the library's load base as Address, which is above zero and below cos.
        Assert.True(UnixRuntime.DlAddress(cos + 1, out var info));
        Assert.Equal("libm.so.6", Path.GetFileName(info.PathName));
        Assert.Equal(cos, info.SymbolAddress);
        Assert.Equal(cos, UnixRuntime.DlSym(libm, info.SymbolName));
        Assert.InRange(info.Address, 1, cos - 1);

        // Heap memory from Alloc belongs to no loaded object, so DlAddress must return false; the
        // finally block frees the memory even if the assertion fails.
        nint block = UnixRuntime.Alloc(64);
        try { Assert.False(UnixRuntime.DlAddress(block, out _)); }
        finally { UnixRuntime.Free(block); }
    }

    [Fact]
    public void FdSocket_Select_FalseOnTimeout_TrueOnceReadable_ThrowsWhenCancelled()
    {
        using var udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        udp.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        var fd = new FDSocket((int)udp.Handle);

        // Nothing has been sent yet, so the 20 ms wait times out and returns false.
        Assert.False(fd.Select(TimeSpan.FromMilliseconds(20), CancellationToken.None));
        udp.SendTo(new byte[] { 1 }, udp.LocalEndPoint!);
        // The socket sends one byte to its own bound endpoint, so a datagram is queued and Select
        // reports it readable.
        Assert.True(fd.Select(1000, CancellationToken.None));
        // Several read descriptors share one fd_set: the readable one is seen wherever it stands.
        using var idle = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        // Both orders must return 1, because only the bound socket has data; a timeout of 0 polls
        // without blocking.
        Assert.Equal(1, UnsafeNativeMethods.LibC.select(new[] { (int)idle.Handle, fd.FileDescriptor }, null, null, 0));
        Assert.Equal(1, UnsafeNativeMethods.LibC.select(new[] { fd.FileDescriptor, (int)idle.Handle }, null, null, 0));
        // A token that is already cancelled makes Select throw, even though the byte is still
        // unread.
        Assert.Throws<OperationCanceledException>(() => fd.Select(1000, new CancellationToken(true)));
    }

    [Fact]
    public void NativeHelpers_AllocSetenvRealPath()
    {
        nint block = UnixRuntime.Alloc(8);
        // A distinct eight-byte pattern must round-trip through the block, showing it has eight
        // writable bytes.
        Marshal.WriteInt64(block, 0x1122334455667788);
        Assert.Equal(0x1122334455667788, Marshal.ReadInt64(block));
        UnixRuntime.Free(block);

        // Reading the value back through libc's own getenv checks that it reached the native
        // environment, not only the managed one.
        UnixRuntime.SetEnvironmentVariable("JALVARA_TEST_H7", "native too");
        Assert.Equal("native too", Marshal.PtrToStringAnsi(LibC.GetProcAddress<Getenv>("getenv")("JALVARA_TEST_H7")));

        var dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            Directory.CreateDirectory(Path.Combine(dir, "a"));
            File.CreateSymbolicLink(Path.Combine(dir, "link"), Path.Combine(dir, "a"));
            // link/../link/. passes through the symlink twice; the canonical result must be the
            // target directory a.
            Assert.Equal(Path.Combine(dir, "a"), UnixRuntime.RealPath(Path.Combine(dir, "link/../link/.")));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void NativeErrors_FreeZero_MissingPath_SelectOnClosedDescriptor()
    {
        // Freeing the zero pointer is rejected with ArgumentNullException.
        Assert.Throws<ArgumentNullException>(() => UnixRuntime.Free(0));
        // Any exception type is accepted for a path that does not exist.
        Assert.ThrowsAny<Exception>(() => UnixRuntime.RealPath("/no/such/path"));

        // A descriptor number inside the process's table but closed: select fails with EBADF.
        using var udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        // dup2 returns the new descriptor number, 1000, and close returns 0 on success; after
        // that, 1000 refers to no open file.
        Assert.Equal(1000, LibC.GetProcAddress<FdToFd>("dup2")((int)udp.Handle, 1000));
        Assert.Equal(0, LibC.GetProcAddress<Close>("close")(1000));

        // The exception is matched by type name only; its message must be the system text for
        // EBADF.
        var ex = Assert.ThrowsAny<Exception>(() => new FDSocket(1000).Select(0, CancellationToken.None));
        Assert.Equal("ErrnoException", ex.GetType().Name);
        Assert.Equal("Bad file descriptor", ex.Message);
    }
}
