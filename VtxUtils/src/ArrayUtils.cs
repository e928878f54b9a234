using System.Collections.Generic;

namespace VtxUtils
{
    public static class ArrayUtils
    {
        /// <summary>
        /// True when the first length bytes of both arrays are the same.
        /// </summary>
        public static bool IsEqual(byte[] first, byte[] second, int length)
        {
            if (first == null || second == null || first.Length < length || second.Length < length)
            {
                return false;
            }
            for (int i = 0; i < length; i++)
            {
                if (first[i] != second[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// True when the array and the list hold the same bytes.
        /// </summary>
        public static bool IsEqual(byte[] array, List<byte> list)
        {
            return array != null && list != null && array.Length == list.Count && IsEqual(array, list.ToArray(), array.Length);
        }
    }
}
