// Stand-ins for the game's entities that the mod builds on: triggers, solids, dash blocks, zip
// movers, spikes, strawberries, and the particle types of refills and hearts.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste;

[Tracked(true)]
public class Trigger : Entity {
    public Trigger(EntityData data, Vector2 offset) : base(data.Position + offset) {
        Collider = new Hitbox(data.Width, data.Height);
        Visible = false;
    }

    public virtual void OnEnter(Player player) { }
    public virtual void OnStay(Player player) { }
    public virtual void OnLeave(Player player) { }
}

/// <summary>A block the player cannot pass. Moving it carries a player standing on top.</summary>
[Tracked(true)]
public class Solid : Entity {
    public DashCollision OnDashCollide;
    public int SurfaceSoundIndex;
    public List<StaticMover> staticMovers = new();

    public Solid(Vector2 position, float width, float height, bool safe) : base(position) {
        Collider = new Hitbox(width, height);
    }

    public override void Awake(Scene scene) {
        base.Awake(scene);
        foreach (Entity entity in scene.Entities.ToArray())
            if (entity.Get<StaticMover>() is { } mover && entity.Collider != null && Grown(() => CollideCheck(entity)))
                staticMovers.Add(mover);
    }

    private bool Grown(Func<bool> check) {
        Collider was = Collider;
        Collider = new Hitbox(Width + 2f, Height + 2f, was.Left - 1f, was.Top - 1f);
        bool result = check();
        Collider = was;
        return result;
    }

    public Player GetPlayerRider() {
        Player player = Scene?.Tracker.GetEntity<Player>();
        return player != null && player.OnGround() && player.Bottom == Top && player.CollideFirst<Solid>(player.Position + Vector2.UnitY) == this ? player : null;
    }

    public bool HasPlayerRider() => GetPlayerRider() != null;

    /// <summary>
    /// Only a player standing on top is carried, by the same delta, and static movers stay behind.
    /// The game's Solid.MoveTo moves through MoveH and MoveV, which carry riding actors and static
    /// movers.
    /// </summary>
    public void MoveTo(Vector2 position) {
        Player rider = GetPlayerRider();
        Vector2 delta = position - Position;
        Position = position;
        if (rider != null) rider.Position += delta;
    }

    /// <summary>
    /// Empty here, while the game's StartShaking makes the solid jitter for the given time.
    /// </summary>
    public void StartShaking(float time = 0f) { }

    public void DestroyStaticMovers() {
        foreach (StaticMover mover in staticMovers) mover.Entity?.RemoveSelf();
        staticMovers.Clear();
    }
}

public class DashBlock : Solid {
    public char tileType;
    public bool permanent, canDash;
    private readonly EntityID id;

    public DashBlock(EntityData data, Vector2 offset, EntityID id) : base(data.Position + offset, data.Width, data.Height, true) {
        this.id = id;
        tileType = data.Char("tiletype", '3');
        permanent = data.Bool("permanent", true);
        canDash = data.Bool("canDash", true);
        OnDashCollide = OnDashed;
    }

    /// <summary>
    /// Always breaks when canDash is true, rebounding the dash.
    /// </summary>
    private DashCollisionResults OnDashed(Player player, Vector2 direction) {
        if (!canDash) return DashCollisionResults.NormalCollision;
        Break(player.Center, direction);
        return DashCollisionResults.Rebound;
    }

    /// <summary>
    /// Ignores from, direction and playDebrisSound, and spawns no debris. It always plays the stone
    /// sound, while the game's DashBlock picks its sound by tileType and throws debris pieces.
    /// </summary>
    public void Break(Vector2 from, Vector2 direction, bool playSound = true, bool playDebrisSound = true) {
        if (playSound) Audio.Play("event:/game/general/wall_break_stone", Position);
        Collidable = false;
        if (permanent) SceneAs<Level>().Session.DoNotLoad.Add(id);
        RemoveSelf();
    }
}

public class ZipMover : Solid {
    public enum Themes { Normal, Moon }

    public Themes theme;
    public Vector2 start, target;
    public float percent;
    public Sprite streetlight;
    public BloomPoint bloom;
    public MTexture[,] edges = new MTexture[3, 3];
    public List<MTexture> innerCogs;
    public bool drawBlackBorder;
    public SoundSource sfx = new();
    public ZipMoverPathRenderer pathRenderer;
    public bool StopPlayerRunIntoAnimation = true;

