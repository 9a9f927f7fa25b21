using Celeste;
using Celeste.Mod.Entities;
using FMOD.Studio;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.elrevik.Entities;

/// <summary>
/// Forces the player out of a crouch after a dash.
/// </summary>
[CustomEntity("ElreVik/DashUncrouchController"), Tracked(false)]
public class DashUncrouchController : Entity
{
    private bool _uog = false;

    private bool _aud = false;

    private bool _end = false;

    public DashUncrouchController(EntityData data, Vector2 offset)
    : base(data.Position + offset)
    {
        _uog = data.Bool("OnlyIfMidAir", true);
        _aud = data.Bool("AllowUpDashes", false);
        _end = data.Bool("EvenNotDemo", true);
    }
    public override void Update()
    {
        Level level = Scene as Level;
        Player player =  level?.Tracker.GetEntity<Player>();
        // With AllowUpDashes, dashes with no horizontal speed are left alone.
        if (player == null || (_aud && player.Speed.X == 0)) return;
        // With OnlyIfMidAir, nothing happens while grounded or during jump grace.
        bool air =  player.jumpGraceTimer > 0 || player.OnGround();
        if (!_uog) air = false;
        bool dashed = player.demoDashed;
        // EvenNotDemo also treats a crouched dash attack as a demo dash.
        if (_end && player.Ducking && player.DashAttacking) dashed = true;
        if (air || !dashed) return;
        if (player.CanUnDuck)
        {
            player.UnDuck();
            // Uncrouching doesn't restore the standing hurtbox by itself here, so it is set as
            // well.
            player.hurtbox = player.normalHurtbox;
        }
    }
}
