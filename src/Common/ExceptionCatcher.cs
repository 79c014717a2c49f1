/*
 * Runs an action and catches any exception, logging it as an error or, when a handler is given,
 * passing it to that handler instead.
 */
using System;
using BepInEx.Logging;

namespace Cyneno.SideloaderMint.Common;

internal class ExceptionCatcher
{
    private readonly ManualLogSource _log;

    public ExceptionCatcher(ManualLogSource log)
    {
        _log = log;
    }

    public void Run(Action action, Action<Exception>? customHandler = null)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            if (customHandler == null)
            {
                _log.LogError($"Caught unhandled exception: {ex}");
            }
            else
            {
                // An exception thrown by the handler itself is not caught.
                customHandler(ex);
            }
        }
    }
}
