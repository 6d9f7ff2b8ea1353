/*
 * Repeats a group of child fields: the header line gives a name, description, access level and
 * element count, and Read runs the children in order once per element.
 */
namespace DalleVex.TEDS
{
    internal class TdlStructArray : TdlObject
    {
        public readonly string Name;
        public readonly string Description;
        public readonly string AccessLevel;
        public readonly int NumArrayElements;

        public TdlStructArray(string arrayLine)
        {
            int startIndex = 0, sepIndex = -1;
            // [STRUCT_ARRAY, array_name, description, access_level, num_array_elements]
            Name = TdlFile.GetNextField(arrayLine, ref startIndex, ref sepIndex).Split(' ')[1];
            Description = TdlFile.GetNextField(arrayLine, ref startIndex, ref sepIndex).Replace("\"", string.Empty);
            AccessLevel = TdlFile.GetNextField(arrayLine, ref startIndex, ref sepIndex);
            NumArrayElements = int.Parse(TdlFile.GetNextField(arrayLine, ref startIndex, ref sepIndex));
        }

        public override void Read(BitStream bits, System.Action<string, string> addElement, System.Func<string, int, string> lookupEnum)
        {
            // A count of zero reads nothing; a count of 3 reads all children three times in a row,
            // each pass continuing where the previous one stopped.
            for (int arrayIdx = 0; arrayIdx < NumArrayElements; arrayIdx++)
            {
                foreach (TdlObject obj in Objects)
                {
                    obj.Read(bits, addElement, lookupEnum);
                }
            }
        }
    }
}
