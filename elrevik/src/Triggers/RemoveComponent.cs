/*
 * Removes chosen components from entities near one or more points in the room. The search points
 * are the trigger's nodes, or its centre when it has none, and the component kind comes from a
 * type name. At the end of the frame in which Awake runs, FindComponents builds the target list,
 * taking for each point either every match within a radius or only the nearest match.
 * RemoveComponents then strips those components, either at once or when the player enters. Unless
 * a rescan on each entry is asked for, the trigger removes itself after one removal.
 */
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Celeste.Mod.elrevik.Triggers;

[CustomEntity("ElreVik/RemoveComponent")]
public class RemoveComponent : Trigger
{
    /// <summary>
    /// Search points in level coordinates; NodesOffset adds the room offset, the same space as the
    /// Center default.
    /// </summary>
    private Vector2[] pos;
    private string type;
    private bool RemoveOnRoomLoad = false;
    private bool RescanOnEnter = false;
    private float inRadius;
    private Scene _scene;
    private List<Component> components = [];

    public RemoveComponent(EntityData data, Vector2 offset) : base(data, offset)
    {
        pos = [Center];
        var nodes = data.NodesOffset(offset);
        if (nodes != null && nodes.Length > 0) pos = nodes;

        this.type = data.String("Type", "All");
        this.RemoveOnRoomLoad = data.Bool("RemoveOnRoomLoad", false);
        this.RescanOnEnter = data.Bool("RescanOnEnter", false);
        // A radius of zero or below, which includes the default -1, means only the closest match
        // per point is taken.
        this.inRadius = data.Float("InRadius", -1);
    }

    private Func<Component, bool> GetComponentPredicate()
    {
        // Known names are tested with is, so subclasses match as well. Lowercasing makes "Sprite"
        // and "sprite" the same.
        switch (this.type.ToLowerInvariant())
        {
            case "all":
                return static _ => true;
            case "ledgeblocker":
                return static c => c is LedgeBlocker;
            case "coroutine":
                return static c => c is Coroutine;
            case "playercollider":
                return static c => c is PlayerCollider;
            case "talkcomponent":
                return static c => c is TalkComponent;
            case "bloompoint":
                return static c => c is BloomPoint;
            case "vertexlight":
                return static c => c is VertexLight;
            case "sprite":
                return static c => c is Sprite;
            case "shaker":
                return static c => c is Shaker;
            case "shakerlist":
                return static c => c is ShakerList;
            case "waterinteraction":
                return static c => c is WaterInteraction;
            case "staticmover":
                return static c => c is StaticMover;
            case "transitionlistener":
                return static c => c is TransitionListener;
            case "lightocclude":
                return static c => c is LightOcclude;
            // Unknown names are compared with the exact runtime type name, ignoring case, so
            // subclasses of that type do not match here.
            default:
                //Perform a generic name checker as fallback.
                return c => c.GetType().Name.Equals(this.type, StringComparison.OrdinalIgnoreCase);
        }
    }

    //Find the components
    private void FindComponents(Scene scene)
    {
        this.components.Clear();
        Func<Component, bool> predicate = GetComponentPredicate();
        // Shared across all points, so a component near two points is listed only once.
        HashSet<Component> usedComponents = [];
        // Only read when inRadius is positive; a radius of 16 gives 256.
        float maxDistSq = this.inRadius * this.inRadius;

        foreach (Vector2 point in this.pos)
        {
            Component closestComponent = null;
            float minDistSq = float.MaxValue;

            foreach (Entity entity in scene.Entities)
            {
                //If inRadius > 0 and user is performing a valid comp, we will scan radius
                //If we are not removing a specific type of component and inRadius > 0 we will still get all comps in radius
                foreach
                    (
                        Component component in entity.Components
                        //If not a valid type found. skip it
                        .Where(c => predicate(c))
                    )
                {
                    // Distance is measured to the owning entity's Position, not its centre, so
                    // every component of one entity has the same distance.
                    float distSq = Vector2.DistanceSquared(entity.Position, point);

                    if (this.inRadius > 0)
                    {
                        //Check if component is in range
                        //distSq is calculated by DistanceSquared
                        //maxDistSq is our max radius we can go
                        //add the comp
                        if (distSq <= maxDistSq && usedComponents.Add(component))
                        {
                            this.components.Add(component);
                        }
                    }
                    else
                    {
                        // The comparison is strict, so on a tie the first entity in scene order
                        // keeps the spot.
                        if (distSq < minDistSq)
                        {
                            minDistSq = distSq;
                            closestComponent = component;
                        }
                    }
                }
            }

            //Means we got all the components in radius. We don't have to select one component.
            if (!(this.inRadius <= 0f) || closestComponent is null)
            {
                continue;
            }

            // If an earlier point already took this nearest match, this point adds nothing; it
            // does not fall back to the next nearest one.
            if (usedComponents.Add(closestComponent))
            {
                //This is the closest component.
                this.components.Add(closestComponent);
            }
        }
    }

    //Remove the components
    private void RemoveComponents()
    {
        foreach (Component component in components)
        {
            component?.RemoveSelf();
        }

        components.Clear();

        //Don't remove us. We need to tell us we can scan again
        if (this.RescanOnEnter)
        {
            return;
        }

        RemoveSelf();
    }

    public override void Awake(Scene scene)
    {
        base.Awake(scene);
        this._scene = scene;
        scene.OnEndOfFrame += () =>
        {
            //If this is not here, we will get runtime errors.
            //This trigger needs to be removed before the 2nd frame ends from level load
            FindComponents(scene);
            // Without RemoveOnRoomLoad this only fills the list, which OnEnter later removes from.
            if (this.RemoveOnRoomLoad)
            {
                //We remove here
                RemoveComponents();
            }
        };
    }

    public override void OnEnter(Player player)
    {
        base.OnEnter(player);
        // With RemoveOnRoomLoad the removal already happened at load, so entering does nothing.
        if (this.RemoveOnRoomLoad) return;

        //Update the list (except if removed on room load [that means any update will clear our list])
        if (this.RescanOnEnter)
        {
            // A rescan picks up entities that moved or appeared since load; without it the list
            // built at load is used.
            FindComponents(this._scene);
        }
        RemoveComponents();
    }
}
