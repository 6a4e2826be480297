    using System.Windows.Controls;

namespace ___codefort
{
    /// <summary>
    /// Common base of the validation rules that the feedback form puts on its text bindings.
    /// </summary>
    internal abstract class ValidationRuleBase : ValidationRule
    {
    }
}
