/*
 * Makes a crouching player stand while inside the trigger, either once on entry or every frame
 * while inside, and optionally only during a dash attack.
 */
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.elrevik.Triggers;

[CustomEntity("ElreVik/UncrouchPlayerTrigger")]
public class UncrouchPlayerTrigger : Trigger
{
    private bool ForceUncrouch;
    private bool OnlyIfDashAttacking;
    private bool OnlyOnEnter;

    public UncrouchPlayerTrigger(EntityData data, Vector2 offset) : base(data, offset)
    {
        ForceUncrouch = data.Bool("forceUncrouch");
        OnlyIfDashAttacking = data.Bool("onlyIfDashAttacking");
        OnlyOnEnter = data.Bool("onlyOnEnter");
    }

    private void DoUncrouch(Player player)
    {
        // ForceUncrouch skips the CanUnDuck check, so the player stands even when CanUnDuck is
        // false.
        if ((ForceUncrouch || player.CanUnDuck) && (!OnlyIfDashAttacking || player.DashAttacking))
        {
            player.UnDuck();
            // The hurtbox is also set to the standing one.
            player.hurtbox = player.normalHurtbox;
        }
    }

    public override void OnEnter(Player player)
    {
        base.OnEnter(player);
        if (OnlyOnEnter)
        {
            DoUncrouch(player);
        }
    }

    public override void OnStay(Player player)
    {
        base.OnStay(player);
        if (!OnlyOnEnter)
        {
            DoUncrouch(player);
        }
    }
}
