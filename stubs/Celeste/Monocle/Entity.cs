// Stand-in for the engine's Entity, Component and the entity list: entities hold components and a
// collider, update and render them, and are added to and removed from a scene in batches.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Celeste;
using Microsoft.Xna.Framework;

namespace Monocle;

public class Entity {
    public Vector2 Position;
    public bool Active = true, Visible = true, Collidable = true;
    public Scene Scene { get; internal set; }
    public int Tag;
    public int Depth;
    public EntityID SourceId;
    private readonly List<Component> components = new();
    private Collider collider;

    public Entity() { }
    public Entity(Vector2 position) { Position = position; }

    public ComponentList Components => new(components);

    public Collider Collider {
        get => collider;
        // The engine throws if the new collider already belongs to another entity, and it detaches
        // the previous collider; this stub does neither, so a replaced collider still points at
        // this entity.
        set { collider = value; if (value != null) value.Entity = this; }
    }

    public float X { get => Position.X; set => Position.X = value; }
    public float Y { get => Position.Y; set => Position.Y = value; }
    public float Width => collider?.Width ?? 0f;
    public float Height => collider?.Height ?? 0f;
    public float Left => X + (collider?.Left ?? 0f);
    public float Right => Left + Width;
    public float Top => Y + (collider?.Top ?? 0f);
    public float Bottom => Top + Height;
    public Vector2 TopLeft => new(Left, Top);
    public Vector2 TopRight => new(Right, Top);
    public Vector2 BottomLeft => new(Left, Bottom);
    public Vector2 Center => new(Left + Width / 2f, Top + Height / 2f);

    public T SceneAs<T>() where T : Scene => Scene as T;

    public void Add(Component component) {
        if (component == null || component.Entity == this) return;
        components.Add(component);
        component.Added(this);
    }

    public void Remove(Component component) {
        if (component == null || !components.Remove(component)) return;
        component.Removed(this);
    }

    public T Get<T>() where T : Component => components.OfType<T>().FirstOrDefault();

    public void AddTag(int tag) => Tag |= tag;
    public void RemoveTag(int tag) => Tag &= ~tag;
    public bool TagCheck(int tag) => (Tag & tag) != 0;

    public void RemoveSelf() => Scene?.Entities.Remove(this);

    public virtual void Added(Scene scene) {
        Scene = scene;
        foreach (Component c in components.ToArray()) c.EntityAdded(scene);
    }

    public virtual void Removed(Scene scene) {
        foreach (Component c in components.ToArray()) c.EntityRemoved(scene);
        Scene = null;
    }

    public virtual void Awake(Scene scene) {
        foreach (Component c in components.ToArray()) c.EntityAwake();
    }

    public virtual void SceneEnd(Scene scene) {
        foreach (Component c in components.ToArray()) c.SceneEnd(scene);
    }

    public virtual void Update() {
        foreach (Component c in components.ToArray())
            if (c.Active && c.Entity == this) c.Update();
    }

    public virtual void Render() {
        foreach (Component c in components.ToArray())
            if (c.Visible && c.Entity == this) c.Render();
    }

    public bool CollideCheck(Entity other) =>
        other != this && other.Collidable && collider != null && other.collider != null && collider.Collide(other.collider);

    public T CollideFirst<T>(Vector2 at) where T : Entity {
        Vector2 was = Position;
        Position = at;
        try { return Scene?.Tracker.GetEntities<T>().Cast<T>().FirstOrDefault(CollideCheck); }
        finally { Position = was; }
    }

    public bool CollideCheck<T>(Vector2 at) where T : Entity => CollideFirst<T>(at) != null;
    public bool CollideCheck<T>() where T : Entity => CollideFirst<T>(Position) != null;
}

public class Component {
    public Entity Entity { get; private set; }
    public bool Active, Visible;

    public Component(bool active, bool visible) { Active = active; Visible = visible; }

    public virtual void Added(Entity entity) {
        Entity = entity;
        if (entity.Scene != null) EntityAdded(entity.Scene);
    }

    public virtual void Removed(Entity entity) {
        if (entity.Scene != null) EntityRemoved(entity.Scene);
        Entity = null;
    }

    public virtual void EntityAdded(Scene scene) { }
    public virtual void EntityRemoved(Scene scene) { }
    public virtual void EntityAwake() { }
    public virtual void SceneEnd(Scene scene) { }
    public virtual void Update() { }
    public virtual void Render() { }

    public void RemoveSelf() => Entity?.Remove(this);
}

