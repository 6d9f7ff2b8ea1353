using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace DalleVex.Om.PpcLib.Pipes
{
	/// <summary>
	/// The module driver, reached through Kernel32: WriteData sends one command to the tower and
	/// ReadData takes one reply.
	/// </summary>
	internal class PipesLayer : IPipesLayer
	{
		private const string DevicePath = @"\\.\MicPowerModule";

		/// <summary>
		/// GENERIC_READ | GENERIC_WRITE, since CreateFile takes the Win32 value.
		/// </summary>
		private const FileAccess GenericReadWrite = unchecked((FileAccess)0xC0000000);

		/// <summary>
		/// CTL_CODE(FILE_DEVICE_UNKNOWN, 0x800, METHOD_BUFFERED, FILE_ANY_ACCESS): the driver
		/// answers with major, minor, build and revision as four 16-bit values.
		/// </summary>
		private const uint IoctlGetDriverVersion = 0x222000;

		private readonly SafeFileHandle _handle;

		public PipesLayer()
		{
			_handle = DeviceIO.CreateFile(DevicePath, GenericReadWrite, FileShare.ReadWrite, 0, FileMode.Open, DeviceIO.FileAttributeAndFlag.Normal, IntPtr.Zero);
			if (_handle.IsInvalid)
				throw new IOException($"Cannot open {DevicePath}, error {Marshal.GetLastWin32Error()}");
		}

		public unsafe uint ReadData(byte* buf, uint count)
		{
			uint read;
			if (!DeviceIO.ReadFile(_handle, buf, count, &read, null))
				throw new IOException($"ReadData failed, error {Marshal.GetLastWin32Error()}");
			return read;
		}

		public unsafe uint WriteData(byte* buf, uint count)
		{
			uint written;
			if (!DeviceIO.WriteFile(_handle, buf, count, &written, null))
				throw new IOException($"WriteData failed, error {Marshal.GetLastWin32Error()}");
			return written;
		}

		public unsafe Version DriverVersion
		{
			get
			{
				var version = stackalloc ushort[4];
				uint returned;
				if (!DeviceIO.DeviceIoControl(_handle, IoctlGetDriverVersion, null, 0, version, 4 * sizeof(ushort), &returned, 0))
					throw new IOException($"DriverVersion failed, error {Marshal.GetLastWin32Error()}");
				return new Version(version[0], version[1], version[2], version[3]);
			}
		}

		public void Dispose()
		{
			_handle.Dispose();
		}
	}
}
