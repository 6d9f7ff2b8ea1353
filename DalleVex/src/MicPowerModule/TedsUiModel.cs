using System.Collections.Generic;
using DalleVex.TEDS;

namespace MicPowerModule
{
	/// <summary>
	/// What the program shows of a microphone's TEDS: its fields as name and value pairs, null when
	/// no TEDS was read.
	/// </summary>
	public class TedsUiModel
	{
		private readonly ITeds _teds;

		public TedsUiModel(ITeds teds)
		{
			_teds = teds;
		}

		public List<ITedsKeyValue> KeyValues
		{
			get
			{
				return _teds.KeyValues;
			}
		}
	}
}
