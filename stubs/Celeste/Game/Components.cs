// Stand-ins for the game's components that the mod adds, reads or removes.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste;

/// <summary>Calls OnCollide each frame the player touches it (its own collider, else the entity's).</summary>
public class PlayerCollider(Action<Player> onCollide, Collider collider = null) : Component(false, false) {
    public Action<Player> OnCollide = onCollide;
    public Collider Collider = collider;

    /// <summary>
    /// Returns the hit without calling OnCollide, whereas the game's PlayerCollider.Check calls
    /// OnCollide itself when it hits.
    /// </summary>
    public bool Check(Player player) {
        Collider mine = Collider ?? Entity.Collider;
        if (!Entity.Collidable || mine == null || player.Collider == null) return false;
        Collider was = Entity.Collider;
        Entity.Collider = mine;
        bool hit = player.CollideCheck(Entity);
        Entity.Collider = was;
        return hit;
    }
}

public class DashListener(Action<Vector2> onDash) : Component(false, false) {
    public Action<Vector2> OnDash = onDash;
}

public class TransitionListener() : Component(false, false) {
    public Action OnOutBegin;
}

/// <summary>A talk area relative to its entity; its UI is an entity of its own while it is in a scene.</summary>
public class TalkComponent(Rectangle bounds, Vector2 drawAt, Action<Player> onTalk) : Component(true, true) {
    public Rectangle Bounds = bounds;
    public Action<Player> OnTalk = onTalk;
    public bool Enabled = true;
    public TalkComponentUI UI;

    public class TalkComponentUI(TalkComponent handler) : Entity {
        public TalkComponent Handler = handler;
    }

    public bool Contains(Vector2 point) =>
        Enabled && new Rectangle((int) Entity.X + Bounds.X, (int) Entity.Y + Bounds.Y, Bounds.Width, Bounds.Height)
            .Contains((int) point.X, (int) point.Y);

    public override void EntityAdded(Scene scene) => scene.Add(UI = new TalkComponentUI(this));
    public override void Removed(Entity entity) {
        UI?.RemoveSelf();
        base.Removed(entity);
    }
    public override void EntityRemoved(Scene scene) => UI?.RemoveSelf();
}

public class BloomPoint(float alpha, float radius) : GraphicsComponent(false) {
    public float Alpha = alpha, Radius = radius;
}

public class VertexLight(Color color, float alpha, int startFade, int endFade) : GraphicsComponent(false) {
    public float Alpha = alpha;

    public Tween CreatePulseTween() {
        Tween tween = new(0.5f, Ease.QuadOut) { OnUpdate = t => Alpha = 1f + 0.5f * (1f - t.Eased) };
        return tween;
    }
}

public class LightOcclude(float alpha = 1f) : Component(true, false) {
    public float Alpha = alpha;
}

public class MirrorReflection() : Component(false, false);
public class LedgeBlocker() : Component(false, false);
public class Shaker() : Component(true, false);
public class ShakerList() : Component(true, false);
public class WaterInteraction() : Component(false, false);
public class StaticMover() : Component(false, false);

/// <summary>Plays events through Audio; no sound is made.</summary>
public class SoundSource() : Component(true, false) {
    public Vector2 Position;

    public SoundSource Play(string path) {
        Audio.Play(path, (Entity?.Position ?? Vector2.Zero) + Position);
        return this;
    }
}

/// <summary>Holds followers and pulls each toward the one ahead of it (the first toward the leader).</summary>
public class Leader() : Component(true, false) {
    public const float FollowDistance = 12f;
    public List<Follower> Followers = new();

    public void GainFollower(Follower follower) {
        follower.Leader?.LoseFollower(follower);
        Followers.Add(follower);
        follower.Leader = this;
        follower.OnGainLeader?.Invoke();
    }

    public void LoseFollower(Follower follower) {
        if (!Followers.Remove(follower)) return;
        follower.Leader = null;
        follower.OnLoseLeader?.Invoke();
    }

    /// <summary>
    /// Each follower moves a fifth of the way per frame toward a point 12 units from the one ahead.
    /// The game instead moves followers along the leader's recorded past positions.
    /// </summary>
    public override void Update() {
        Vector2 ahead = Entity.Position;
        foreach (Follower follower in Followers.ToArray()) {
            Entity entity = follower.Entity;
            if (entity == null) continue;
            Vector2 target = ahead + Calc.SafeNormalize(entity.Position - ahead, -Vector2.UnitY) * FollowDistance;
            entity.Position += (target - entity.Position) * 0.2f;
            ahead = entity.Position;
        }
    }
}

public class Follower(EntityID parentEntityID, Action onGainLeader = null, Action onLoseLeader = null) : Component(true, false) {
    public EntityID ParentEntityID = parentEntityID;
    public Leader Leader;
    public Action OnGainLeader = onGainLeader, OnLoseLeader = onLoseLeader;

    public bool HasLeader => Leader != null;
}
