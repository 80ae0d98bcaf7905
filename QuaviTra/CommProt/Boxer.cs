/*
 * Converts typed lists into lists of boxed objects. Parity and StopBits entries are stored as
 * their int values, so every output list holds only boxed ints, which Unboxer can turn back into
 * the typed lists.
 */
using System.Collections.Generic;
using System.IO.Ports;

namespace QuaviTra.CommProt
{
    public static class Boxer
    {
        public static IList<object> List(IList<int> valueItems)
        {
            // A null list yields null rather than an empty list, while an empty list yields a new
            // empty list.
            if (valueItems == null) { return null; }

            IList<object> list = new List<object>();
            foreach (int item in valueItems) { list.Add(item); }
            return list;
        }

        public static IList<object> List(IList<Parity> valueItems)
        {
            if (valueItems == null) { return null; }

            IList<object> list = new List<object>();
            // Casting to int before adding keeps the boxed type the same as in the int overload.
            foreach (Parity item in valueItems) { int i = (int)item; list.Add(i); }
            return list;
        }

        public static IList<object> List(IList<StopBits> valueItems)
        {
            if (valueItems == null) { return null; }

            IList<object> list = new List<object>();
            foreach (StopBits item in valueItems) { int i = (int)item; list.Add(i); }
            return list;
        }
    }
}
