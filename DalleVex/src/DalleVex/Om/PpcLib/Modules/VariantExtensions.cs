/*
 * Maps each power-supply variant to its input count and a display label; module construction uses
 * the count to number inputs.
 */
using System;

namespace DalleVex.Om.PpcLib.Modules
{
	/// <summary>
	/// What a <see cref="PowerSupplyVariant"/> means: its connector and number of inputs.
	/// </summary>
	public static class VariantExtensions
	{
		public static string Description(this PowerSupplyVariant variant)
		{
			var connector = variant.ToString().StartsWith("Bnc") ? "BNC" : "LEMO";
			return $"Mic Power Supply, {variant.InputCount()} x {connector}";
		}

		public static int InputCount(this PowerSupplyVariant variant)
		{
			switch (variant)
			{
				case PowerSupplyVariant.Bnc4X:
				case PowerSupplyVariant.Lemo4X:
					return 4;
				case PowerSupplyVariant.Bnc2X:
				case PowerSupplyVariant.Lemo2X:
					return 2;
				case PowerSupplyVariant.Bnc1X:
				case PowerSupplyVariant.Lemo1X:
					return 1;
				// Any value outside the six listed, such as an unknown EEPROM byte, throws;
				// Description throws with it.
				default:
					throw new ArgumentOutOfRangeException(nameof(variant), variant, null);
			}
		}
	}
}
