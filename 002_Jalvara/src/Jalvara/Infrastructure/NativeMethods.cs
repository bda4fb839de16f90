/*
 * Wraps Windows native calls for creating file and directory symbolic links and for reading the
 * IPv4 routing table. Link creation checks the platform first and turns a failed call into a
 * Win32Exception carrying the last error. The routing table is read with two calls: one learns the
 * buffer size and the other fills an unmanaged buffer. The rows are then copied into managed
 * structs and wrapped as route entries.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.ComponentModel;
using Jalvara.Net;

#pragma warning disable MA0004
#pragma warning disable IDE1006
namespace Jalvara.Infrastructure;

internal static class NativeMethods {
	enum SymbolicLink {
		File      = 0,
		Directory = 1
	}

	[StructLayout(LayoutKind.Sequential), ComVisible(false)]
	internal struct MIB_IPFORWARDROW {
		internal uint Dest;
		internal uint Mask;
		internal uint Policy;
		internal uint NextHop;
		internal uint IfIndex;
		internal uint Type;
		internal uint Proto;
		internal uint Age;
		internal uint NextHopAS;
		internal uint Metric1;
		internal uint Metric2;
		internal uint Metric3;
		internal uint Metric4;
		internal uint Metric5;
	}

	[StructLayout(LayoutKind.Sequential), ComVisible(false)]
	private struct IPForwardTable {
		/// <summary>
		/// This is the row count. The rows follow it directly in memory, so only the first is
		/// mapped here and the rest are read by pointer arithmetic.
		/// </summary>
		public              uint                  Size;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
		public MIB_IPFORWARDROW[]? Table;
	}

	internal const int MAX_PATH                  = 260;
	internal const int ERROR_INSUFFICIENT_BUFFER = 122;
	internal const int ERROR_NO_DATA             = 232;

	[DllImport("kernel32.dll", SetLastError = true)]
	[return: MarshalAs(UnmanagedType.I1)]
	private static extern bool CreateSymbolicLink(string fileName, string targetFilename, SymbolicLink flags);

	/// <exception cref="PlatformNotSupportedException" />
	internal static void MakeLink(string fileName, string target) {
		if(!Environment.OSVersion.IsWin32()) {
			throw new PlatformNotSupportedException("TODO");
		}
		if(!CreateSymbolicLink(fileName, target, SymbolicLink.File)) {
			throw new Win32Exception();
		}
	}

	/// <exception cref="PlatformNotSupportedException" />
	internal static void MakeDirLink(string directoryPath, string target) {
		if(!Environment.OSVersion.IsWin32()) {
			throw new PlatformNotSupportedException("TODO");
		}
		if(!CreateSymbolicLink(directoryPath, target, SymbolicLink.Directory)) {
			throw new Win32Exception();
		}
	}
	
	[DllImport("iphlpapi", CharSet = CharSet.Auto)]
	private static extern int GetIpForwardTable(
		IntPtr pIpForwardTable,
		ref int pdwSize,
		bool   bOrder
	);
	
	private static IEnumerable<MIB_IPFORWARDROW> ReadIPForwardTable(IntPtr tablePtr) {
		var table = (IPForwardTable)Marshal.PtrToStructure(tablePtr, typeof(IPForwardTable))!;

		// create new pointer for start of table entries
		var tablePointer = new IntPtr((tablePtr.ToInt64() + Marshal.SizeOf<uint>(table.Size)));

		// move pointer for each row
		for(var i = 0; i < table.Size; ++i) {
			var tableRow = (MIB_IPFORWARDROW)Marshal.PtrToStructure(tablePointer, typeof(MIB_IPFORWARDROW))!;

			// Advance by the marshaled row size of fourteen uints (56 bytes) to reach the next
			// row.
			tablePointer = new IntPtr(tablePointer.ToInt64()
				+ Marshal.SizeOf(typeof(MIB_IPFORWARDROW))
			);

			yield return tableRow;
		}
	}

	/// <exception cref="Win32Exception" />
	internal static IEnumerable<Ip4RouteEntry> GetIpForwardTable() {
		IntPtr fwdTable = IntPtr.Zero;
		int    size     = 0;
		// Passing a null buffer with size zero asks only for the required size, which is written
		// back into size.
		int    ret      = GetIpForwardTable(fwdTable, ref size, true);

		if(ret == ERROR_NO_DATA) {
			yield break;
		}
		if(ret != 0 && ret != ERROR_INSUFFICIENT_BUFFER) {
			throw new Win32Exception(ret);
		}

		// The buffer lives for the whole enumeration: the finally frees it when iteration ends or
		// the enumerator is disposed, so rows must be copied out before then.
		fwdTable = Marshal.AllocHGlobal(size);
		try {
			ret = GetIpForwardTable(fwdTable, ref size, true);
			if(ret != 0) {
				throw new Win32Exception(ret);
			}
			foreach(var row in ReadIPForwardTable(fwdTable)) {
				yield return new Ip4RouteEntry(row);
			}
		} finally {
			Marshal.FreeHGlobal(fwdTable);
		}
	}
}
