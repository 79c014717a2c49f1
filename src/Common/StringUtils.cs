/*
 * String helpers for readable ToString output and for removing a substring once.
 */
using System.Collections.Generic;
using System.Linq;

namespace Cyneno.SideloaderMint.Common;

internal static class StringUtils
{
    /// <summary>
    /// Example: FormatTypeProperties("RootNode", "Level: 0") gives RootNode(Level: 0); a single
    /// string passed as a sequence of chars goes between the parentheses unjoined.
    /// </summary>
    public static string FormatTypeProperties<T>(string nameOfType, params IEnumerable<T> properties) =>
        (object)properties is string strProperties
            ? $"{nameOfType}({strProperties})"
            : nameOfType + "(" + JoinValues(properties) + ")";

    /// <summary>
    /// Null elements become empty entries in the joined text.
    /// </summary>
    public static string JoinValues<T>(IEnumerable<T> values, string seperator = ", ") =>
        string.Join(seperator, values.Select(element => element?.ToString()).ToArray());

    public static string RemoveFirstOccurenceOf(string input, string toRemove)
    {
        // Example: removing "-" from "a-b-c" gives "ab-c".
        var foundIndex = input.IndexOf(toRemove, System.StringComparison.Ordinal);
        if (foundIndex == -1)
        {
            return input;
        }

        return input.Remove(foundIndex, toRemove.Length);
    }
}
