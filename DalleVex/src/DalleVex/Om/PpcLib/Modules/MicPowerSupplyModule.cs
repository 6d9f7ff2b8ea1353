using System;
using System.Linq;

namespace DalleVex.Om.PpcLib.Modules
{
	/// <summary>
	/// One module in the tower, its identity read from its EEPROM: serial number at 2 to 11, model
	/// at 12 to 27 (ASCII, NUL-padded) and variant at 28.
	/// </summary>
	public class MicPowerSupplyModule : IMicPowerModuleInfo
	{
		internal MicPowerSupplyModule(IVolks volks, int firstInput)
		{
			Volks = volks;
			var eeprom = new StandardEeprom(volks);
			var data = eeprom.Data;
			if (!eeprom.UnpackEeprom(data))
				throw new Exception(eeprom.CheckForErrorMessage(data));

			SerialNumber = StandardEeprom.ConvertToString(data, 2, 10).TrimEnd('\0');
			Model = StandardEeprom.ConvertToString(data, 12, 16).TrimEnd('\0');
			Variant = (PowerSupplyVariant)data[28];
			ChList = Enumerable.Range(firstInput, Variant.InputCount()).Select(ch => (byte)ch).ToArray();
		}

		internal IVolks Volks { get; }

		public string SerialNumber { get; }

		public string Model { get; }

		public PowerSupplyVariant Variant { get; }

		/// <summary>
		/// The input numbers of this module, running on from the modules in the slots before it.
		/// </summary>
		public byte[] ChList { get; }
	}
}
