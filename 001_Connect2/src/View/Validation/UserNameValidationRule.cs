/*
 * A WPF binding validation rule that treats any value with non-empty text as a valid user name.
 */
using System.Globalization;
using System.Windows.Controls;

namespace Connect2.View.Validation
{
    public class UserNameValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            bool result = false;

            if (value != null)
            {
                // Null fails, and so does a value whose ToString is empty; whitespace-only text
                // passes.
                result = !string.IsNullOrEmpty(value.ToString());
            }

             return new ValidationResult(result, null);
        }
    }
}
