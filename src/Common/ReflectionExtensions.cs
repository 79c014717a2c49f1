/*
 * Reflection helpers built on HarmonyLib: reading a field's value as a given type, and turning a
 * method of T found by name into an open delegate whose first argument is the instance to call it
 * on.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace Cyneno.SideloaderMint.Common;

internal static class ReflectionExtensions
{
    public static T Access<T>(this object obj, FieldInfo field) => (T)field.GetValue(obj);

    public static Action<T> Delegate<T>(string methodName)
    {
        return (Action<T>)System.Delegate.CreateDelegate(
            typeof(Action<T>), AccessTools.Method(typeof(T), methodName)
        );    
    }

    public static Action<T, TParam1> Delegate<T, TParam1>(string methodName)
    {
        return (Action<T, TParam1>)System.Delegate.CreateDelegate(
            typeof(Action<T, TParam1>), AccessTools.Method(typeof(T), methodName)
        );
    }
}
