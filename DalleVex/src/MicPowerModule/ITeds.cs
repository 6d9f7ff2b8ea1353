/*
 * Read-only view of a sensor's TEDS fields and raw key/value pairs, with lookup by variable name
 * and saving to a file.
 */
using System.Collections.Generic;
using DalleVex.TEDS;

namespace MicPowerModule
{
	public interface ITeds
	{
		string ManufactureId { get; }
		string ManufactureName { get; }
		string ModelNumber { get; }
		string VersionLetter { get; }
		string SerialNumber { get; }
		string Sensitivity { get; }
		string TemplateId { get; }

		List<ITedsKeyValue> KeyValues { get; }

		string GetValue(string name);
		void Save(string filename, bool overwrite);
	}
}
