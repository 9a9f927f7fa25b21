/*
 * Holds an option set for which strawberries to keep: none, golden only, all but golden, or all.
 */
using Monocle;
using Microsoft.Xna.Framework;
using Celeste.Mod.Entities;
using Celeste.Mod.elrevik;
using MonoMod.RuntimeDetour;

namespace Celeste.Mod.elrevik.Triggers {
    enum KeepStrawberries {
        None,
        Golden,
        NotGolden,
        All,
    }
}
