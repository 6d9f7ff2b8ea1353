namespace DalleVex.Om.PpcLib.Modules
{
	/// <summary>
	/// Command and reply channel to a single module: a control byte is sent with a payload and a
	/// reply is awaited by its reply id.
	/// </summary>
	internal interface IVolks
	{
		#region Properties

		/// <summary>
		/// The ModuleAddr as packed by this volks instance.
		/// </summary>
		byte ModuleAddr { get; }

		/// <summary>
		/// The I2C address as packed by thsi volks instance
		/// </summary>
		byte I2CAddr { get; }

		/// <summary>
		/// The number of this module in the AP-2700 tower
		/// </summary>
		int ModuleNum { get; }

		#endregion

		#region Query Methods

		/// <summary>
		/// Queries Volks for the version of firmware running on the module.
		/// </summary>
		/// <returns>The version of the firmware.</returns>
		System.Version QueryModuleVersionDetails();

		/// <summary>
		/// Queries volks for the firmware signature that contains build information.
		/// </summary>
		/// <returns>The firmware signature.</returns>
		string QueryModuleSignature();

		bool IsHardwarePresent { get; }
		#endregion

		/// <summary>
		/// The payload is sent as params bytes, so a page write passes its 17-byte array directly.
		/// </summary>
		void SendVbCmd(byte control, params byte[] payload);
		void SendVbCmd32(byte control, int payload);
		/// <summary>
		/// Returns the reply bytes; the context string labels which operation expected them.
		/// </summary>
		byte[] ReceiveVbReply(string context, byte expectedReplyId);
		byte[] ReceiveEchoReply();
		void Flush();

	}
}
