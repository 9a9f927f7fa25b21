/*
 * Recolours the player's dash particles and replaces the hair trail colour with a repeating cycle
 * of configured colours. On add, it saves the vanilla particle colours into prevColors, then
 * overwrites P_DashA and P_DashB. Removal or scene end restores them. The GetCurrentTrailColor
 * hook reads the tracked controller's trailColors at the static trailIndex and advances it.
 * ResetOnEachDash restarts the cycle at each dash. The RemoveForcedDashTrail setting disables both
 * the particle and the trail changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Celeste;
using Celeste.Mod.Entities;
using FMOD.Studio;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.elrevik.Entities;

[CustomEntity("ElreVik/DashTrailController"), Tracked(false)]
public class DashTrailController : Entity
{
    internal Color color1;

    internal Color color2;

    /// <summary>
    /// These statics are shared by all controllers and outlive any single instance.
    /// </summary>
    internal static bool replaced;

    internal static bool hasRPH = false;

    internal static bool hasDTC = false;

    internal static int trailIndex = 0;

    internal static Color[] prevColors = new Color[6]
    {
        default, default, default, default, default, default
    };

    /// <summary>
    /// Lets a controller that stays in the scene reapply its particle colours after another one's
    /// removal restored the vanilla ones.
    /// </summary>
    internal static bool RemovedLast = false;

    internal List<Color> trailColors = new List<Color>();

    private bool resetOnEachDash;

    public DashTrailController(EntityData data, Vector2 offset)
    {
        // Initialize with 1 particle color each
        resetOnEachDash = data.Bool("ResetOnEachDash", false);
        if (resetOnEachDash) Add(new DashListener(OnDash));
        // Only the first two entries are used, as the main and secondary particle colours.
        string[] colors = data.String("ParticleColors", "ffffff,#000000").Split(',');
        color1 = Calc.HexToColor(colors[0]);
        color2 = Calc.HexToColor(colors[1]);
        // Initialize with 3 colors as default
        colors = data.String("TrailColors", "ffffff,#000000,7d7d7d").Split(',');
        trailColors.Clear();
        foreach (string c in colors)
        {
            trailColors.Add(Calc.HexToColor(c));
        }
    }

    private void OnDash(Vector2 dir)
    {
        // The hook then starts from the first trail colour on the next dash.
        trailIndex = 0;
    }

    public override void Added(Scene scene)
    {
        // If same remove this
        if (scene.Entities.FindFirst<DashTrailController>() != this)
        {
            RemoveSelf();
            return;
        }
        base.Added(scene);
        // The hook and speedrun-tool callbacks are registered once, until SceneEnd clears hasRPH.
        if (!hasRPH)
        {
            On.Celeste.Player.GetCurrentTrailColor += GetCurrentTrailColorHook;
            Helpers.SpeedrunToolInterop.Register(SRTsave, SRTload);
        }
        // Saved before ReplaceParticles so the stored values are the ones in place before this
        // controller.
        SaveColors();
        hasRPH = true;
        hasDTC = true;
        replaced = true;
        if (!elrevikModule.Settings.RemoveForcedDashTrail) ReplaceParticles(color1, color2);
        else ResetColors();
    }

    public override void Update()
    {
        base.Update();
        if (RemovedLast)
        {
            hasDTC = true;
            ReplaceParticles(color1, color2);
            RemovedLast = false;
        }
    }

    public override void Removed(Scene scene)
    {
        ResetColors();
        replaced = false;
        base.Removed(scene);
        hasDTC = false;
        RemovedLast = true;
    }

    public override void SceneEnd(Scene scene)
    {
        ResetColors();
        replaced = false;
        hasDTC = false;
        RemovedLast = true;
        base.SceneEnd(scene);
        On.Celeste.Player.GetCurrentTrailColor -= GetCurrentTrailColorHook;
        hasRPH = false;
        Helpers.SpeedrunToolInterop.Unregister();
    }

    internal static void SaveColors()
    {
        // Only empty slots are filled, so a second call does not capture colours this class has
        // already replaced.
        if (prevColors[0] == default) prevColors[0] = Player.P_DashA.Color;
        if (prevColors[1] == default) prevColors[1] = Player.P_DashA.Color2;
        if (prevColors[2] == default) prevColors[2] = Player.P_DashB.Color;
        if (prevColors[3] == default) prevColors[3] = Player.P_DashB.Color2;
        if (prevColors[4] == default) prevColors[4] = Player.P_DashBadB.Color;
        if (prevColors[5] == default) prevColors[5] = Player.P_DashBadB.Color2;
    }

    internal static void ResetColors()
    {
        if (prevColors[0] != default) Player.P_DashA.Color = prevColors[0];
        if (prevColors[1] != default) Player.P_DashA.Color2 = prevColors[1];
        if (prevColors[2] != default) Player.P_DashB.Color = prevColors[2];
        if (prevColors[3] != default) Player.P_DashB.Color2 = prevColors[3];
        if (prevColors[4] != default) Player.P_DashBadB.Color = prevColors[4];
        if (prevColors[5] != default) Player.P_DashBadB.Color2 = prevColors[5];
        prevColors.Initialize();
    }

    internal static void ReplaceParticles(Color? color1 = null, Color? color2 = null)
    {
        if (elrevikModule.Settings.RemoveForcedDashTrail) return;
        // P_DashA and P_DashB get the same colours, and P_DashBadB is not changed.
        if (color1.HasValue) Player.P_DashA.Color = Player.P_DashB.Color = color1.Value;
        if (color2.HasValue) Player.P_DashA.Color2 = Player.P_DashB.Color2 = color2.Value;
    }

    internal static Color GetCurrentTrailColorHook(On.Celeste.Player.orig_GetCurrentTrailColor orig, Player self)
    {
        Color c = orig(self);
        if (!hasDTC || elrevikModule.Settings.RemoveForcedDashTrail) return c;
        DashTrailController dt = self.Scene.Tracker.GetEntity<DashTrailController>();
        if (dt == null) return c;
        List<Color> list = dt.trailColors;
        if (list.Count == 0) return c;
        // Resets the index if the list is now shorter than the stored position.
        if (!(trailIndex < list.Count)) trailIndex = 0;
        c = list[trailIndex];
        // With three colours, successive calls return indices 0, 1, 2, 0 and so on.
        trailIndex = (trailIndex + 1) % list.Count;
        return c;
    }

    private static void SRTsave(Dictionary<Type, Dictionary<string, object>> data, Level level)
    {
    }

    internal static void SRTload(Dictionary<Type, Dictionary<string, object>> data, Level level)
    {
        // After a savestate load, this reapplies this controller's particle colours to the static
        // particle types.
        if (level.Entities.FindFirst<DashTrailController>() is DashTrailController controller) ReplaceParticles(controller.color1, controller.color2);
    }
}
