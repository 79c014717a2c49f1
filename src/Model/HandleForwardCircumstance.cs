/*
 * Lists why a handle moved forward, with one case, HandleSlap, mapped to the single target segment
 * AfterHKSlap; any other value throws NotSupportedException.
 */
using System;
using System.Linq;

namespace Cyneno.SideloaderMint.Model;

internal static class HandleForwardCircumstance
{
    public enum Value
    {
        HandleSlap
    }

    public static Value[] All => Enum.GetValues(typeof(Value)).Cast<Value>().ToArray();

    public static string[] GetTargetPath(this Value value)
    {
        switch (value)
        {
            case Value.HandleSlap:
                return ["AfterHKSlap"];
        }

        throw new NotSupportedException("Unknown BoltSlideForwardCircumstance value");
    }
}
