// Stand-in for the game's player, kept plain: no gravity and no running; the map's script sets its
// speed and state. It moves by Speed and stops at collidable solids (a dash into one asks its
// OnDashCollide, and a Rebound result rebounds), dashes when told to, touches PlayerColliders,
// enters, stays in and leaves triggers, and dies.
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Xna.Framework;
using Monocle;
using MonoMod.RuntimeDetour;

namespace Celeste;

public enum Facings { Left = -1, Right = 1 }

public enum DashCollisionResults { NormalCollision, NormalOverride, Bounce, Ignore, Rebound }

public delegate DashCollisionResults DashCollision(Player player, Vector2 direction);

public class StateMachine : Component {
    public int State;

    public StateMachine() : base(false, false) { }

    public void ForceState(int state) => State = state;
}

/// <summary>
/// Player derives straight from Entity here and moves with its own Move, whereas in Celeste it is
/// an Actor and moves through MoveH and MoveV with collision callbacks.
/// </summary>
[Tracked]
public class Player : Entity {
    public enum IntroTypes { Transition, Respawn, None }

    public const int StNormal = 0, StDash = 2, StRedDash = 5, StSummitLaunch = 10;
    public const float DashSpeed = 240f, DashTime = 0.15f, DashAttackTime = 0.3f, TrailInterval = 0.1f, MaxStamina = 110f;

    public static ParticleType P_DashA = new() { Color = Calc.HexToColor("44B7FF"), Color2 = Calc.HexToColor("75CEFF") };
    public static ParticleType P_DashB = new() { Color = Calc.HexToColor("AC3232"), Color2 = Calc.HexToColor("E05959") };
    public static ParticleType P_DashBadB = new() { Color = Calc.HexToColor("3F437C"), Color2 = Calc.HexToColor("5A5F9E") };

    private static readonly MethodInfo liftBoostGetter = typeof(Player).GetProperty(nameof(LiftBoost), BindingFlags.NonPublic | BindingFlags.Instance).GetMethod;

    public Vector2 Speed;
    public int Dashes = 1;
    public float Stamina = MaxStamina;
    public int moveX;
    public Facings Facing = Facings.Right;
    public Vector2 currentLiftSpeed, lastLiftSpeed;
    public float liftSpeedTimer, LiftSpeedGraceTime = 0.16f;
    public float jumpGraceTimer, dashCooldownTimer, dashAttackTimer, varJumpSpeed;
    public bool demoDashed, Dead;
    public Hitbox normalHitbox = new(8f, 11f, -4f, -11f), duckHitbox = new(8f, 6f, -4f, -6f);
    public Hitbox normalHurtbox = new(8f, 9f, -4f, -11f), duckHurtbox = new(8f, 4f, -4f, -6f);
    public Hitbox hurtbox;
    public Leader Leader;
    public StateMachine StateMachine;
    /// <summary>The colour of each trail image left while dashing, in order.</summary>
    public readonly List<Color> TrailColors = new();
    private Vector2 dashDirection, moveRemainder;
    private float dashTimer, trailTimer;
    private readonly HashSet<Trigger> triggersInside = new();

    public Player(Vector2 position) : base(position) {
        Collider = normalHitbox;
        hurtbox = normalHurtbox;
        Add(Leader = new Leader());
        Add(StateMachine = new StateMachine());
    }

    public bool Ducking {
        get => Collider == duckHitbox;
        set => Collider = value ? duckHitbox : normalHitbox;
    }

    public bool CanUnDuck {
        get {
            if (!Ducking) return true;
            Collider was = Collider;
            Collider = normalHitbox;
            bool free = !CollideCheck<Solid>();
            Collider = was;
            return free;
        }
    }

    public void UnDuck() => Ducking = false;

    public bool DashAttacking => dashAttackTimer > 0f || StateMachine.State == StRedDash;

    /// <summary>
    /// Only solids count as ground in this stub, while Celeste's OnGround also counts a JumpThru
    /// underfoot when the player is not moving up.
    /// </summary>
    public bool OnGround(int at = 1) => CollideCheck<Solid>(Position + Vector2.UnitY * at);

    /// <summary>The platform speed the player carries: the current one, else the last one during its grace time.</summary>
    public Vector2 LiftSpeed => currentLiftSpeed != Vector2.Zero ? currentLiftSpeed : liftSpeedTimer > 0f ? lastLiftSpeed : Vector2.Zero;

    /// <summary>The boost a jump would take from LiftSpeed: X within ±250, Y within -130..0. Runs through hooks.</summary>
    private Vector2 LiftBoost => Hook.Run(liftBoostGetter, this, static self => {
        Vector2 speed = self.LiftSpeed;
        return new Vector2(Math.Clamp(speed.X, -250f, 250f), Math.Clamp(speed.Y, -130f, 0f));
    });

