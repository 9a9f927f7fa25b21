/*
 * Defines a heart that stores a player's speed when dashed into and gives it back when a heart
 * holding that speed is dashed into. Collecting a heart with no stored speed copies the player's
 * speed into a target picked by Mode, clamps the player's speed and forces the normal state.
 * Collecting a heart that holds a stored speed sets the player's speed from it and clears it.
 * Touching a heart without a dash bounces the player off it. Update swaps between the plain and
 * vaulted sprite pairs, keeps their outlines aligned, and brings a collected heart back after
 * respawnTime unless it is single use.
 */
using System;
using Microsoft.Xna.Framework;
using Monocle;
using Celeste.Mod.Entities;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
namespace Celeste.Mod.elrevik.Entities;

[CustomEntity("BelvaVo/SpeedVaultHeart")]
[Tracked(false)]
public class SpeedVaultHeart : Entity
{
    /// <summary>
    /// Also true while bufferVaulted is set, so the vaulted sprites stay shown between releasing
    /// the stored speed and hiding the heart.
    /// </summary>
    private bool isVaulted => vaultedSpeed != null || bufferVaulted;
    /// <summary>
    /// Null means no speed is stored. Other hearts write this field directly from their own
    /// Collect.
    /// </summary>
    private Vector2? vaultedSpeed = null;
    private string setCollectFlags;
    /// <summary>
    /// Filled in Awake from setCollectFlags. Maps each flag name to the value that Collect sets.
    /// </summary>
    private Dictionary<string, bool> listCollectFlags = new();
    private string path = "objects/GC_SpeedVaultHeart/";
    private string path2 = "objects/GC_SpeedVaultHeart2/";

    private Sprite sprite;
    private Sprite outline;

    private Sprite sprite2;
    private Sprite outline2;

    /// <summary>
    /// Frame list for the spin loop of sprite and outline, read with Calc.ReadCSVIntWithTricks.
    /// LoopFrames2 does the same for the vaulted pair.
    /// </summary>
    private string LoopFrames = "0*2,1-13";
    private string LoopFrames2 = "0*2,1-13";
    public Color color = Color.White;
    public Color vaultedColor = Color.Orange;

    private ParticleType shineParticle;
    private ParticleType shineParticle2;

    private bool collected;
    private Wiggler moveWiggler;
    private Vector2 moveWiggleDir;
    private Wiggler scaleWiggler;

    private float bounceSfxDelay;
    private float timer;

    private bool oneUse;

    bool additionMode = true;
    bool redirectMode = true;
    bool RemoveDashCooldown = true;
    /// <summary>
    /// "None", "Nearest", "All" or "Self" choose where Collect stores the speed. Any other string
    /// matches no case, but the player's speed is still clamped because only "None" skips that
    /// step.
    /// </summary>
    string Mode = "Nearest";
    /// <summary>
    /// Divided by 60 in Collect, so the default 3 freezes the game for 0.05 s.
    /// </summary>
    int FreezeFrames = 3;

    /// <summary>
    /// A negative value makes the heart single use. Otherwise it is the number of seconds from
    /// collection until the heart returns.
    /// </summary>
    float respawnTime;

    private float respawnTimer;

    int DashRefill;
    bool ForceDashCount;

    /// <summary>
    /// Set when a stored speed is released and cleared once the heart is hidden or removed.
    /// </summary>
    bool bufferVaulted = false;

