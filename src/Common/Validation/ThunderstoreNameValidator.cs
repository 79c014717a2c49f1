/*
 * Regex checks for names: ThunderstoreNameValidator accepts one or more ASCII letters, digits or
 * underscores, and SubAddonNameValidator also allows spaces, periods, commas and parentheses.
 */
using System.Text.RegularExpressions;

namespace Cyneno.SideloaderMint.Common.Validation;

public static class ThunderstoreNameValidator
{
    public static bool IsValid(string text)
    {
        // https://github.com/thunderstore-io/Thunderstore/blob/45df0e38c0d7e2ee0e46b4919e0cfa9c7c6070ca/Thunderstore/Thunderstore.Main/Validators.cs#L111
        return Regex.IsMatch(text, "^[a-zA-Z0-9_]+$");
    }
}

public static class SubAddonNameValidator
{
    public static bool IsValid(string text)
    {
        // Custom rule for Library PackIDs
        return Regex.IsMatch(text, "^[a-zA-Z0-9_ .,()]+$");
    }
}
