/*
 * A trigger that makes the player stand up from a crouch, either once on entry or every frame
 * while inside.
 */
using Celeste.Mod.Entities;
using Celeste.Mod.elrevik.Helpers;
using Celeste.Mod.elrevik.Triggers;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.elrevik.Triggers;

[CustomEntity("ElreVik/UncrouchPlayerTrigger")]
public class UncrouchPlayerTrigger : Trigger
{
    private bool ForceUncrouch;
    private bool OnlyIfDashAttacking;
    private bool OnlyOnEnter;

    public UncrouchPlayerTrigger(EntityData data, Vector2 offset) : base(data, offset)
    {
        ForceUncrouch = data.Bool("forceUncrouch", false);
        OnlyIfDashAttacking = data.Bool("onlyIfDashAttacking", false);
        OnlyOnEnter = data.Bool("onlyOnEnter", false);
    }

    /// <summary>
    /// forceUncrouch skips the CanUnDuck check, and onlyIfDashAttacking also requires an active
    /// dash attack. The hurtbox is set to the standing one right after UnDuck.
    /// </summary>
    private void DoUncrouch(Player player)
    {
        if ((ForceUncrouch || player.CanUnDuck) &&
            (!OnlyIfDashAttacking || player.DashAttacking))
        {
            player.UnDuck();
            player.hurtbox = player.normalHurtbox;
        }
    }

    public override void OnEnter(Player player)
    {
        base.OnEnter(player);
        if (OnlyOnEnter) DoUncrouch(player);
    }

    public override void OnStay(Player player)
    {
        base.OnStay(player);
        if (!OnlyOnEnter) DoUncrouch(player);
    }
}