    public SpeedVaultHeart(EntityData data, Vector2 offset) : base(data.Position + offset)
    {
        Collider = HitboxParser.Parse(data.String("Hitbox", "R,16,16,-8,-8"));
        path = data.String("path", "objects/GC_SpeedVaultHeart/");
        path2 = data.String("path2", "objects/GC_SpeedVaultHeart2/");
        // Frame names are appended straight to the path: "objects/foo" with the "outline" frames
        // would look up "objects/foooutline", so a slash is added.
        if (!path.EndsWith("/")) path += "/";
        if (!path2.EndsWith("/")) path2 += "/";
        Depth = data.Int("depth", -100);
        respawnTime = data.Float("respawnTime", -1f);
        // A negative respawnTime forces single use. The oneUse attribute is only read at the end
        // of the constructor, when respawnTime is 0 or more.
        oneUse = respawnTime < 0f;
        DashRefill = data.Int("DashRefill", 1);
        ForceDashCount = data.Bool("ForceDashCount", false);

        additionMode = data.Bool("additionMode", true);
        redirectMode = data.Bool("RedirectMode", true);
        RemoveDashCooldown = data.Bool("RemoveDashCooldown", true);
        Mode = data.Attr("Mode", "Nearest");
        FreezeFrames = data.Int("FreezeFrames", 3);
        setCollectFlags = data.String("setCollectFlags", "");
        
        LoopFrames = data.String("LoopFrames", "0*2,1-13");
        LoopFrames2 = data.String("LoopFrames2", "0*2,1-13");
        color = Calc.HexToColor(data.Attr("color", "ffffff"));
        vaultedColor = Calc.HexToColor(data.Attr("vaultedColor", "ffa500"));

        // Both particle types copy the heart's blue shine and recolor it, with Color2 moved 40%
        // toward white.
        shineParticle = new ParticleType(HeartGem.P_BlueShine)
        {
            Color = color,
            Color2 = Color.Lerp(color, Color.White, 0.4f)
        };

        shineParticle2 = new ParticleType(HeartGem.P_BlueShine)
        {
            Color = vaultedColor,
            Color2 = Color.Lerp(vaultedColor, Color.White, 0.4f)
        };

        //main
        sprite = new Sprite(GFX.Game, path);
        sprite.AddLoop("spin", "", 0.1f, Calc.ReadCSVIntWithTricks(LoopFrames));
        sprite.CenterOrigin();
        sprite.Play("spin");
        sprite.Color = color;
        Add(sprite);

        //main outline
        outline = new Sprite(GFX.Game, path);
        outline.AddLoop("spin", "outline", 0.1f, Calc.ReadCSVIntWithTricks(LoopFrames));
        outline.CenterOrigin();
        outline.Play("spin");
        outline.Color = Color.Black * 0.6f;
        Add(outline);

        sprite2 = new Sprite(GFX.Game, path2);
        sprite2.AddLoop("spin", "", 0.1f, Calc.ReadCSVIntWithTricks(LoopFrames2));
        sprite2.CenterOrigin();
        sprite2.Play("spin");
        sprite2.Color = vaultedColor;
        Add(sprite2);
        // The vaulted pair starts hidden. After that, Update sets the visibility of all four
        // sprites every frame from isVaulted.
        sprite2.Visible = false;

        outline2 = new Sprite(GFX.Game, path2);
        outline2.AddLoop("spin", "outline", 0.1f, Calc.ReadCSVIntWithTricks(LoopFrames2));
        outline2.CenterOrigin();
        outline2.Play("spin");
        outline2.Color = Color.Black * 0.6f;
        Add(outline2);
        outline2.Visible = false;

        Add(new PlayerCollider(OnPlayer));

        if (!oneUse) oneUse = data.Bool("oneUse", false);
    }

    public override void Awake(Scene scene)
    {
        base.Awake(scene);
        if (!string.IsNullOrWhiteSpace(setCollectFlags))
        {
            // For "a, !b" this records a=true and b=false. Entries that are blank, or only "!",
            // are skipped, and a repeated name keeps its last value.
            foreach (string part in setCollectFlags.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                string flag = part.Trim();
                if (string.IsNullOrWhiteSpace(flag))
                {
                    continue;
                }

                bool value = true;
                if (flag.StartsWith("!"))
                {
                    value = false;
                    flag = flag.Substring(1);
                }

                if (!string.IsNullOrWhiteSpace(flag))
                {
                    listCollectFlags[flag] = value;
                }
            }
        }
        
        // The wigglers are created here, not in the constructor, so Update and OnPlayer depend on
        // Awake having run first.
        moveWiggler = Wiggler.Create(0.8f, 2f);
        moveWiggler.StartZero = true;
        Add(moveWiggler);

        // Only the main sprite is scaled, to 1 + 0.25·f. SyncSprites copies that scale onto its
        // outline.
        scaleWiggler = Wiggler.Create(0.5f, 4f, delegate (float f){ sprite.Scale = Vector2.One * (1f + f * 0.25f); });
        Add(scaleWiggler);
    }

