// Stand-in for the engine's colliders: real geometry for rectangles, circles and lists of them.
using System;
using System.Linq;
using Microsoft.Xna.Framework;

namespace Monocle;

/// <summary>
/// Only Hitbox, Circle and ColliderList take a shape here, while Monocle also has a Grid collider
/// for tile maps, and its Collider adds Collide overloads for points, rectangles and lines.
/// </summary>
public abstract class Collider {
    public Entity Entity { get; internal set; }
    public Vector2 Position;

    public abstract float Width { get; }
    public abstract float Height { get; }
    public abstract float Left { get; }
    public abstract float Top { get; }

    protected Vector2 Origin => (Entity?.Position ?? Vector2.Zero);
    public float AbsoluteLeft => Origin.X + Left;
    public float AbsoluteTop => Origin.Y + Top;
    public float AbsoluteRight => AbsoluteLeft + Width;
    public float AbsoluteBottom => AbsoluteTop + Height;

    public abstract bool Collide(Collider other);
}

public class Hitbox : Collider {
    private readonly float width, height;

    public Hitbox(float width, float height, float x = 0f, float y = 0f) {
        this.width = width;
        this.height = height;
        Position = new Vector2(x, y);
    }

    public override float Width => width;
    public override float Height => height;
    public override float Left => Position.X;
    public override float Top => Position.Y;

    public override bool Collide(Collider other) => other switch {
        Hitbox h => AbsoluteLeft < h.AbsoluteRight && h.AbsoluteLeft < AbsoluteRight
                 && AbsoluteTop < h.AbsoluteBottom && h.AbsoluteTop < AbsoluteBottom,
        _ => other.Collide(this),
    };
}

public class Circle : Collider {
    public float Radius;

    public Circle(float radius, float x = 0f, float y = 0f) {
        Radius = radius;
        Position = new Vector2(x, y);
    }

    public override float Width => Radius * 2f;
    public override float Height => Radius * 2f;
    public override float Left => Position.X - Radius;
    public override float Top => Position.Y - Radius;
    private Vector2 AbsoluteCenter => Origin + Position;

    public override bool Collide(Collider other) {
        switch (other) {
            case Circle c:
                return Vector2.DistanceSquared(AbsoluteCenter, c.AbsoluteCenter) < (Radius + c.Radius) * (Radius + c.Radius);
            case Hitbox h:
                Vector2 nearest = new(Math.Clamp(AbsoluteCenter.X, h.AbsoluteLeft, h.AbsoluteRight),
                                      Math.Clamp(AbsoluteCenter.Y, h.AbsoluteTop, h.AbsoluteBottom));
                return Vector2.DistanceSquared(AbsoluteCenter, nearest) < Radius * Radius;
            default:
                return other.Collide(this);
        }
    }
}

public class ColliderList : Collider {
    public Collider[] colliders;

    public ColliderList(params Collider[] colliders) { this.colliders = colliders; }

    public override float Width => colliders.Length == 0 ? 0f : colliders.Max(c => c.Left + c.Width) - Left;
    public override float Height => colliders.Length == 0 ? 0f : colliders.Max(c => c.Top + c.Height) - Top;
    public override float Left => colliders.Length == 0 ? 0f : colliders.Min(c => c.Left);
    public override float Top => colliders.Length == 0 ? 0f : colliders.Min(c => c.Top);

    public override bool Collide(Collider other) {
        foreach (Collider c in colliders) c.Entity = Entity;
        return colliders.Any(c => c.Collide(other));
    }
}
