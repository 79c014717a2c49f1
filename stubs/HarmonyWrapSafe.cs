// Stand-in for HarmonyX's HarmonyWrapSafe attribute, which Lib.Harmony lacks: it is accepted, and the
// patches it marks are not wrapped, so their exceptions reach the patched method's caller.
using System;

namespace HarmonyLib
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public sealed class HarmonyWrapSafeAttribute : Attribute
    {
    }
}
