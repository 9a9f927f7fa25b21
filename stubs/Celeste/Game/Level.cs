// Stand-in for the game's Level: loads a room's entities from the map (skipping DoNotLoad ids; it
// builds the game's own "strawberry", "goldenBerry" and "dashBlock" itself), unloads all but Global ones, spawns
// the player, reloads the room a moment after a death, and updates and renders its backdrops.
using System.Collections.Generic;
using System.Linq;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste;

public class Level : Scene {
    public const float RespawnDelay = 1f;

    public Session Session;
    public Camera Camera = new();
    public ParticleSystem Particles = new(), ParticlesFG = new();
    public List<Backdrop> Backgrounds = new();
    public bool Frozen;
    private float respawnTimer;

    public Level(Session session) { Session = session; }

    public Session.CoreModes CoreMode {
        get => Session.CoreMode;
        set => Session.CoreMode = value;
    }

    public void Shake(float time = 0.3f) => Engine.Record($"shake {time:0.###}");

    public void UnloadLevel() {
        foreach (Entity entity in Entities.ToArray())
            if (!entity.TagCheck(Tags.Global)) Remove(entity);
        Entities.UpdateLists();
    }

    public void LoadLevel(Player.IntroTypes playerIntro, bool isFromLoader = false) {
        LevelData data = Session.LevelData;
        Session.LevelFlags.Add(data.Name);
        Session.FurthestSeenLevel ??= data.Name;
        Camera.Position = data.Position;
        foreach (EntityData entityData in data.Entities.Concat(data.Triggers)) {
            EntityID id = new(data.Name, entityData.ID);
            if (Session.DoNotLoad.Contains(id)) continue;
            // The game's own berries and dash blocks; every other id is the mod loader's.
            Entity entity = entityData.Name switch {
                "strawberry" or "goldenBerry" => new Strawberry(entityData, data.Position, id),
                "dashBlock" => new DashBlock(entityData, data.Position, id),
                _ => Everest.LoadEntity(this, data, data.Position, entityData),
            };
            if (entity == null) {
                Logger.Log(LogLevel.Warn, "LoadLevel", $"unknown entity {entityData.Name} (id {entityData.ID}) in room {data.Name}");
                continue;
            }
            entity.SourceId = id;
            Add(entity);
        }
        if (playerIntro != Player.IntroTypes.Transition) Add(new Player(data.Spawn));
        Entities.UpdateLists();
    }

    /// <summary>Called by a dying player: the room reloads with a new player after RespawnDelay.</summary>
    internal void QueueRespawn() => respawnTimer = RespawnDelay;

    public override void Update() {
        base.Update();
        foreach (Backdrop backdrop in Backgrounds) backdrop.Update(this);
        if (respawnTimer > 0f && (respawnTimer -= Engine.DeltaTime) <= 0f) {
            UnloadLevel();
            LoadLevel(Player.IntroTypes.Respawn);
        }
    }

    public override void Render() {
        foreach (Backdrop backdrop in Backgrounds) backdrop.BeforeRender(this);
        foreach (Backdrop backdrop in Backgrounds) if (backdrop.Visible) backdrop.Render(this);
        base.Render();
    }

    public override void End() {
        base.End();
        foreach (Backdrop backdrop in Backgrounds) backdrop.Ended(this);
    }
}

public abstract class Backdrop {
    public bool Visible = true;

    public virtual void Update(Scene scene) { }
    public virtual void BeforeRender(Scene scene) { }
    public virtual void Render(Scene scene) { }
    public virtual void Ended(Scene scene) { }
}
