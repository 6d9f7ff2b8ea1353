/*
 * Error kinds for modules: hardware configuration, firmware revision, value, and internal or fatal
 * faults.
 */
namespace DalleVex.Om.PpcLib.Modules
{
	internal enum ModuleError
	{
		InvalidHardwareConfiguration,
		FirmwareRevTooNew,
		FirmwareRevTooOld,
		UnsupportedDevelopmentVersionModule,
		FaultyHardwareConfiguration,
		InvalidOperation,
		ValueError,
		NullValueError,
		InternalError,
		FatalError
	}
}