    public override void Update()
    {
        // With respawnTime 0, the timer is already 0 at collection, so a reusable heart comes back
        // on the next Update.
        if (collected && respawnTimer > 0f)
        {
            respawnTimer -= Engine.DeltaTime;
        }
        if (collected && respawnTimer <= 0f && !oneUse)
        {
            respawnTimer = 0f;
            collected = false;
            Collidable = true;
            Visible = true;
            Audio.Play("event:/game/general/diamond_return", Position);
            scaleWiggler.Start();
        }

        if (isVaulted)
        {
            sprite.Visible = false;
            outline.Visible = false;

            sprite2.Visible = true;
            outline2.Visible = true;
        } else
        {
            sprite.Visible = true;
            outline.Visible = true;

            sprite2.Visible = false;
            outline2.Visible = false;
        }

        base.Update();

        // A collected heart still runs base.Update, which keeps its alarms and coroutines running,
        // but it skips bobbing and particles.
        if (collected) return;

        timer += Engine.DeltaTime;
        bounceSfxDelay -= Engine.DeltaTime;

        // Bobs 2 px vertically over a period of π seconds, and adds up to 8 px along
        // moveWiggleDir, scaled by the move wiggler.
        sprite.Position = sprite2.Position = Vector2.UnitY * (float)Math.Sin(timer * 2f) * 2f + moveWiggleDir * moveWiggler.Value * -8f;
        SyncSprites();

        if (Scene.OnInterval(0.1f))
        {
            // Emits one shine particle every 0.1 s, colored by the current vaulted state.
            SceneAs<Level>().Particles.Emit(isVaulted ? shineParticle2 : shineParticle, 1, Center, Vector2.One * 8f);
        }
    }

    /// <summary>
    /// Each outline copies its fill sprite's position, scale, animation and frame so the two stay
    /// aligned.
    /// </summary>
    private void SyncSprites()
    {
        outline.Position = sprite.Position;
        outline.Scale = sprite.Scale;
        if (outline.CurrentAnimationID != sprite.CurrentAnimationID) outline.Play(sprite.CurrentAnimationID);
        outline.SetAnimationFrame(sprite.CurrentAnimationFrame);

        outline2.Position = sprite2.Position;
        outline2.Scale = sprite2.Scale;
        if (outline2.CurrentAnimationID != sprite2.CurrentAnimationID) outline2.Play(sprite2.CurrentAnimationID);
        outline2.SetAnimationFrame(sprite2.CurrentAnimationFrame);
    }

    private void OnPlayer(Player player)
    {
        // Contact is ignored while the heart is collected or the level is frozen.
        if (collected || (Scene as Level).Frozen)
        {
            return;
        }

        if (!player.DashAttacking)
        {
            // The bounce sound plays at most once every 0.1 s, even during continuous contact.
            if (bounceSfxDelay <= 0f)
            {
                Audio.Play("event:/game/general/crystalheart_bounce", Position);
                bounceSfxDelay = 0.1f;
            }
            player.PointBounce(base.Center);
            moveWiggler.Start();
            scaleWiggler.Start();
            // Points from the player toward the heart. Calc.SafeNormalize falls back to UnitY when
            // the centers coincide.
            moveWiggleDir = Calc.SafeNormalize(Center - player.Center, Vector2.UnitY);
            Input.Rumble(RumbleStrength.Light, RumbleLength.Medium);
        }
        else Collect(player);
    }

