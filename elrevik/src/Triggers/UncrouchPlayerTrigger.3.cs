/*
 * Stands a crouching player back up, either once on entry or on every frame inside. Options can
 * bypass the usual CanUnDuck check or limit the effect to dash attacks.
 */
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using static On.Celeste.Player;

namespace Celeste.Mod.elrevik.Triggers;
[CustomEntity("ElreVik/UncrouchPlayerTrigger")]
public class UncrouchPlayerTrigger : Trigger
{
    bool ForceUncrouch;
    bool OnlyIfDashAttacking;
    bool OnlyOnEnter;
    public UncrouchPlayerTrigger(EntityData data, Vector2 offset) : base(data, offset)
    {
        ForceUncrouch = data.Bool("forceUncrouch", false);
        OnlyIfDashAttacking = data.Bool("onlyIfDashAttacking", false);
        OnlyOnEnter = data.Bool("onlyOnEnter", false);
    }
    void DoUncrouch(Player player)
    {
        // Setting forceUncrouch skips CanUnDuck, so the player stands even where that check would
        // refuse.
        if ((ForceUncrouch || player.CanUnDuck) && (!OnlyIfDashAttacking || player.DashAttacking))
        {
            player.UnDuck();
            // The hurtbox is reset to the standing one together with the UnDuck call.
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
