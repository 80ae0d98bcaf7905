/*
 * Validates binding input by checking that its text form parses as a 32-bit int, and writes the
 * value and any failure to the console.
 */
using milador.evvodor.viewTypes;
using System;
using System.Globalization;
using System.Windows.Controls;

namespace milador.evvodor.converter
{
    /// <summary>
    /// Validates that the entered value is an integer
    /// </summary>
    public class IntegerValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            Console.WriteLine(value.ToString());

            int i = 0;
            // The cultureInfo argument is not used; "12.5" and "3000000000" both fail because they
            // are not whole numbers within Int32 range.
            if (int.TryParse(value.ToString(), out i))
            return new ValidationResult(true, null);

            Console.WriteLine("conversion failed");
            // The error content is a CultureAwareString built from a resource key, not plain text.
            return new ValidationResult(false,
              new CultureAwareString("validation.integer.conversionfailed"));
        }
    }
}
