    using System.Windows.Controls;
    using System.Globalization;
    using System.Text.RegularExpressions;

namespace ___codefort
{
    /// <summary>
    /// E-mail rule of the feedback form: the text must be one address of the form name@domain.tld.
    /// </summary>
    internal sealed class EmailValidationRule : ValidationRuleBase
    {
        private static readonly Regex EmailPattern = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            string email = value as string;

            if (string.IsNullOrEmpty(email) || !EmailPattern.IsMatch(email))
            {
                return new ValidationResult(false, "Validation error. Please enter a valid e-mail address.");
            }

            return new ValidationResult(true, "");
        }
    }
}
