/*
 * A pickup placed on the map that, on touch, writes a set lift speed into the player and can
 * mirror its horizontal part toward the player's direction. It also tops up dashes and stamina,
 * then hides until a respawn timer runs out. The constructor reads every setting from the map data
 * and builds the sprite, flash, outline, light and bloom. Awake installs one shared detour on the
 * player's LiftBoost getter, and SceneEnd disposes it. OnPlayer starts a coroutine on the player
 * that publishes the remaining boost window, and another on this entity that plays the shatter
 * sequence; Update then counts respawnTimer down to Respawn.
 */
using System.Collections;
using System;
using Microsoft.Xna.Framework;
using Monocle;
using MonoMod.RuntimeDetour;
using Celeste.Mod.Entities;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Celeste.Mod.elrevik.Entities
{
    [CustomEntity("ElreVik/LiftboostRefill")]
    public class LiftboostRefill : Entity
    {
        public Sprite sprite;
        public Sprite flash;
        public Image outline;
        public Wiggler wiggler;
        public BloomPoint bloom;
        public VertexLight light;
        public Level level;
        public SineWave sine;
        public bool oneUse;
        public ParticleType p_shatter;
        public ParticleType p_regen;
        public ParticleType p_glow;
        public float respawnTimer;
        /// <summary>
        /// Counted at 60 per second: the default 3 freezes the game for 0.05 s on pickup, and the
        /// shatter routine then waits another 0.05 s.
        /// </summary>
        private int FreezeFrames = 3;
        private int DashRefill = 0;
        private float StaminaRefill = 0f;
        private float RespawnTime;
        private string spritePath = "objects/GC_LBR/Right";
        private string LoopFrames = "0-4";

        private static bool doextend;
        private Vector2 LiftBoost;
        private float LiftboostTimer;
        private bool RedirectX;


        [MethodImpl(MethodImplOptions.NoInlining)]
        public LiftboostRefill(EntityData data, Vector2 offset) : base(data.Position + offset)
        {
            Collider = HitboxParser.Parse(data.String("Hitbox", "R,16,16,-8,-8"));
            this.Add(new PlayerCollider(this.OnPlayer));

            LiftBoost = new Vector2(data.Float("XSpeed", 247f), data.Float("YSpeed", -69f));
            LiftboostTimer = data.Float("LiftboostTimer", 0.16f);
            RedirectX = data.Bool("RedirectX", true);
            spritePath = data.String("sprite", "objects/GC_LBR/Right");
            // Texture names are appended straight to this path, so it must end in a slash.
            if (!spritePath.EndsWith("/")) 
            { 
                spritePath = spritePath + "/"; 
            }
            LoopFrames = data.String("LoopFrames", "0-4");

            p_shatter = new ParticleType(Refill.P_Shatter);
            p_regen = new ParticleType(Refill.P_Regen);
            p_glow = new ParticleType(Refill.P_Glow);
            //Visuals
            //Sprite Settings
            this.Add(this.outline = new Image(GFX.Game[spritePath + "outline"]));
            this.outline.CenterOrigin();
            this.outline.Visible = false;

            this.Add(this.sprite = new Sprite(GFX.Game, spritePath + "idle"));
            // Calc.ReadCSVIntWithTricks expands ranges, so the default "0-4" loops frames 0 to 4
            // at 0.1 s each.
            this.sprite.AddLoop("idle", "", 0.1f, Calc.ReadCSVIntWithTricks(LoopFrames));
            this.sprite.Play("idle");
            this.sprite.CenterOrigin();

            this.Add(this.flash = new Sprite(GFX.Game, spritePath + "flash"));
            this.flash.Add("flash", "", 0.05f);
            this.flash.OnFinish = delegate (string ef)
            {
                this.flash.Visible = false;
            };
            this.flash.CenterOrigin();

            this.Add(this.wiggler = Wiggler.Create(1f, 4f, delegate (float v)
            {
                // Scale is 1 + 0.2v, so a wiggle value swinging from -1 to 1 pulses sprite and
                // flash between 0.8 and 1.2 times size.
                this.sprite.Scale = this.flash.Scale = Vector2.One * (1f + v * 0.2f);
            }));
            this.Add(new MirrorReflection());
            this.Add(this.bloom = new BloomPoint(0.8f, 16f));
            this.Add(this.light = new VertexLight(Color.White, 1f, 16, 48));
            this.Add(this.sine = new SineWave(0.6f, 0f));
            this.sine.Randomize();
            this.UpdateY();

            this.Depth = -100;
            DashRefill = data.Int("DashRefill", 0);
            StaminaRefill = data.Float("StaminaRefill", 0f);
            this.FreezeFrames = data.Int("FreezeFrames", 3);
            RespawnTime = data.Float("RespawnTime", 2.5f);
            // Any negative RespawnTime makes the pickup single-use; zero respawns at once, since
            // Update also respawns a spent pickup whose timer is already at zero.
            oneUse = RespawnTime < 0;
            //Particle Color
            Color baseColor = data.HexColor("ParticleColor", Calc.HexToColor("#5F8DF7"));
            p_shatter.Color = p_regen.Color = p_glow.Color = baseColor;
            p_shatter.Color2 = p_regen.Color2 = p_glow.Color2 = Color.Lerp(baseColor, Color.White, 0.1f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Added(Scene scene)
        {
            base.Added(scene);       
            this.level = base.SceneAs<Level>();
        }

        public override void Awake(Scene scene)
        {
            base.Awake(scene);
            LiftboostRefillWall.Exists = true;
            // A redirect window left open by a player who died is closed when the room is rebuilt.
            elrevikModule.liftBoostTimeLeft = 0;
            // The hook is static and shared with LiftboostRefillWall, so this null check installs
            // it once, however many pickups wake in a scene.
            if (elrevikModule.liftBoostHook is null) {
                MethodInfo liftboost = typeof(Player).GetProperty("LiftBoost", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.GetGetMethod(true); elrevikModule.liftBoostHook = new Hook(
                    liftboost,
                    (Func<elrevikModule.OrigLiftBoost, Player, Vector2>)elrevikModule.ModLiftBoost
                );
            }
        }

        public override void SceneEnd(Scene scene)
        {
            // Disposing here removes the detour for every pickup at once, and nulling it lets the
            // next scene's Awake install a fresh one.
            elrevikModule.liftBoostHook?.Dispose();
            elrevikModule.liftBoostHook = null;
            base.SceneEnd(scene);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Update()
        {
            if (doextend) {
                doextend = false;
            }

            base.Update();
            // While this countdown runs, no glow particles are emitted; they resume once the
            // pickup is collidable with no time left.
            if (this.respawnTimer > 0f || !this.Collidable && !this.oneUse) {
                this.respawnTimer -= Engine.DeltaTime;
                if (this.respawnTimer <= 0f) {
                    this.Respawn();
                } 
            } else if (base.Scene.OnInterval(0.1f)) {
                this.level.ParticlesFG.Emit(p_glow, 1, Position, Vector2.One * 5f);
            }
            this.UpdateY();
            // At 4 per second a full fade takes 0.25 s; bloom follows at 0.8 of the light.
            this.light.Alpha = Calc.Approach(this.light.Alpha, this.sprite.Visible ? 1f : 0f, 4f * Engine.DeltaTime);
            this.bloom.Alpha = this.light.Alpha * 0.8f;
            if (base.Scene.OnInterval(2f) && this.sprite.Visible) {
                this.flash.Play("flash", true, false);
                this.flash.Visible = true;
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Respawn()
        {
            if(this.Collidable==false) { 
                this.Collidable = true;
                this.sprite.Visible = true;
                this.outline.Visible = false;
                this.Depth = -100;
                this.wiggler.Start();
                Audio.Play("event:/game/general/diamond_return", this.Position);
                level.ParticlesFG.Emit(p_regen, 16, this.Position, Vector2.One * 2f);
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateY()
        {
            // The sine value times 2 bobs sprite, flash and bloom up to 2 pixels either way, while
            // the outline stays still.
            this.flash.Y = this.sprite.Y = this.bloom.Y = this.sine.Value * 2f;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Render()
        {
            if (this.sprite.Visible)
            {
                this.sprite.DrawOutline();
            }
            base.Render();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnPlayer(Player player)
        {
            Vector2 finalLB = LiftBoost;
            if(RedirectX) {
                float x_dir = 1f;
                // The X sign flips when the boost points against the player, judged by horizontal
                // speed, then held direction if speed is zero, then facing. Example: XSpeed 247
                // with Speed.X -90 gives -90 * 247 < 0, so the player gets -247.
                if ((player.Speed.X != 0f && player.Speed.X * finalLB.X < 0f) || (player.moveX != 0f && player.Speed.X == 0f && finalLB.X * player.moveX < 0f) || (player.moveX == 0f && player.Speed.X == 0f && finalLB.X * (float)player.Facing < 0f)) {
                    x_dir = -1f;
                }
                finalLB.X *= x_dir;
            }
            player.LiftSpeedGraceTime = LiftboostTimer;
            player.liftSpeedTimer = LiftboostTimer;
            player.currentLiftSpeed = finalLB;
            player.lastLiftSpeed = finalLB;
            if(RedirectX) { 
                // Only redirected boosts publish the remaining window to
                // elrevikModule.liftBoostTimeLeft, counting down once per frame from LiftboostTimer.
                player.Add(new Coroutine(this.LiftBoostCoroutine(player, finalLB, LiftboostTimer), true));
            }
            // Math.Max never takes dashes away, and Min caps stamina at 110, so the defaults of 0
            // leave both unchanged.
            player.Dashes = Math.Max(player.Dashes,DashRefill);
            player.Stamina = Math.Min(110f, player.Stamina + StaminaRefill);
            Audio.Play("event:/game/general/diamond_touch", this.Position);
            Input.Rumble(RumbleStrength.Light, RumbleLength.Medium);
            // Turning collision off blocks a second touch during the freeze and arms Update's
            // respawn countdown; a negative RespawnTime leaves the timer negative, which Update
            // skips for single-use pickups.
            this.Collidable = false;
            this.Add(new Coroutine(this.LiftboostRefillRoutine(player), true));
            this.respawnTimer = RespawnTime;
        }
        private IEnumerator LiftBoostCoroutine(Player player, Vector2 lb, float timeLeft)
        {
            while (timeLeft > 0f)
            {
                // The last write lands just below zero: 0.16 s at 1/60 s per frame ends near
                // -0.0067 after ten frames.
                timeLeft -= Engine.DeltaTime;
                elrevikModule.liftBoostTimeLeft = timeLeft;
                yield return null;
            }
            yield break;
        }
        /// <summary>
        /// Liftboost Refill Routine
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerator LiftboostRefillRoutine(Player player)
        {
            // The one-frame yield puts the shake and hiding on the frame after the freeze starts.
            Celeste.Freeze((float)this.FreezeFrames / 60f);
            yield return null;
            this.level.Shake(0.3f);
            this.sprite.Visible = this.flash.Visible = false;
            if(!this.oneUse)
            {this.outline.Visible = true;}
            // The pickup sits behind scenery while spent, and Respawn sets the depth back to -100.
            this.Depth = 8999;
            yield return (float)this.FreezeFrames / 60f;
            // The angle is read after the wait, and shatter particles fly out on both sides
            // perpendicular to it; a player at rest gives angle 0.
            float direction = Calc.Angle(player.Speed);
            this.level.ParticlesFG.Emit(p_shatter, 4, Position, Vector2.One * 5f, direction - MathF.PI / 2f);
            this.level.ParticlesFG.Emit(p_shatter, 4, Position, Vector2.One * 5f, direction + MathF.PI / 2f);
            SlashFx.Burst(Position, direction);
            if (this.oneUse)
            {
                base.RemoveSelf();
            }
            yield break;
        }
    }
}
