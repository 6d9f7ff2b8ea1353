/*
 * Wraps a BasicTeds so its fields can be read by name and exported to CSV. Each named property
 * passes a TedsUtils key to LookupVariable, which returns an empty string when no BasicTeds was
 * given; KeyValues yields null then. Save writes KeyValues as Name and Value columns through
 * KeyValueMap, falling back to an empty list so a missing BasicTeds does not throw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using DalleVex.TEDS;
using CsvHelper;
using CsvHelper.Configuration;

namespace MicPowerModule
{
	public class TedsData : ITeds
	{
		private readonly BasicTeds _teds;

		public TedsData(BasicTeds teds)
		{
			_teds = teds;
		}

		#region Properties
		public string ManufactureId
		{
			get
			{
				return LookupVariable(TedsUtils.TedsManfId);
			}
		}

		public string ManufactureName
		{
			get
			{
				return LookupVariable(TedsUtils.TedsManfName);
			}
		}

		public string ModelNumber
		{
			get
			{
				return LookupVariable(TedsUtils.TedsModelNumber);
			}
		}

		public string VersionLetter
		{
			get
			{
				return LookupVariable(TedsUtils.TedsVersionLetter);
			}
		}

		public string SerialNumber
		{
			get
			{
				return LookupVariable(TedsUtils.TedsSerialNumber);
			}
		}

		public string Sensitivity
		{
			get
			{
				return LookupVariable(TedsUtils.TedsSensitivity);
			}
		}

		public string TemplateId
		{
			get
			{
				return LookupVariable(TedsUtils.TedsTemplateId);
			}
		}

		#region Raw Teds String Access

		public List<ITedsKeyValue> KeyValues
		{
			get
			{
				return _teds?.KeyValues;
			}
		}
		#endregion
		#endregion

		#region Private Helper Methods

		private string LookupVariable(string name)
		{
			if (_teds == null)
				return String.Empty;
			return _teds.LookupVariable(name);
		}
		#endregion Private Helper Methods

		internal sealed class KeyValueMap : ClassMap<ITedsKeyValue>
		{
			public KeyValueMap()
			{
				Map(m => m.Name);
				Map(m => m.Value);
			}
		}

		public string GetValue(string name)
		{
			return LookupVariable(name);
		}

		public void Save(string filename, bool overwrite)
		{
			// An existing file is refused unless overwrite is true; otherwise StreamWriter
			// truncates and replaces it.
			if (File.Exists(filename) && !overwrite)
				throw new Exception("File already exists");

			using (var writer = new StreamWriter(filename))
			{
				// The current culture governs how CsvHelper formats the written fields.
				using (var csv = new CsvWriter(writer, CultureInfo.CurrentCulture))
				{
					csv.Configuration.RegisterClassMap<TedsData.KeyValueMap>();
					// Turns off CsvHelper's prefixing of fields that begin with formula
					// characters, so values are written exactly as stored.
					csv.Configuration.SanitizeForInjection = false;
					csv.WriteRecords(KeyValues ?? new List<ITedsKeyValue>());
				}
			}
		}
	}
}
