/*
 * Each update, forces the player to stand up after a crouched dash. This can be limited to dashes
 * out of the air, to demo dashes only, or skipped for a dash with no horizontal speed.
 */
using Celeste;
using Celeste.Mod.Entities;
using FMOD.Studio;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.elrevik.Entities;

[CustomEntity("ElreVik/DashUncrouchController"), Tracked(false)]
public class DashUncrouchController : Entity
{
    private bool _onlyIfMidAir = false;

    private bool _allowUpDashes = false;

    private bool _evenNotDemo = false;

    public DashUncrouchController(EntityData data, Vector2 offset)
    : base(data.Position + offset)
    {
        _onlyIfMidAir = data.Bool("OnlyIfMidAir", true);
        _allowUpDashes = data.Bool("AllowUpDashes", false);
        _evenNotDemo = data.Bool("EvenNotDemo", true);
    }
    public override void Update()
    {
        Level level = Scene as Level;
        Player player =  level?.Tracker.GetEntity<Player>();
        // With AllowUpDashes, a dash with zero horizontal speed keeps its crouch.
        if (player == null || (_allowUpDashes && player.Speed.X == 0)) return;
        // True when the player is on the ground or in jump grace. Since true returns early,
        // OnlyIfMidAir limits this to the player being fully airborne.
        bool air =  player.jumpGraceTimer > 0 || player.OnGround();
        if (!_onlyIfMidAir) air = false;
        bool dashed = player.demoDashed;
        if (_evenNotDemo && player.Ducking && player.DashAttacking) dashed = true;
        if (air || !dashed) return;
        if (player.CanUnDuck)
        {
            player.UnDuck();
            // Restores the full-height hurtbox alongside the uncrouch.
            player.hurtbox = player.normalHurtbox;
        }
    }
}
