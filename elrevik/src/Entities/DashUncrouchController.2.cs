/*
 * Each frame, forces the tracked player out of a duck after a demo dash. With EvenNotDemo on, a
 * ducking dash attack also counts as a demo dash. When OnlyIfMidAir is on, it acts only when the
 * player is off the ground with no jump grace left. When AllowUpDashes is on, the whole check is
 * skipped while horizontal speed is exactly zero.
 */
using Celeste.Mod.Entities;
using Monocle;
using Microsoft.Xna.Framework;
namespace Celeste.Mod.elrevik.Entities
{
    [CustomEntity("ElreVik/DashUncrouchController")]
    [global::Monocle.Tracked(false)]
    public class DashUncrouchController : Entity
    {
        private bool _onlyIfMidAir = false;
        private bool _allowUpDashes = false;
        private bool _evenNotDemo = false;
        public DashUncrouchController(EntityData data, Vector2 offset) : base(data.Position + offset)
        {
            _onlyIfMidAir = data.Bool("OnlyIfMidAir", true);
            _allowUpDashes = data.Bool("AllowUpDashes", false);
            _evenNotDemo = data.Bool("EvenNotDemo", true);
            
        }

        public override void Update()
        {
            Level lev = this.Scene as Level;
            Player player = lev?.Tracker.GetEntity<Player>();
            if (player == null || (_allowUpDashes && player.Speed.X==0))
            {
                return;
            }
            bool air = player.jumpGraceTimer > 0 || player.OnGround();
            // With OnlyIfMidAir off, the ground check is ignored, so the unduck can happen
            // anywhere.
            if (!_onlyIfMidAir) air = false;
            bool demoDashed = player.demoDashed;
            if (_evenNotDemo && player.Ducking && player.DashAttacking) demoDashed = true;
            if (!air && demoDashed)
            {
                if (player.CanUnDuck)
                {
                    player.UnDuck();
                    // The normal hurtbox is also restored after UnDuck.
                    player.hurtbox = player.normalHurtbox;
                }
            }
        }
    }
}
