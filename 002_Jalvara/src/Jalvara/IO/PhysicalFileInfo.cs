/*
 * Exposes a file-system path as an IFileInfo, with the directory flag fixed at construction; every
 * property queries the disk on each read, so results reflect the current state of the path.
 */
using System;
using System.IO;
using Microsoft.Extensions.FileProviders;

namespace Jalvara.IO;

internal class PhysicalFileInfo : IFileInfo {
	private readonly string path;

	public PhysicalFileInfo(string path, bool isDirectory) {
		this.path = path;
		IsDirectory = isDirectory;
	}

	public bool IsDirectory { get; }

	public string PhysicalPath => Path.GetFullPath(path);

	public string Name => Path.GetFileName(path);

	public bool Exists => IsDirectory ? Directory.Exists(path) : File.Exists(path);

	/// <summary>
	/// Directories and missing files report a length of zero rather than throwing.
	/// </summary>
	public long Length => IsDirectory ? 0L : Exists ? new FileInfo(path).Length : 0L;

	public DateTimeOffset LastModified =>
		!Exists ? DateTimeOffset.MinValue : IsDirectory ? Directory.GetLastWriteTimeUtc(path) : File.GetLastWriteTime(path);

	public Stream CreateReadStream() {
		if(IsDirectory) throw new InvalidOperationException();
		if(!Exists) throw new FileNotFoundException();
		return File.OpenRead(path);
	}
}
