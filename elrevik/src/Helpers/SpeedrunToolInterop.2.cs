/*
 * Lets this mod register save-state callbacks with SpeedrunTool through MonoMod ModInterop and
 * later withdraw them. Register binds the imported delegates once, fills any missing optional
 * callback with a no-op, and stores the returned handle. Unregister passes that handle back and
 * then clears it.
 */
using Monocle;
using MonoMod.ModInterop;
using System;
using System.Collections.Generic;
using System.Reflection.Emit;

namespace Celeste.Mod.elrevik.Helpers;


public static class SpeedrunToolInterop
{
    /// <summary>
    ///     The handle for the save/load actions, use it to disable the save/load actions when mod unregistered.
    /// </summary>
    public static object Handle;

    /// <summary>
    /// Set after the first import, so repeated Register calls do not bind the SRT delegates again.
    /// </summary>
    private static bool initialized;

    private static void EnsureInterop()
    {
        if (initialized) return;

        typeof(SRT).ModInterop();
        initialized = true;
    }

    public static void Register(
        Action<Dictionary<Type, Dictionary<string, object>>, Level> saveState,
        Action<Dictionary<Type, Dictionary<string, object>>, Level> loadState,
        Action clearState = null,
        Action<Level> beforeSave = null,
        Action<Level> beforeLoad = null,
        Action preClone = null)
    {
        EnsureInterop();

        // The delegate stays null when the import found no matching export, so registration is
        // skipped with a warning and Handle keeps its previous value.
        if (SRT.RegisterSaveLoadAction == null)
        {
            Logger.Log(LogLevel.Warn, "elrevik", "SpeedrunTool not found or ModInterop failed.");
            return;
        }

        Handle = SRT.RegisterSaveLoadAction(
            saveState,
            loadState,
            clearState ?? (() => {}),
            beforeSave ?? (_ => {}),
            beforeLoad ?? (_ => {}),
            preClone ?? (() => {})
        );
    }

    public static void Unregister()
    {
        // Does nothing if Register never stored a handle or the import failed; clearing Handle
        // makes a second call a no-op.
        if (Handle == null || SRT.Unregister == null) return;
        SRT.Unregister(Handle);
        Handle = null;
    }

    /// <summary>
    ///     Import methods from SpeedrunTool.SaveLoad.
    /// </summary>
    [ModImportName("SpeedrunTool.SaveLoad")]
    public static class SRT
    {
        /// <summary>
        /// Filled by ModInterop from the export of the same name; its six parameters match
        /// Register's arguments in the same order.
        /// </summary>
        public static Func<Action<Dictionary<Type, Dictionary<string, object>>, Level>, Action<Dictionary<Type, Dictionary<string, object>>, Level>, Action, Action<Level>, Action<Level>, Action, object> RegisterSaveLoadAction;

        public static Action<object> Unregister;
    }
}
