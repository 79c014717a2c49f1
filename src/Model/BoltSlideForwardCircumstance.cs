/*
 * Lists why a bolt slid forward and maps each case to a path of target segments; HandleSlap yields
 * two segments, AfterManualCharge then AfterHKSlap, and the other cases yield one.
 */
using System;
using System.Linq;

namespace Cyneno.SideloaderMint.Model;

internal static class BoltSlideForwardCircumstance
{
    public enum Value
    {
        ManualCharge,
        HandleSlap,
        Shot
    }

    public static Value[] All => Enum.GetValues(typeof(Value)).Cast<Value>().ToArray();

    public static string[] GetTargetPath(this Value value)
    {
        switch (value)
        {
            case Value.Shot:
                return ["AfterShot"];
            case Value.HandleSlap:
                return ["AfterManualCharge", "AfterHKSlap"];
            case Value.ManualCharge:
                return ["AfterManualCharge"];
        }

        // Reached only by a value outside the enum, such as a cast integer.
        throw new NotSupportedException("Unknown BoltSlideForwardCircumstance value");
    }
}
