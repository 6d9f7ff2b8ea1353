namespace DalleVex.Om.PpcLib.Modules
{
	/// <summary>
	/// Allows us to query the model and serial number from the board in a read-only fashion
	/// </summary>
	public interface IMicPowerModuleInfo
	{
		/// <summary>
		/// Read-only identity and channel information for a module.
		/// </summary>
		string SerialNumber { get; }
		string Model { get; }
		byte[] ChList { get; }
	}
}
