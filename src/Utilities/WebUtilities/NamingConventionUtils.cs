/*
 * Lists naming conventions; numbering starts at 1, so the default zero matches no member.
 */
using System.Text.Json;

namespace Utilities.WebUtilities;

internal class NamingConventionUtils
{
    public enum VariableNamingPolicy
    {
        PascalCase = 1,
        CamelCase,
        KebabCaseLower,
        KebabCaseUpper,
        SnakeCaseLower,
        SnakeCaseUpper
    }
}
