    /*
     * Rejects a null or empty string with a fixed error message and accepts everything else,
     * including whitespace; a non-string value makes the cast throw InvalidCastException.
     */
    using System.Windows.Controls;
    using System.Windows;
    using System.Globalization;

namespace ___codefort
{
    internal sealed class NonEmptyValidationRule : ValidationRuleBase
    {

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
{
	bool isValid = true;
	string errorMessage = "";

	if (string.IsNullOrEmpty((string)value))
	{
		isValid = false;
		errorMessage = "Validation error. Input value must not be empty.";
	}

	return new ValidationResult(isValid, errorMessage);
}

    }
}
