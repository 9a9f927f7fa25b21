// Stand-in for the generated hook events: each stand-in method runs through every subscriber,
// the last subscribed outermost, each given the next one down as `orig`.
using System;
using Microsoft.Xna.Framework;

namespace On.Celeste {
    /// <summary>
    /// Only Rebound and GetCurrentTrailColor have hook events here; the generated Player class has
    /// one for each method of Player.
    /// </summary>
    public static class Player {
        public delegate void orig_Rebound(global::Celeste.Player self, int direction);
        public delegate void hook_Rebound(orig_Rebound orig, global::Celeste.Player self, int direction);
        public delegate Color orig_GetCurrentTrailColor(global::Celeste.Player self);
        public delegate Color hook_GetCurrentTrailColor(orig_GetCurrentTrailColor orig, global::Celeste.Player self);

        public static event hook_Rebound Rebound;
        public static event hook_GetCurrentTrailColor GetCurrentTrailColor;

        internal static void Invoke(global::Celeste.Player self, int direction, orig_Rebound body) {
            orig_Rebound call = body;
            foreach (hook_Rebound hook in Rebound?.GetInvocationList() ?? Array.Empty<Delegate>()) {
                orig_Rebound inner = call;
                call = (s, d) => hook(inner, s, d);
            }
            call(self, direction);
        }

        internal static Color Invoke(global::Celeste.Player self, orig_GetCurrentTrailColor body) {
            orig_GetCurrentTrailColor call = body;
            foreach (hook_GetCurrentTrailColor hook in GetCurrentTrailColor?.GetInvocationList() ?? Array.Empty<Delegate>()) {
                orig_GetCurrentTrailColor inner = call;
                call = s => hook(inner, s);
            }
            return call(self);
        }
    }
}

namespace On.Monocle {
    public static class VirtualButton {
        public delegate void orig_Update(global::Monocle.VirtualButton self);
        public delegate void hook_Update(orig_Update orig, global::Monocle.VirtualButton self);

        public static event hook_Update Update;

        internal static void Invoke(global::Monocle.VirtualButton self, orig_Update body) {
            orig_Update call = body;
            foreach (hook_Update hook in Update?.GetInvocationList() ?? Array.Empty<Delegate>()) {
                orig_Update inner = call;
                call = s => hook(inner, s);
            }
            call(self);
        }
    }
}
