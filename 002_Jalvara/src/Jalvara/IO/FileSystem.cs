/*
 * Exposes the physical disk and a block of unmanaged memory through the program's file-system
 * interfaces. FileSystem passes path and existence queries to System.IO and hands out
 * DirectoryObject instances for the current directory and for a cached root. A DirectoryObject
 * matches one child name by scanning its own directory and wraps a matching file in a FileObject
 * that keeps its parent. HGlobalMemoryStream presents a fixed-size HGlobal block as a seekable
 * stream whose position and raw pointer move together.
 */
using Microsoft.Extensions.FileProviders;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Jalvara.IO
{
    /// <summary>
    /// Carries the usual three public constructors, plus the protected serialization constructor
    /// that a [Serializable] exception needs in order to be rebuilt from serialized data.
    /// </summary>
    [Serializable]
    internal class FilenameCollisionException : Exception
    {
        public FilenameCollisionException()
        {
        }

        public FilenameCollisionException(string message) : base(message)
        {
        }

        public FilenameCollisionException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected FilenameCollisionException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }
    }


    public class FileSystem : IFileSystem
    {
        /// <summary>
        /// The constructor is internal, so code outside this assembly reaches the physical file
        /// system only through this shared instance.
        /// </summary>
        public static FileSystem Instance { get; } = new FileSystem();

        private DirectoryObject root;

        internal FileSystem() {}

        public virtual char DirectorySeparatorChar => System.IO.Path.DirectorySeparatorChar;

        public virtual char AltDirectorySeparatorChar => Path.AltDirectorySeparatorChar;

        /// <summary>
        /// A new object is built on every read, so it follows Environment.CurrentDirectory at the
        /// moment of the call.
        /// </summary>
        public virtual IDirectory CurrentDirectory  => new DirectoryObject(this, Environment.CurrentDirectory);

        /// <summary>
        /// The root of the current directory is computed on first access and then kept, so a later
        /// change of the current directory to another drive does not change it.
        /// </summary>
        public IDirectory Root => root ?? ( root = new DirectoryObject(this, Path.GetPathRoot(Environment.CurrentDirectory)));

        /// <summary>Gets whether path comparisons on this file system ignore case.</summary>
        public bool IgnoreCase => Environment.OSVersion.IsWin32();

        public virtual bool FileExists(string str) => File.Exists(str);

        /// <summary>Enumerates the names of the directories contained in the specified path.</summary>
        /// <param name="path">The path to the directory to be iterated.</param>
        /// <returns>An enumerable of the directories contained in the directory.</returns>
        public IEnumerable<string> GetDirectories(string path) => Directory.GetDirectories(path);

        public IFileInfo GetFile(string path) => new PhysicalFileInfo(path, false);

        /// <summary>Enumerates the names of the files contained in the specified path.</summary>
        /// <param name="path">The path to the directory to be iterated.</param>
        /// <returns>An enumerable of the files contained in the directory.</returns>
        public IEnumerable<string> GetFiles(string path)
        {
            // An existing directory yields its files, top level only. An existing file path yields
            // just itself. Any other path yields an empty sequence instead of throwing.
            return !Directory.Exists(path) ? (!File.Exists(path) ? Enumerable.Empty<string>() : new string[1]
            {
                path
            }) : Directory.GetFiles(path);
        }

        public string GetFullPath(string path) => Path.GetFullPath(path);

        public string GetPathRoot(string path) => Directory.GetDirectoryRoot(path);

        public bool IsPathRooted(string path) => Path.IsPathRooted(path);
    }

    abstract class FileSystemObject : IFileSystemEntry
    {
        /// <summary>
        /// The path is stored exactly as given. Relative paths are resolved only when Name or
        /// FullPath is read.
        /// </summary>
        private string path;

        protected FileSystemObject(IFileSystem fileSystem, string path)
        {
            FileSystem = fileSystem;
            this.path = path;
        }

        /// <summary>
        /// A path that ends in a separator, such as a drive root, gives an empty name.
        /// </summary>
        public string Name => Path.GetFileName(path);

        /// <summary>
        /// This is recomputed on each read, so a relative path resolves against whatever the
        /// current directory is at that time.
        /// </summary>
        public string FullPath => Path.GetFullPath(path);

        public IFileSystem FileSystem { get; }
    }

    class DirectoryObject : FileSystemObject, IDirectory, IFileSystemEntry
    {
        public DirectoryObject(IFileSystem fileSystem, string path) : base(fileSystem, path)
        {
        }

        public IEnumerable<string> EnumerateDirectories() => Directory.EnumerateDirectories(FullPath);

        /// <summary>
        /// Only a single relative name is accepted: a rooted path, or one with either separator,
        /// throws. Because this is an iterator, these checks run only once enumeration starts.
        /// Matching returns the name as it is spelled on disk, and with ignoreCase on a
        /// case-sensitive disk it can return several names.
        /// </summary>
        public IEnumerable<string> EnumerateDirectories(string subPath, bool ignoreCase)
        {
            Guard.NotNullOrWhitespace(subPath, nameof(subPath), nameof(subPath));
            if (FileSystem.IsPathRooted(subPath))
                throw new NotImplementedException();
            if (subPath.Contains(FileSystem.DirectorySeparatorChar, FileSystem.AltDirectorySeparatorChar))
                throw new NotImplementedException();

            var comp = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            var fsInfo = new DirectoryInfo(FullPath);
            foreach (var dir in fsInfo.GetDirectories())
            {
                if (dir.Name.Equals(subPath, comp))
                    yield return dir.Name;
            }
        }

        /// <summary>
        /// The path is combined without any check that the directory exists.
        /// </summary>
        public IDirectory GetDirectory(string item) => new DirectoryObject(FileSystem, Path.Combine(FullPath, item));

        /// <summary>
        /// This method is not an iterator, so its checks run at once. It returns the first match in
        /// GetFiles order, gives the new file this directory as its parent, and throws
        /// FileNotFoundException when nothing matches.
        /// </summary>
        public IFile GetFile(string subPath, bool ignoreCase)
        {
            Guard.NotNullOrWhitespace(subPath, nameof(subPath), nameof(subPath));
            if (FileSystem.IsPathRooted(subPath))
                throw new NotImplementedException();
            if (subPath.Contains(FileSystem.DirectorySeparatorChar, FileSystem.AltDirectorySeparatorChar))
                throw new NotImplementedException();

            var comp = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            var fsInfo = new DirectoryInfo(FullPath);
            foreach (var file in fsInfo.GetFiles())
            {
                if (file.Name.Equals(subPath, comp))
                    return new FileObject(this, file.FullName);
            }

            throw new FileNotFoundException();
        }
    }

    class FileObject : FileSystemObject, IFile, IFileSystemEntry
    {
        public IDirectory Parent { get; }

        /// <summary>
        /// The file takes the parent's file system, so the two always share the same IFileSystem.
        /// </summary>
        internal FileObject(IDirectory parent, string path) : base(parent.FileSystem, path) => Parent = parent;

        public Stream OpenRead() => File.OpenRead(FullPath);
    }

    public class HGlobalMemoryStream : Stream
    {
        private long length;

        private long position;

        /// <summary>
        /// Kept equal to Handle plus position. The Position setter, Read, Write and SetLength each
        /// update it.
        /// </summary>
        private IntPtr currentPtr;

        private readonly object sync = new object();

        private bool disposed;

        /// <summary>
        /// Decides whether SetLength may reallocate the block and whether Dispose frees it.
        /// </summary>
        private readonly bool ownsHandle;

        public override bool CanRead { get { return true; } }

        public override bool CanSeek { get { return true; } }

        public override bool CanWrite { get { return true; } }

        public override long Length
        {
            get
            {
                return length;
            }
        }

        public override long Position
        {
            get
            {
                return position;
            }

            set
            {
                throwIfDisposed();
                // Only offsets inside the block or at its end are accepted.
                if (value < 0 || value > length)
                    throw new ArgumentOutOfRangeException();
                position = value;

                // For example, Handle 0x1000 and value 16 give a pointer of 0x1010. The checked
                // addition throws on overflow instead of wrapping.
                var ptr = checked(Handle.ToInt64() + value);
                currentPtr = new IntPtr(ptr);
            }
        }

        public IntPtr Handle { get; private set; }

        /// <summary>
        /// The block is assumed to hold at least size bytes. Only a zero pointer is rejected.
        /// </summary>
        public HGlobalMemoryStream(IntPtr ptr, int size, bool ownsHandle)
        {
            if (ptr.IsZero())
                throw new ArgumentNullException();

            length = size;

            this.ownsHandle = ownsHandle;

            Handle = currentPtr = ptr;
        }

        public override void Flush()
        {
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            throwIfDisposed();

            // Reads stop at the end of the block, so at the end 0 is returned.
            using (Guard.Lock(sync, -1))
            {
                // Reads are clamped to the bytes left. For example, count 100, length 10 and
                // position 4 copy 6 bytes.
                var bytesRead = (int)Math.Min(count, length - position);
                Marshal.Copy(currentPtr, buffer, offset, bytesRead);
                position = checked(position + bytesRead);
                currentPtr = currentPtr + bytesRead;
                return bytesRead;
            }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            // Assigning through Position reuses its range check and its disposed check. Begin, and
            // any other origin, takes offset as absolute. For example, length 10 with End and -3
            // gives 7.
            Position = origin switch
            {
                SeekOrigin.Current => checked(position + offset),
                SeekOrigin.End => checked(length + offset),
                _ => offset,
            };
            return position;
        }

        public override void SetLength(long value)
        {
            throwIfDisposed();

            Guard.PositiveArgument(value, true, nameof(value));

            // A borrowed block belongs to its caller, who keeps using and freeing it, so only an
            // owned block is reallocated.
            if (!ownsHandle)
                throw new NotSupportedException();

            if (value > 0)
            {
                // ReAllocHGlobal may move the block, so Handle is replaced and the current pointer
                // is rebuilt from the new base plus the unchanged position.
                Handle = Marshal.ReAllocHGlobal(Handle, new IntPtr(value));
                currentPtr = new IntPtr(Handle.ToInt64() + position);
            }
            else
            {
                throw new NotImplementedException();
            }
            length = value;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throwIfDisposed();

            // The bounds check comes before any copy, under the same lock, so an oversized write
            // copies nothing. For example, length 10, position 8 and count 4 give 12, which throws
            // EndOfStreamException.
            using (Guard.Lock(sync, -1))
            {
                // With checked, an overflowing sum throws instead of wrapping below length.
                var end = checked(position + count);
                if (end > length)
                {
                    throw new EndOfStreamException();
                }
                Marshal.Copy(buffer, offset, currentPtr, count);
                // Position and pointer advance by the same count, so they stay in step for the
                // next call.
                position = checked(position + count);
                currentPtr = currentPtr + count;
            }
        }

        private void throwIfDisposed()
        {
            if (disposed)
                throw new ObjectDisposedException(ToString());
        }

        protected override void Dispose(bool disposing)
        {
            // Because the disposed flag is set once, later calls do nothing. A borrowed handle is
            // cleared but not freed.
            base.Dispose(disposing);

            if (!disposed)
            {
                if (ownsHandle && Handle.IsNonZero())
                {
                    Marshal.FreeHGlobal(Handle);
                }
                Handle = IntPtr.Zero;

                disposed = true;
            }
        }
    }
}
