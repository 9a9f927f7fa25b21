/*
 * Spikes that keep the base Spikes setup but draw nothing. Each of four loaders, one per
 * direction, forces the "outline" type and passes its fixed direction to the base constructor.
 */
using Microsoft.Xna.Framework;
using Celeste.Mod.Entities;
using Monocle;
using System.Runtime.CompilerServices;

namespace Celeste.Mod.elrevik.Entities;

/// <summary>
/// Each "Id = Method" entry sends that entity ID to the named static loader, and TrackedAs makes
/// tracker lookups for Spikes include these.
/// </summary>
[CustomEntity("ElreVik/InvisibleSpikesUp = LoadUp", "ElreVik/InvisibleSpikesDown = LoadDown",
              "ElreVik/InvisibleSpikesLeft = LoadLeft", "ElreVik/InvisibleSpikesRight = LoadRight")]
[TrackedAs(typeof(Spikes))]
public class InvisibleSpikes : Spikes {
    public InvisibleSpikes(Vector2 position, int size, Directions direction, string type) : base(position, size, direction, type) { }

    public InvisibleSpikes(EntityData data, Vector2 offset, Directions dir) : base(data, offset, dir) { }

    public static Entity LoadUp(Level level, LevelData levelData, Vector2 offset, EntityData entityData) {
        // Writes into the entity data's value map, so the type is replaced before the base
        // constructor reads it.
        entityData.Values["type"] = "outline";
        return new InvisibleSpikes(entityData, offset, Directions.Up);
    }

    public static Entity LoadDown(Level level, LevelData levelData, Vector2 offset, EntityData entityData) {
        entityData.Values["type"] = "outline";
        return new InvisibleSpikes(entityData, offset, Directions.Down);
    }

    public static Entity LoadLeft(Level level, LevelData levelData, Vector2 offset, EntityData entityData) {
        entityData.Values["type"] = "outline";
        return new InvisibleSpikes(entityData, offset, Directions.Left);
    }

    public static Entity LoadRight(Level level, LevelData levelData, Vector2 offset, EntityData entityData) {
        entityData.Values["type"] = "outline";
        return new InvisibleSpikes(entityData, offset, Directions.Right);
    }

    /// <summary>
    /// Skips base rendering, so components added by the base class are not drawn.
    /// </summary>
    public override void Render() {}
}
