// Stand-in for MonoMod's runtime detour Hook: `new Hook(method, target)` registers `target` for
// `method` until Dispose. Nothing is patched; a stand-in method that wants to be hookable asks
// `Hook.Run` to call through the registered targets, the last one registered outermost.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace MonoMod.RuntimeDetour;

public class Hook : IDisposable {
    private static readonly List<Hook> registered = new();

    public MethodBase Method { get; }
    public Delegate Target { get; }

    public Hook(MethodBase from, Delegate to) {
        Method = from ?? throw new ArgumentNullException(nameof(from));
        Target = to;
        registered.Add(this);
    }

    public void Dispose() => registered.Remove(this);

    /// <summary>
    /// Calls `body` for `self` through every hook registered for `method`; each target gets the next
    /// one down as its `orig` delegate, of whatever delegate type its first parameter names.
    /// </summary>
    public static TResult Run<TSelf, TResult>(MethodBase method, TSelf self, Func<TSelf, TResult> body) {
        Func<TSelf, TResult> call = body;
        foreach (Hook hook in registered.ToArray()) {
            if (hook.Method != method) continue;
            Type origType = hook.Target.GetType().GetMethod("Invoke").GetParameters()[0].ParameterType;
            Delegate orig = Delegate.CreateDelegate(origType, call.Target, call.Method);
            Delegate target = hook.Target;
            call = s => (TResult) target.DynamicInvoke(orig, s);
        }
        return call(self);
    }
}
