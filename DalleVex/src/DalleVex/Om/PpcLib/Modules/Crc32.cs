namespace DalleVex.Om.PpcLib.Modules
{
	/// <summary>
	/// The usual reflected CRC-32 (polynomial 0xEDB88320), seeded as in zlib: seed 0 starts a new
	/// CRC and a previous result continues it.
	/// </summary>
	internal static class Crc32
	{
		public static uint Calculate(uint seed, byte[] data, int offset, int count)
		{
			var crc = ~seed;
			for (var ii = offset; ii < offset + count; ++ii)
			{
				crc ^= data[ii];
				for (var bit = 0; bit < 8; ++bit)
					crc = ((crc & 1) != 0) ? ((crc >> 1) ^ 0xEDB88320) : (crc >> 1);
			}

			return ~crc;
		}
	}
}
