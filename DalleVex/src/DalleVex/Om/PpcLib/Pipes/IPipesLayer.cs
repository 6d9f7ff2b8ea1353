/*
 * Disposable byte transport that reads and writes raw buffers by pointer and count, and exposes
 * its driver version.
 */
using System;

namespace DalleVex.Om.PpcLib.Pipes
{
	public interface IPipesLayer : IDisposable
	{
		#region Methods

		unsafe uint ReadData(byte* buf, uint count);

		unsafe uint WriteData(byte* buf, uint count);

		#endregion

		#region Properties

		Version DriverVersion { get; }
		#endregion
	}
}