    public ZipMover(Vector2 position, int width, int height, Vector2 target, Themes theme) : base(position, width, height, false) {
        this.theme = theme;
        start = position;
        this.target = target;
        innerCogs = GFX.Game.GetAtlasSubtextures("objects/zipmover/innercog");
        Add(streetlight = new Sprite(GFX.Game, "objects/zipmover/light"));
    }

    public override void Added(Scene scene) {
        base.Added(scene);
        scene.Add(pathRenderer = new ZipMoverPathRenderer(this));
    }

    public override void Removed(Scene scene) {
        scene.Remove(pathRenderer);
        base.Removed(scene);
    }

    /// <summary>
    /// Does nothing here, whereas the game's ZipMover emits scrape particles where its edges pass
    /// along solid tiles.
    /// </summary>
    public void ScrapeParticlesCheck(Vector2 to) { }

    public override void Render() {
        foreach (MTexture edge in edges) edge?.Draw(Position, Vector2.Zero, Color.White, Vector2.One, 0f);
        base.Render();
    }

    /// <summary>Draws the rope and cogs between the zip mover's two ends.</summary>
    public class ZipMoverPathRenderer : Entity {
        public ZipMover ZipMover;
        public MTexture cog;

        public ZipMoverPathRenderer(ZipMover zipMover) {
            ZipMover = zipMover;
            cog = GFX.Game["objects/zipmover/cog"];
            Depth = 5000;
        }

        public void CreateSparks() => SceneAs<Level>().Particles.Emit(ParticleTypes.Sparks, 2, ZipMover.Center, Vector2.One * 2f);

        public override void Render() {
            cog.DrawCentered(ZipMover.start, Color.White, 1f, ZipMover.percent);
            cog.DrawCentered(ZipMover.target, Color.White, 1f, ZipMover.percent);
        }
    }
}

public static class ParticleTypes {
    public static ParticleType Sparks = new() { Color = Calc.HexToColor("FFF7A0") };
}

/// <summary>Kills a player who moves into them against the way they point; attached to the solid they touch.</summary>
[Tracked]
public class Spikes : Entity {
    public enum Directions { Up, Down, Left, Right }

    public Directions Direction;
    public string type;
    public int Size;

    public Spikes(Vector2 position, int size, Directions direction, string type) : base(position) {
        Direction = direction;
        Size = size;
        this.type = type;
        Collider = direction switch {
            Directions.Up => new Hitbox(size, 3f, 0f, -3f),
            Directions.Down => new Hitbox(size, 3f),
            Directions.Left => new Hitbox(3f, size, -3f, 0f),
            _ => new Hitbox(3f, size),
        };
        Add(new PlayerCollider(OnCollide));
        Add(new StaticMover());
    }

    public Spikes(EntityData data, Vector2 offset, Directions dir)
        : this(data.Position + offset, dir is Directions.Up or Directions.Down ? data.Width : data.Height, dir, data.Attr("type", "default")) { }

    /// <summary>
    /// Checks only speed, so an Up spike kills any player not moving upward. The game's Spikes also
    /// compare the player's edge with the spike's, such as player.Bottom &lt;= Bottom for Up.
    /// </summary>
    private void OnCollide(Player player) {
        bool against = Direction switch {
            Directions.Up => player.Speed.Y >= 0f,
            Directions.Down => player.Speed.Y <= 0f,
            Directions.Left => player.Speed.X >= 0f,
            _ => player.Speed.X <= 0f,
        };
        if (against) player.Die(Direction switch {
            Directions.Up => -Vector2.UnitY, Directions.Down => Vector2.UnitY,
            Directions.Left => -Vector2.UnitX, _ => Vector2.UnitX,
        });
    }

    public override void Render() {
        MTexture spike = GFX.Game["danger/spikes/" + type + "_" + Direction.ToString().ToLowerInvariant()];
        for (int i = 0; i < Size / 8; i++) spike.Draw(Position, Vector2.Zero, Color.White, Vector2.One, 0f);
    }
}

