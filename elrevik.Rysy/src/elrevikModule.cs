/*
 * Stores the loaded module in a static property when Load runs.
 */
using Rysy;
using Rysy.Mods;

namespace Celeste.Mod.elrevik.Rysy;

public class elrevikModule : ModModule {
	public static elrevikModule Instance { get; private set; }

	public override void Load() => Instance = this;
}
