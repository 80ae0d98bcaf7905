/*
 * Turns lists of boxed objects back into typed lists, reversing Boxer. Each item is unboxed with a
 * direct cast, and a null input list gives null.
 */
using System.Collections.Generic;
using System.IO.Ports;

namespace QuaviTra.CommProt
{
    public static class Unboxer
    {
        public static IList<int> IntList(IList<object> objItems)
        {
            if (objItems == null) { return null; }

            IList<int> list = new List<int>();
            foreach (object item in objItems) { list.Add((int)item); }
            return list;
        }

        public static IList<Parity> ParityList(IList<object> objItems)
        {
            if (objItems == null) { return null; }

            IList<Parity> list = new List<Parity>();
            // A boxed int unboxes directly to Parity or StopBits because both enums use int as
            // their underlying type. A null item or one boxed as another type makes the cast
            // throw, and the list is then not returned.
            foreach (object item in objItems) { list.Add((Parity)item); }
            return list;
        }

        public static IList<StopBits> StopBitsList(IList<object> objItems)
        {
            if (objItems == null) { return null; }

            IList<StopBits> list = new List<StopBits>();
            foreach (object item in objItems) { list.Add((StopBits)item); }
            return list;
        }
    }
}
