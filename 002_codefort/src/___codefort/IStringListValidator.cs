/*
 * Declares one check that accepts or rejects a whole list of strings.
 */
namespace ___codefort
{
    using System.Collections.Generic;

    public interface IStringListValidator
    {
        bool Validate(IList<string> items);
    }
}