public class ComponentList(List<Component> list) : IEnumerable<Component> {
    public Component[] ToArray() => list.ToArray();
    public IEnumerator<Component> GetEnumerator() => list.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => list.GetEnumerator();
}

/// <summary>
/// The scene's entities. Adds and removes wait for UpdateLists: new entities join the list (and
/// the tracker) first, then each gets Added, then removals run Removed, then new entities still in
/// the scene get Awake.
/// </summary>
public class EntityList : IEnumerable<Entity> {
    private readonly Scene scene;
    private readonly List<Entity> entities = new(), toAdd = new(), toRemove = new();

    internal EntityList(Scene scene) { this.scene = scene; }

    public IEnumerator<Entity> GetEnumerator() => entities.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => entities.GetEnumerator();
    public Entity[] ToArray() => entities.ToArray();

    public void Add(Entity entity) {
        toRemove.Remove(entity);
        if (!entities.Contains(entity) && !toAdd.Contains(entity)) toAdd.Add(entity);
    }

    public void Remove(Entity entity) {
        if (toAdd.Remove(entity)) return;
        if (entities.Contains(entity) && !toRemove.Contains(entity)) toRemove.Add(entity);
    }

    public T FindFirst<T>() where T : Entity => entities.OfType<T>().FirstOrDefault();

    public void UpdateLists() {
        while (toAdd.Count > 0 || toRemove.Count > 0) {
            List<Entity> added = new(toAdd);
            toAdd.Clear();
            foreach (Entity e in added) {
                entities.Add(e);
                e.Scene = scene;
                scene.Tracker.EntityAdded(e);
            }
            foreach (Entity e in added) e.Added(scene);
            List<Entity> removed = new(toRemove);
            toRemove.Clear();
            foreach (Entity e in removed) {
                if (!entities.Remove(e)) continue;
                scene.Tracker.EntityRemoved(e);
                e.Removed(scene);
                e.Scene = null;
            }
            foreach (Entity e in added)
                if (e.Scene == scene) e.Awake(scene);
        }
    }

    internal void Update() {
        foreach (Entity e in entities.ToArray())
            if (e.Active && e.Scene == scene) e.Update();
    }

    internal void Render() {
        foreach (Entity e in entities.OrderByDescending(e => e.Depth).ToArray())
            if (e.Visible) e.Render();
    }
}

[AttributeUsage(AttributeTargets.Class)]
public class TrackedAttribute(bool inherited = false) : Attribute {
    public bool Inherited = inherited;
}

[AttributeUsage(AttributeTargets.Class)]
public class TrackedAsAttribute(Type trackedAsType, bool inherited = false) : Attribute {
    public Type TrackedAsType = trackedAsType;
    public bool Inherited = inherited;
}

/// <summary>
/// Lists the scene's entities by type: each entity is listed under its own class, every base class
/// up to Entity, and any type named by [TrackedAs].
/// </summary>
public class Tracker {
    private readonly Dictionary<Type, List<Entity>> entities = new();

    /// <summary>
    /// Every class up to Entity is listed whether or not it carries [Tracked], so any entity type
    /// can be queried. The engine's tracker lists only [Tracked] types and also tracks components,
    /// which this stub does not.
    /// </summary>
    private static IEnumerable<Type> TypesOf(Entity entity) {
        for (Type t = entity.GetType(); t != null && t != typeof(object); t = t.BaseType) {
            yield return t;
            foreach (TrackedAsAttribute a in t.GetCustomAttributes(typeof(TrackedAsAttribute), false))
                yield return a.TrackedAsType;
        }
    }

    internal void EntityAdded(Entity entity) {
        foreach (Type t in TypesOf(entity)) {
            if (!entities.TryGetValue(t, out var list)) entities[t] = list = new();
            if (!list.Contains(entity)) list.Add(entity);
        }
    }

    internal void EntityRemoved(Entity entity) {
        foreach (Type t in TypesOf(entity))
            if (entities.TryGetValue(t, out var list)) list.Remove(entity);
    }

    /// <summary>
    /// A type with no entry gives a new empty list in this stub, whereas the engine's GetEntities
    /// throws for a type it does not track. Adding to that fresh list changes nothing.
    /// </summary>
    public List<Entity> GetEntities<T>() where T : Entity =>
        entities.TryGetValue(typeof(T), out var list) ? list : new List<Entity>();

    public T GetEntity<T>() where T : Entity => GetEntities<T>().FirstOrDefault() as T;
}
