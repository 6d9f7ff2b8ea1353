/*
 * Declares Kernel32 entry points for opening a device or file, reading, writing, sending device
 * I/O control codes and fetching the last Win32 error. CreateFile returns a SafeFileHandle, which
 * ReadFile, WriteFile and DeviceIoControl then take, so the native handle is closed when that
 * wrapper is disposed. Read and write work on raw pointers and accept an OVERLAPPED structure for
 * asynchronous calls, which needs a handle opened with the Overlapped flag.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace DalleVex.Om.PpcLib.Pipes
{
	internal static class DeviceIO
	{
		/// <summary>
		/// Win32 attribute and flag bits, combined with bitwise OR into the flags argument of
		/// CreateFile.
		/// </summary>
		[Flags]
		internal enum FileAttributeAndFlag : uint
		{
			None = 0,
			ReadOnly = 0x00000001,
			Hidden = 0x00000002,
			System = 0x00000004,
			Directory = 0x00000010,
			Archive = 0x00000020,
			Normal = 0x00000080,
			Temporary = 0x00000100,
			Overlapped = 0x40000000,
			WriteThrough = 0x80000000
		}

		/// <summary>
		/// Each enum argument is marshalled as a 32-bit unsigned value, matching the DWORD
		/// parameters.
		/// </summary>
		[DllImport("Kernel32.dll", EntryPoint = "CreateFile", SetLastError = true)]
		public static extern SafeFileHandle CreateFile(
			String filename,
			[MarshalAs(UnmanagedType.U4)] FileAccess fileaccess,
			[MarshalAs(UnmanagedType.U4)] FileShare fileshare,
			int securityattributes,
			[MarshalAs(UnmanagedType.U4)] FileMode creationdisposition,
			[MarshalAs(UnmanagedType.U4)] FileAttributeAndFlag flags,
			IntPtr template
			);

		[DllImport("Kernel32.dll", EntryPoint = "ReadFile", SetLastError = true)]
		public static extern unsafe bool ReadFile(SafeFileHandle hFile,
			void* pBuffer,
			uint NumberOfBytesToRead,
			uint* pNumberOfBytesRead,
			OVERLAPPED* pOverlapped
			);


		[DllImport("Kernel32.dll", EntryPoint = "WriteFile", SetLastError = true)]
		public static extern unsafe bool WriteFile(SafeFileHandle hFile,
			void* pBuffer,
			uint NumberOfBytesToWrite,
			uint* pNumberOfBytesWritten,
			OVERLAPPED* pOverlapped
			);

		/// <summary>
		/// The overlapped argument is a plain int here, so passing 0 makes the call synchronous.
		/// </summary>
		[DllImport("Kernel32.dll", EntryPoint = "DeviceIoControl", SetLastError = true)]
		public static extern unsafe bool DeviceIoControl(SafeFileHandle hDevice,
			uint ioControlCode,
			void* pInBuffer,
			uint inBufferSize,
			void* pOutBuffer,
			uint outBufferSize,
			uint* pBytesReturned,
			int overlapped
			);


		[DllImport("Kernel32.dll", EntryPoint = "GetLastError")]
		public static extern uint GetLastError();


		[StructLayout(LayoutKind.Sequential)]
		public struct OVERLAPPED
		{
			public IntPtr InternalLow;
			public IntPtr InternalHigh;
			public int OffsetLow;
			public int OffsetHigh;
			public IntPtr EventHandle;
		}
	}
}
