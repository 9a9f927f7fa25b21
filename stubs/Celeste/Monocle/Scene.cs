// Stand-in for the engine's Scene and Engine: one frame is 1/60 s. Each frame every VirtualButton
// updates; while FreezeTimer runs the scene does not update; otherwise the scene updates its
// entities, applies pending adds and removes, and runs its end-of-frame actions, then renders.
using System;
using Microsoft.Xna.Framework;

namespace Monocle;

public class Scene {
    public EntityList Entities { get; }
    public Tracker Tracker { get; } = new();
    public float TimeActive, RawTimeActive;
    public event Action OnEndOfFrame;

    public Scene() { Entities = new EntityList(this); }

    public void Add(Entity entity) => Entities.Add(entity);
    public void Remove(Entity entity) => Entities.Remove(entity);

    public bool OnInterval(float interval) =>
        Math.Floor((TimeActive - Engine.DeltaTime) / interval) < Math.Floor(TimeActive / interval);

    public bool OnRawInterval(float interval) =>
        Math.Floor((RawTimeActive - Engine.RawDeltaTime) / interval) < Math.Floor(RawTimeActive / interval);

    public virtual void Update() {
        RawTimeActive += Engine.RawDeltaTime;
        TimeActive += Engine.DeltaTime;
        Entities.UpdateLists();
        Entities.Update();
        Entities.UpdateLists();
        Action endOfFrame = OnEndOfFrame;
        OnEndOfFrame = null;
        endOfFrame?.Invoke();
    }

    public virtual void Render() => Entities.Render();

    public virtual void End() {
        foreach (Entity e in Entities.ToArray()) e.SceneEnd(this);
    }
}

public static class Engine {
    public const float FrameTime = 1f / 60f;
    public static Scene Scene;
    public static float DeltaTime = FrameTime, RawDeltaTime = FrameTime;
    public static float FreezeTimer;
    public static readonly EngineGraphics Graphics = new();

    /// <summary>Set by the host: receives one line per recorded event (audio, death, freeze, log).</summary>
    public static Action<string> OnRecord;
    internal static void Record(string line) => OnRecord?.Invoke(line);

    /// <summary>Runs one whole frame: input, update (unless frozen) and render.</summary>
    public static void Frame() {
        Celeste.Input.Update();
        if (FreezeTimer > 0f) {
            FreezeTimer = Math.Max(FreezeTimer - RawDeltaTime, 0f);
        } else {
            Scene?.Update();
        }
        Draw.Counts.Clear();
        Scene?.Render();
    }
}