    private void Collect(Player player)
    {
        // Setting this first makes OnPlayer ignore any further contact.
        collected = true;

        if (!string.IsNullOrWhiteSpace(setCollectFlags))
        {
            foreach (KeyValuePair<string, bool> kv in listCollectFlags)
            {
                SceneAs<Level>()?.Session?.SetFlag(kv.Key, kv.Value);
            }
        }
        Celeste.Freeze(FreezeFrames / 60f);

        // The burst color shows whether this heart held a stored speed when it was collected.
        ParticleType p;
        if (vaultedSpeed == null)
        {
            p = shineParticle;
        }
        else
        {
            p = shineParticle2;
        }
        SceneAs<Level>().Particles.Emit(p, 4, Center + Vector2.UnitX * 4f, Vector2.One * 4f);
        SceneAs<Level>().Particles.Emit(p, 4, Center - Vector2.UnitX * 4f, Vector2.One * 4f);
        SceneAs<Level>().Particles.Emit(p, 4, Center + Vector2.UnitY * 4f, Vector2.One * 4f);
        SceneAs<Level>().Particles.Emit(p, 4, Center - Vector2.UnitY * 4f, Vector2.One * 4f);
        SceneAs<Level>().Particles.Emit(p, 8, Center, Vector2.One * 8f);

        // Read before any branch changes player.Speed, so every mode stores and compares against
        // the speed the dash had on contact.
        Vector2 currentSpeed = player.Speed;

        if (vaultedSpeed == null)
        {
            switch (Mode)
            {
                case "None":
                    break;
                case "Nearest":
                    // FindNearest can return null. Then nothing is stored, but the player is still
                    // clamped below.
                    if (FindNearest() is SpeedVaultHeart nearest)
                    {
                        nearest.vaultedSpeed = currentSpeed;
                        nearest.Add(new Coroutine(ParticleTrail(this, nearest, shineParticle2)));
                    } 
                    break;
                case "All":
                    // Every tracked heart gets the speed, this one and collected ones included.
                    // The particle trail is only drawn to the other hearts.
                    foreach (SpeedVaultHeart heart in Scene.Tracker.GetEntities<SpeedVaultHeart>())
                    {
                        if (heart != this) heart.Add(new Coroutine(ParticleTrail(this, heart, shineParticle2)));
                        heart.vaultedSpeed = currentSpeed;
                    }
                    break;
                case "Self":
                    vaultedSpeed = currentSpeed;
                    break;
            }

            if (Mode != "None")
            {
                // Each axis keeps its sign and is clamped in size: (-240, 50) becomes (-160, 50).
                player.Speed.X = MathF.Min(160f, MathF.Abs(currentSpeed.X)) * MathF.Sign(currentSpeed.X);
                player.Speed.Y = MathF.Min(120f, MathF.Abs(currentSpeed.Y)) * MathF.Sign(currentSpeed.Y);

                // Forcing the normal state ends the dash. A further 0.05 s freeze follows the
                // FreezeFrames one.
                player.StateMachine.ForceState(Player.StNormal);
                Celeste.Freeze(0.05f);
            }
        }
        else
        {
            // Releases the stored speed. bufferVaulted keeps the vaulted look until the heart is
            // hidden.
            bufferVaulted = true;
            player.StateMachine.ForceState(Player.StNormal);

            Vector2 newSpeed = vaultedSpeed.Value;

            if (redirectMode)
            {
                // The stored size is kept, pointed along each nonzero axis of the current speed.
                // Stored (200, -100) with current (-90, 0) gives (-200, -100), and additionMode
                // then makes it (-290, -100).
                if (currentSpeed.X != 0) newSpeed.X = MathF.Abs(newSpeed.X) * MathF.Sign(currentSpeed.X);
                if (currentSpeed.Y != 0) newSpeed.Y = MathF.Abs(newSpeed.Y) * MathF.Sign(currentSpeed.Y);

                if (additionMode) newSpeed += currentSpeed;

                player.Speed = newSpeed;
            } else
            {
                // The stored direction is kept as it is. additionMode adds the current speed on
                // top.
                player.Speed = newSpeed + (additionMode ? player.Speed : Vector2.Zero);
            }

            vaultedSpeed = null;
        }

        if (RemoveDashCooldown) player.dashCooldownTimer = 0f;
        player.dashAttackTimer = 0f;
        respawnTimer = respawnTime;
        
        // With DashRefill 1, a player holding 2 dashes keeps 2 unless ForceDashCount is set.
        if (player.Dashes < DashRefill || ForceDashCount) player.Dashes = DashRefill;

        Audio.Play("event:/game/general/crystalheart_get", Position);
        // respawnTime above 0.08 gives 0.08. 0.05 gives 0.03, more than one 60 fps frame (about
        // 0.0167 s), so an alarm is used. -1 gives 0, so the heart is handled at once.
        float timerTreshold = 0.08f < respawnTime ? 0.08f : MathHelper.Max(0f, respawnTime - 0.02f);
        Collidable = false;
        
        if (oneUse)
        {
            if (timerTreshold > Engine.DeltaTime) // does not need a wait for it is either less than 1 frame, or 0f, which will disable collider at the same time
            {
                // The single-use heart stays visible for a short moment before it removes itself.
                Alarm.Set(this, 0.08f, delegate ()
                {
                    sprite.Visible = false;
                    outline?.RemoveSelf();
                    RemoveSelf();
                    bufferVaulted = false;
                });
            } else
            {
                sprite.Visible = false;
                outline?.RemoveSelf();
                RemoveSelf();
                bufferVaulted = false;
            }
        }
        else
        {
            // A reusable heart is only hidden, not removed, so Update can bring it back when
            // respawnTimer runs out.
            if (timerTreshold > Engine.DeltaTime)
            {
                Alarm.Set(this, timerTreshold, delegate ()
                {
                    Visible = false;
                    bufferVaulted = false;
                });
            } else
            {
                Visible = false;
                bufferVaulted = false;
            }
        }
    }

