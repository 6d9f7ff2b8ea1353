/*
 * Decodes the fixed leading fields of a basic TEDS bit string into name/value text pairs. It keeps
 * the pairs in insertion order for table output, key-value output and lookup by name.
 */
using System.Collections.Generic;
using System.Linq;
using DalleVex.TEDS.Properties;

namespace DalleVex.TEDS
{
    public class BasicTeds
    {
        /// <summary>
        /// Parallel lists where entry i of each forms one pair; they stay aligned because only
        /// Add(string, string) appends to them.
        /// </summary>
        private readonly List<string> _names;
        private readonly List<string> _values;

        public BasicTeds(byte[] data, bool is1Dot0 = true)
        {
            var bitStream = new BitStream(data);

            _names = new List<string>();
            _values = new List<string>();
            // Fields are read in order, least significant bit first. The 1.0 layout uses
            // 14+15+5+6+24 = 64 bits and the other uses 12+16+5+6+24 = 63, so the data must hold
            // at least 8 bytes.
            var mfgId = bitStream.GetBitField(is1Dot0 ? 14 : 12);
            Add(Resources.TedsManfId, mfgId);
            Add(Resources.TedsManfName, ManId.LookupManName(mfgId));
            Add(Resources.TedsModelNumber, bitStream.GetBitField(is1Dot0 ? 15 : 16).ToString());
            Add(Resources.TedsVersionLetter, bitStream.GetBitField(5).ToString());
            Add(Resources.TedsVersionNumber, bitStream.GetBitField(6).ToString());
            Add(Resources.TedsSerialNumber, bitStream.GetBitField(24).ToString());
        }

        public object[,] GetTabularData()
        {
            var returnVal = new object[_names.Count, 2];
            for (int i = 0; i < _names.Count; i++)
            {
                returnVal[i, 0] = _names[i];
                returnVal[i, 1] = _values[i];
            }
            return returnVal;
        }

        public List<ITedsKeyValue> KeyValues
        {
            get { return _names.Select((t, index) => new TedsKeyValue(t, _values[index])).Cast<ITedsKeyValue>().ToList(); }
        }

        public void Add(object name, object value)
        {
            Add(name.ToString(), value.ToString());
        }

        public void Add(string name, int value)
        {
            Add(name, value.ToString());
        }

        public void Add(string name, string value)
        {
            _names.Add(name);
            _values.Add(value);
        }

        /// <summary>
        /// Returns the value of the first name that is equal under ordinal comparison, or an empty
        /// string when no name matches.
        /// </summary>
        public string LookupVariable(string name)
        {
            for(var i = 0; i < _names.Count; i++)
            {
                if(string.CompareOrdinal(_names[i], name) == 0)
                {
                    return _values[i];
                }
            }

            return string.Empty;
        }
    }
}
