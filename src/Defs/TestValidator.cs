/*
 * WPF validation rule that passes only strings at least ten characters long; any other value
 * fails, and a nine-character string reports it is too short.
 */
using System.Globalization;
using System.Windows.Controls;

namespace SelteZa.Defs
{
    public class TestValidator : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (!(value is string))
                return new ValidationResult(false, "Not string");

            if ((value as string).Length < 10)
                return new ValidationResult(false, "String too short");

            return ValidationResult.ValidResult;
        }
    }
}