    /// <summary>
    /// Skips this heart, any heart already holding a speed and any collected heart, and compares
    /// squared distances. Returns null when no heart qualifies.
    /// </summary>
    private SpeedVaultHeart FindNearest()
    {
        SpeedVaultHeart nearest = null;
        float closestDistance = float.MaxValue;

        foreach (SpeedVaultHeart heart in Scene.Tracker.GetEntities<SpeedVaultHeart>())
        {
            if (heart == this || heart.vaultedSpeed != null || heart.collected) continue;

            float dist = Vector2.DistanceSquared(Position, heart.Position);
            if (dist < closestDistance)
            {
                closestDistance = dist;
                nearest = heart;
            }
        }

        return nearest;
    }

    private IEnumerator ParticleTrail(SpeedVaultHeart begin, SpeedVaultHeart target, ParticleType p)
    {
        Level level = target.SceneAs<Level>();

        Vector2 start = begin.Center;
        Vector2 end = target.Center;
        float distance = Vector2.Distance(start, end);

        float maxDistance = 300f;
        // Distances from 0 to 300 map to 7 to 18 particles: 150 gives 12.5, which is truncated to
        // 12.
        int amount = (int)Calc.ClampedMap(distance, 0, maxDistance, 7, 18);
        for (int i = 0; i < amount; i++)
        {
            // amount is at least 7, so the divisor is never zero. t runs from 0 at the start heart
            // to 1 at the target.
            float t = (float)i / (amount - 1);
            Vector2 pos = Vector2.Lerp(start, end, t);

            Color color = Color.Lerp(begin.color, target.vaultedColor, t);
            // Writes the color onto the passed ParticleType itself before each emit.
            p.Color = color;

            level.Particles.Emit(p, 1, pos, Vector2.One * 2f);
            // One particle per frame, so the trail is drawn over amount frames. It runs on the
            // target's components, so it stops if the target leaves the scene.
            yield return null; 
        }
    }

}
