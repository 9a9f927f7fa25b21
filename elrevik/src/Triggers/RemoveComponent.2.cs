/*
 * A trigger that removes Monocle components from entities in the room, chosen by a type name and
 * by position. At load it schedules an end-of-frame scan that fills the components list. It then
 * removes them at once, or waits until the player enters. After removal the trigger deletes
 * itself, unless rescanning on each entry is enabled.
 */
using System;
using System.Collections.Generic;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.elrevik.Triggers;

[CustomEntity("ElreVik/RemoveComponent")]
public class RemoveComponent : Trigger
{
    private Vector2[] pos;
    private string type;
    private float inRadius;
    private List<Component> components = [];
    private Scene _scene;
    private bool RemoveOnRoomLoad = false;
    private bool RescanOnEnter = false;

    public RemoveComponent(EntityData data, Vector2 offset) : base(data, offset)
    {
        // With no nodes, the single search point is the trigger's own center. With nodes, every
        // node is a search point and the center isn't used.
        pos = [Center];

        var nodes = data.NodesOffset(offset);
        if (nodes != null && nodes.Length > 0)
            pos = nodes;

        type = data.String("Type", "All");

        RemoveOnRoomLoad = data.Bool("RemoveOnRoomLoad", false);
        RescanOnEnter = data.Bool("RescanOnEnter", false);
        // Zero or below, including the default -1, puts FindComponents in nearest-only mode.
        inRadius = data.Float("InRadius", -1);
    }

    private Func<Component, bool> GetComponentPredicate()
    {
        // Listed names match with 'is', which also accepts subclasses. Any other name matches only
        // a component whose runtime class name is equal ignoring case; base classes aren't
        // checked.
        return type.ToLowerInvariant() switch
        {
            // Built-in components — safe to compare directly
            "all" => _ => true,
            "ledgeblocker" => c => c is LedgeBlocker,
            "coroutine" => c => c is Coroutine,
            "playercollider" => c => c is PlayerCollider,
            "talkcomponent" => c => c is TalkComponent,
            "bloompoint" => c => c is BloomPoint,
            "vertexlight" => c => c is VertexLight,
            "sprite" => c => c is Sprite,
            "shaker" => c => c is Monocle.Shaker,
            "shakerlist" => c => c is ShakerList,
            "waterinteraction" => c => c is WaterInteraction,
            "staticmover" => c => c is StaticMover,
            "transitionlistener" => c => c is TransitionListener,
            "lightocclude" => c => c is LightOcclude,

            // Modded or unknown types — fallback to type name comparison
            _ => c => c.GetType().Name.Equals(type, StringComparison.OrdinalIgnoreCase),
        };
    }

    /// <summary>
    /// For each point with a positive radius, every matching component whose entity Position lies
    /// within it is taken. For example, radius 16 squares to 256, so an entity 10 away (100)
    /// qualifies. Otherwise only the nearest matching component is taken, and the first one found
    /// wins ties. Distance uses the owning entity's position. The set stops a component reached
    /// from two points from being listed twice.
    /// </summary>
    private void FindComponents(Scene scene)
    {
        components.Clear();
        var compPredicate = GetComponentPredicate();

        // Use HashSet for uniqueness
        var foundSet = new HashSet<Component>();
        float inRadiusSquared = inRadius * inRadius;

        foreach (Vector2 p in pos)
        {
            Component nearest = null;
            float nearestDistSquared = float.MaxValue;

            foreach (var entity in scene.Entities)
            {
                foreach (var comp in entity.Components)
                {
                    if (!compPredicate(comp)) continue;

                    float distSquared = Vector2.DistanceSquared(entity.Position, p);

                    if (inRadius > 0)
                    {
                        if (distSquared <= inRadiusSquared && foundSet.Add(comp))
                            components.Add(comp);
                    }
                    else
                    {
                        if (distSquared < nearestDistSquared)
                        {
                            nearestDistSquared = distSquared;
                            nearest = comp;
                        }
                    }
                }
            }

            if (inRadius <= 0 && nearest != null && foundSet.Add(nearest))
                components.Add(nearest);
        }
    }

    private void RemoveComponents()
    {
        foreach (var comp in components)
            comp?.RemoveSelf();

        components.Clear();

        if (!RescanOnEnter)
            RemoveSelf();
    }

    public override void Awake(Scene scene)
    {
        base.Awake(scene);
        _scene = scene;
        // Deferring the scan to the end of the frame lets it see entities added alongside this
        // trigger.
        scene.OnEndOfFrame += () =>
        {
            FindComponents(scene);
            if (RemoveOnRoomLoad)
                RemoveComponents();
        };
    }

    public override void OnEnter(Player player)
    {
        base.OnEnter(player);

        // With RemoveOnRoomLoad the removal already ran at load, so entering does nothing.
        if (!RemoveOnRoomLoad)
        {
            if (RescanOnEnter)
                FindComponents(_scene);

            RemoveComponents();
        }
    }
}
