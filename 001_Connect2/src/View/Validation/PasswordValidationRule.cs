/*
 * A WPF binding validation rule that accepts a password only if it is 8 to 16 ASCII letters or
 * digits.
 */
using System.Globalization;
using System.Windows.Controls;
using System.Text.RegularExpressions;

namespace Connect2.View.Validation
{
    public class PasswordValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            Regex regex = new Regex("^[A-Za-z0-9]{8,16}$");
            // Example: "abc12345" passes; "abc1234" (seven characters) and "abc_12345" fail.
            return new ValidationResult(!string.IsNullOrEmpty(value.ToString()) && regex.Match(value.ToString()).Success, null);
        }
    }
}