    public void Dash(Vector2 direction) {
        if (Dead || Dashes <= 0 || dashCooldownTimer > 0f) return;
        Dashes--;
        demoDashed = Ducking;
        dashDirection = Calc.SafeNormalize(direction);
        Speed = dashDirection * DashSpeed;
        if (dashDirection.X != 0f) Facing = (Facings) Math.Sign(dashDirection.X);
        StateMachine.State = StDash;
        dashTimer = DashTime;
        dashAttackTimer = DashAttackTime;
        dashCooldownTimer = 0.2f;
        trailTimer = 0f;
        foreach (Entity entity in Scene.Entities.ToArray())
            foreach (Component c in entity.Components.ToArray())
                if (c is DashListener listener) listener.OnDash?.Invoke(dashDirection);
    }

    public Color GetCurrentTrailColor() => On.Celeste.Player.Invoke(this, static self =>
        self.Dashes == 0 ? P_DashA.Color : P_DashB.Color);

    public void Rebound(int direction = 0) => On.Celeste.Player.Invoke(this, direction, static (self, dir) => {
        self.Speed = new Vector2(dir * 120f, -120f);
        self.varJumpSpeed = self.Speed.Y;
        self.dashAttackTimer = 0f;
        self.StateMachine.State = StNormal;
    });

    public void PointBounce(Vector2 from) {
        Speed = Calc.SafeNormalize(Center - from, -Vector2.UnitY) * 220f;
        dashAttackTimer = 0f;
        StateMachine.State = StNormal;
    }

    /// <summary>
    /// evenIfInvincible is ignored here and every call kills. Celeste's Die skips the death under
    /// the invincibility assist unless that flag is set, and it returns the PlayerDeadBody it
    /// spawns instead of nothing.
    /// </summary>
    public void Die(Vector2 direction, bool evenIfInvincible = false, bool registerDeathInStats = true) {
        if (Dead) return;
        Dead = true;
        Collidable = false;
        Level level = SceneAs<Level>();
        Engine.Record("death");
        if (registerDeathInStats) level.Session.Deaths++;
        RemoveSelf();
        level.QueueRespawn();
    }

    public override void Update() {
        base.Update();
        float dt = Engine.DeltaTime;
        dashAttackTimer = Math.Max(dashAttackTimer - dt, 0f);
        dashCooldownTimer = Math.Max(dashCooldownTimer - dt, 0f);
        jumpGraceTimer = Math.Max(jumpGraceTimer - dt, 0f);
        if (liftSpeedTimer > 0f && (liftSpeedTimer -= dt) <= 0f) currentLiftSpeed = lastLiftSpeed = Vector2.Zero;
        if (StateMachine.State == StDash) {
            if ((trailTimer -= dt) <= 0f) {
                // Trails are only recorded as colours, while Celeste draws a fading trail image
                // through its TrailManager.
                TrailColors.Add(GetCurrentTrailColor());
                trailTimer = TrailInterval;
            }
            if ((dashTimer -= dt) <= 0f) {
                StateMachine.State = StNormal;
                demoDashed = false;
            }
        }
        Move(0, Speed.X * dt);
        Move(1, Speed.Y * dt);
        if (Dead || Scene == null) return;
        foreach (Entity entity in Scene.Entities.ToArray())
            foreach (Component c in entity.Components.ToArray())
                if (c is PlayerCollider pc && !Dead && pc.Check(this)) pc.OnCollide(this);
        foreach (Trigger trigger in Scene.Tracker.GetEntities<Trigger>().ToArray()) {
            if (Dead) break;
            if (trigger.Collidable && CollideCheck(trigger)) {
                if (triggersInside.Add(trigger)) trigger.OnEnter(this);
                if (trigger.Scene != null) trigger.OnStay(this);
            } else if (triggersInside.Remove(trigger)) {
                trigger.OnLeave(this);
            }
        }
    }

    /// <summary>Moves one pixel at a time along an axis (0 = X, 1 = Y), stopping at a collidable solid.</summary>
    private void Move(int axis, float amount) {
        float remainder = (axis == 0 ? moveRemainder.X : moveRemainder.Y) + amount;
        int pixels = (int) Math.Round(remainder);
        remainder -= pixels;
        if (axis == 0) moveRemainder.X = remainder; else moveRemainder.Y = remainder;
        Vector2 step = axis == 0 ? new Vector2(Math.Sign(pixels), 0f) : new Vector2(0f, Math.Sign(pixels));
        for (; pixels != 0; pixels -= Math.Sign(pixels)) {
            Solid solid = CollideFirst<Solid>(Position + step);
            if (solid != null) {
                OnCollide(solid, axis);
                return;
            }
            Position += step;
        }
    }

    private void OnCollide(Solid solid, int axis) {
        // Only Rebound and Ignore act here, so Bounce and NormalOverride end like a normal
        // collision, while in Celeste a Bounce result reflects the player off the solid.
        if (StateMachine.State == StDash && solid.OnDashCollide != null) {
            DashCollisionResults result = solid.OnDashCollide(this, dashDirection);
            if (result == DashCollisionResults.Rebound) {
                Rebound(-Math.Sign(axis == 0 ? Speed.X : 0f));
                return;
            }
            if (result == DashCollisionResults.Ignore) return;
        }
        if (axis == 0) Speed.X = 0f; else Speed.Y = 0f;
    }
}