public static class Refill {
    public static ParticleType P_Shatter = new() { Color = Calc.HexToColor("D3FFD4"), Color2 = Calc.HexToColor("85FC87") };
    public static ParticleType P_Regen = new() { Color = Calc.HexToColor("CBDBFC"), Color2 = Calc.HexToColor("A7F9A9") };
    public static ParticleType P_Glow = new() { Color = Calc.HexToColor("A7F9A9"), Color2 = Calc.HexToColor("6BDA6E") };
}

public static class HeartGem {
    public static ParticleType P_BlueShine = new() { Color = Calc.HexToColor("5CAEFA"), Color2 = Calc.HexToColor("A9D7FF") };
}

/// <summary>
/// A berry that follows the player who touches it and is collected by OnCollect. A ghost berry is
/// one the save data already holds. It glows with the particle type of its kind.
/// </summary>
[Tracked]
public class Strawberry : Entity {
    public static ParticleType P_Glow = new() { Color = Calc.HexToColor("FF8563"), Color2 = Calc.HexToColor("FFF4A8") };
    public static ParticleType P_GoldGlow = new() { Color = Calc.HexToColor("FFFD65"), Color2 = Calc.HexToColor("FFC44A") };
    public static ParticleType P_GhostGlow = new() { Color = Calc.HexToColor("816EF9"), Color2 = Calc.HexToColor("A7B3FF") };

    public EntityID ID;
    public bool Golden, Moon, isGhostBerry, ReturnHomeWhenLost = true;
    public Sprite sprite;
    public Follower Follower;
    public Wiggler wiggler, rotateWiggler;
    public BloomPoint bloom;
    public VertexLight light;
    public Tween lightTween;
    private readonly Vector2 start;
    private bool collected;

    public Strawberry(EntityData data, Vector2 offset, EntityID gid) : base(data.Position + offset) {
        ID = gid;
        start = Position;
        Golden = data.Name == "goldenBerry";
        Moon = data.Bool("moon");
        isGhostBerry = SaveData.Instance.CheckStrawberry((Engine.Scene as Level)?.Session.Area ?? default, ID);
        Collider = new Hitbox(14f, 14f, -7f, -7f);
        Add(new PlayerCollider(OnPlayer));
        Add(Follower = new Follower(ID, null, OnLoseLeader));
    }

    public override void Added(Scene scene) {
        base.Added(scene);
        sprite = new Sprite(GFX.Game, "collectables/strawberry/");
        sprite.AddLoop("idle", "normal", 0.08f);
        sprite.Play("idle");
        sprite.OnFrameChange = OnAnimate;
        Add(sprite);
        Add(wiggler = Wiggler.Create(0.4f, 4f, v => sprite.Scale = Vector2.One * (1f + v * 0.35f)));
        Add(rotateWiggler = Wiggler.Create(0.5f, 4f, v => sprite.Rotation = v * 30f * MathF.PI / 180f));
        Add(bloom = new BloomPoint(Golden || Moon || isGhostBerry ? 0.5f : 1f, 12f));
        Add(light = new VertexLight(Color.White, 1f, 16, 24));
        Add(lightTween = light.CreatePulseTween());
    }

    public void OnAnimate(string id) {
        if (sprite.CurrentAnimationFrame == 0) lightTween?.Start();
    }

    public override void Update() {
        base.Update();
        if (!collected && Scene.OnInterval(0.1f))
            SceneAs<Level>().Particles.Emit(isGhostBerry ? P_GhostGlow : Golden ? P_GoldGlow : P_Glow, 1, Position, Vector2.One * 6f);
    }

    private void OnPlayer(Player player) {
        if (Follower.HasLeader || collected) return;
        Audio.Play("event:/game/general/strawberry_touch", Position);
        player.Leader.GainFollower(Follower);
        Collidable = false;
        wiggler.Start();
    }

    private void OnLoseLeader() {
        if (collected || !ReturnHomeWhenLost) return;
        Position = start;
        Collidable = true;
    }

    public void OnCollect() {
        if (collected) return;
        collected = true;
        Session session = SceneAs<Level>().Session;
        session.Strawberries.Add(ID);
        session.DoNotLoad.Add(ID);
        Follower.Leader?.LoseFollower(Follower);
        Audio.Play("event:/game/general/strawberry_get", Position);
        RemoveSelf();
    }
}
