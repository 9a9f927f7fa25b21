using Celeste.Mod.Entities;
using Monocle;
using Microsoft.Xna.Framework;
namespace Celeste.Mod.elrevik.Entities
{
    /// <summary>
    /// Stands the player up after a crouched dash when it can stand.
    /// </summary>
    [CustomEntity("ElreVik/DashUncrouchController")]
    [global::Monocle.Tracked(false)]
    public class DashUncrouchController : Entity
    {
        private bool _uog = false;
        private bool _aud = false;
        private bool _end = false;
        public DashUncrouchController(EntityData data, Vector2 offset) : base(data.Position + offset)
        {
            _uog = data.Bool("OnlyIfMidAir", true);
            _aud = data.Bool("AllowUpDashes", false);
            _end = data.Bool("EvenNotDemo", true);
            
        }

        public override void Update()
        {
            Level lev = this.Scene as Level;
            Player player = lev?.Tracker.GetEntity<Player>();
            // With AllowUpDashes on, nothing happens while horizontal speed is exactly zero.
            if (player == null || (_aud && player.Speed.X==0))
            {
                return;
            }
            // Despite its name, air is true when the player is grounded or within jump grace.
            bool air = player.jumpGraceTimer > 0 || player.OnGround();
            if (!_uog) air = false;
            bool demoDashed = player.demoDashed;
            // EvenNotDemo treats any ducking dash attack as a demo dash.
            if (_end && player.Ducking && player.DashAttacking) demoDashed = true;
            if (!air && demoDashed)
            {
                if (player.CanUnDuck)
                {
                    player.UnDuck();
                    // Restores the standing hurtbox alongside the collider change.
                    player.hurtbox = player.normalHurtbox;
                }
            }
        }
    }
}
