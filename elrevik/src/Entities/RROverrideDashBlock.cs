/*
 * Breaks when dashed into and hands its own rebound settings to the shared
 * RelativeReboundController as one-use values, so the rebound that follows uses them instead of
 * the controller's defaults. Awake makes sure a controller and the Player.Rebound hook exist,
 * compiles the two speed formulas and parses the break-flag list. The dash handler then applies
 * those flags and the counter operations to the session before breaking the block. Removal or
 * scene end clears the SessionValuesParser cache.
 */
using System;
using Monocle;
using Celeste.Mod.Entities;
using NCalc;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Celeste.Mod.elrevik.Helpers;

namespace Celeste.Mod.elrevik.Entities;

[CustomEntity("ElreVik/RROverrideDashBlock")]
[Tracked(inherited: false)]
public class RROverrideDashBlock : DashBlock
{
    /// <summary>
    /// Raw comma-separated flag list, parsed by Awake into the two collections below; the dash
    /// handler applies them only when this string is not blank.
    /// </summary>
    string setBreakFlags;
    string BreakCounterOperations;

    // defaults
    internal string ReboundExpressionX = "-x * 0.5";
    internal string ReboundExpressionY = "-120";
    internal int DashRefill = 0;
    internal bool ForceDashCount = false;
    internal bool RemoveDashCooldown = false;
    bool DestroyAttached = false;

    /// <summary>
    /// Maps each flag name to the value set on break: a plain name maps to true and a "!" prefix to
    /// false. If a name is repeated, its last value is kept.
    /// </summary>
    private Dictionary<string, bool> listBreakFlags = new Dictionary<string, bool>();
    /// <summary>
    /// Names written with a "~" prefix; each break flips their current value.
    /// </summary>
    private List<string> listBreakInvertFlags = new List<string>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public RROverrideDashBlock(EntityData data, Vector2 offset) : base(data, offset, new EntityID(Engine.Scene.ToString(), data.ID))
    {
        // Replaces DashBlock's own dash response with the override below.
        OnDashCollide = OnDashedOverride;

        tileType = data.Char("tiletype", '\u0001');
        ReboundExpressionX = data.String("XSpeedNCalcExpression", "-x * 0.5");
        ReboundExpressionY = data.String("YSpeedNCalcExpression", "-120");
        DashRefill = data.Int("DashRefill", 0);
        ForceDashCount = data.Bool("ForceDashCount", false);
        RemoveDashCooldown = data.Bool("RemoveDashCooldown", false);
        DestroyAttached = data.Bool("DestroyAttached", false);
        setBreakFlags = data.String("setBreakFlags", "");
        BreakCounterOperations = data.String("BreakCounterOperations", "");

        permanent = false;
        canDash = true;
    }

    private DashCollisionResults OnDashedOverride(Player player, Vector2 direction)
    {
        // Uses the registered controller, or adds a fresh one with default settings when none is
        // registered, so the one-use values have somewhere to go.
        RelativeReboundController rebCont = RelativeReboundController.rrc;
        if (rebCont == null)
        {
            rebCont = new();
            player.Scene.Add(rebCont);
        }
        // RelativeReboundController.ReboundHook reads these and clears them on the next rebound.
        rebCont.OneUseReboundExpressionX = ReboundExpressionX;
        rebCont.OneUseReboundExpressionY = ReboundExpressionY;
        rebCont.OneUseDashRefill = DashRefill;
        rebCont.OneUseForceDashCount = ForceDashCount;
        rebCont.OneUseRemoveDashCooldown = RemoveDashCooldown;

        if (!canDash && player.StateMachine.State != Player.StRedDash && player.StateMachine.State != Player.StSummitLaunch)
        {
            return DashCollisionResults.NormalCollision;
        }
        // Null when the scene is not a Level; the flag and counter steps then change nothing.
        Session session = (player.Scene as Level)?.Session;
        if (!String.IsNullOrWhiteSpace(setBreakFlags))
        {
            foreach (KeyValuePair<string, bool> entry in listBreakFlags) {
                session?.SetFlag(entry.Key, entry.Value);
            }
            foreach (string entry in listBreakInvertFlags) {
                bool current = session != null && session.GetFlag(entry);
                session?.SetFlag(entry, !current);
            }
        }
        if (!String.IsNullOrWhiteSpace(BreakCounterOperations))
        {
            if (session != null)
                SessionValuesParser.ApplyCounterOperations(BreakCounterOperations, session);
        }
        Break(player.Center, direction, true, true);
        if (DestroyAttached)
            DestroyStaticMovers();
        // The Rebound result leads into Player.Rebound, where the hook applies the one-use values
        // set above.
        return DashCollisionResults.Rebound;
    }

    public override void Removed(Scene scene)
    {
        base.Removed(scene);
        EntityGone();
    }

    public override void SceneEnd(Scene scene)
    {
        base.SceneEnd(scene);
        EntityGone();
    }

    /// <summary>
    /// Both Removed and SceneEnd end up here, so the parser cache does not outlive the block.
    /// </summary>
    private void EntityGone()
    {
        SessionValuesParser.ClearCache();
    }
    

    public override void Awake(Scene scene)
    {
        // Adds a controller with default settings if the map placed none, so ReboundHook has one
        // to read.
        if (scene.Entities.FindFirst<RelativeReboundController>() == null)
            scene.Add(new RelativeReboundController());

        // Formulas are compiled up front so the first rebound doesn't pay for parsing. A blank one
        // falls back to the controller's at the rebound, so there is nothing to compile.
        if (!String.IsNullOrWhiteSpace(ReboundExpressionX)) RelativeReboundController.CreateExpression(ReboundExpressionX);
        if (!String.IsNullOrWhiteSpace(ReboundExpressionY)) RelativeReboundController.CreateExpression(ReboundExpressionY);

        base.Awake(scene);
        // hasRH is shared with the controller, so the hook is attached once no matter how many
        // blocks wake.
        if (!RelativeReboundController.hasRH)
            On.Celeste.Player.Rebound += RelativeReboundController.ReboundHook;
        RelativeReboundController.hasRH = true;


        if (!String.IsNullOrWhiteSpace(setBreakFlags))
        {
            // Example: "a, !b, ~c" gives a = true and b = false in listBreakFlags and puts c in
            // listBreakInvertFlags. Empty pieces and blank names are skipped.
            string[] flags = setBreakFlags.Split(new[] {','}, StringSplitOptions.RemoveEmptyEntries);

            foreach (string flag in flags)
            {
                string name = flag.Trim();
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                bool value = true;
                if (name.StartsWith("!"))
                {
                    value = false;
                    name = name.Substring(1);
                }
                else if (name.StartsWith("~"))
                {
                    name = name.Substring(1);
                    listBreakInvertFlags.Add(name);
                    continue;
                }

                if (!string.IsNullOrWhiteSpace(name))
                {
                    listBreakFlags[name] = value;
                }
            }
        }
    }
}
