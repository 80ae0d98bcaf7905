using System.Collections.Generic;

namespace QuaviTra
{
    /// <summary>Extension methods for byte arrays.</summary>
    public static class ByteArrayExtension
    {
        /// <summary>
        /// Returns the start index of every occurrence of sequence in data, in ascending order
        /// (overlapping matches included), e.g. {1,0,17,0,17} with {0,17} gives [1, 3].
        /// Empty when either array is null or empty.
        /// </summary>
        public static IList<int> FindSequences(this byte[] data, byte[] sequence)
        {
            List<int> found = new List<int>();
            if (data == null || sequence == null || sequence.Length == 0)
            {
                return found;
            }
            for (int start = 0; start + sequence.Length <= data.Length; start++)
            {
                int i = 0;
                while (i < sequence.Length && data[start + i] == sequence[i])
                {
                    i++;
                }
                if (i == sequence.Length)
                {
                    found.Add(start);
                }
            }
            return found;
        }
    }
}
