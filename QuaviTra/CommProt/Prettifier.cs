namespace QuaviTra.CommProt
{
    public static class Prettifier
    {
        public static double Prettify(double value, double factor)
        {
            return Min_Max(value, factor, false);
        }

        public static double PrettifyMin(double value, double factor)
        {
            return Min_Max(value, factor, true);
        }

        public static double PrettifyMax(double value, double factor)
        {
            return Min_Max(value, factor, false);
        }

        /// <summary>
        /// Each factor of ten adds one optional decimal and shrinks the margin. For example, factor
        /// 100 gives "{0:0.##}" and 0.009, so 3.995 becomes 4, 3.004 becomes 3 and 3.5 stays 3.5.
        /// </summary>
        private static double Min_Max(double value, double factor, bool isMin)
        {
            // limit remaining decimal digits - dependent on factor
            string format = "{0:0.";
            double posMod = 0.9;
            for (long l = (long)factor; l > 1; l/=10)
            {
                format += "#";
                posMod /= 10;
            }
            format += "}";

            // for negative values the values decreases depending on the limit
            if (value < 0)
            {
                // The margin takes the value's sign, so -3.995 becomes -4.
                posMod *= -1;
            }

            // remaining + or + 0.9 changes integral value:
            // therefore depending if value is negative or position,
            // min or max adjust position for one integer value
            if ((long)(value + posMod) != (long)value)
            {
                value = (long)value + (value < 0 ? -1 : 1);
            }
            else if ((long)(value - posMod) != (long)value)
            {
                value = (long)value;
            }
            return double.Parse(string.Format(format, value));
        }
    }
}
