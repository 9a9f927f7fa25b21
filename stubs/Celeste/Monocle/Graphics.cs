// Stand-in for the engine's drawing: nothing is drawn and no graphics device exists. Every draw
// call counts what it was asked to draw in Draw.Counts, which the host prints; freeing a render
// target is recorded as an event. Art is missing: an atlas hands back a blank placeholder texture
// for any path, and remembers the paths it was asked for.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Monocle;

public static class Draw {
    /// <summary>What the current frame's render pass drew, by kind.</summary>
    public static readonly Dictionary<string, int> Counts = new();
    public static readonly DrawBatch SpriteBatch = new();

    internal static void Count(string what, int amount = 1) =>
        Counts[what] = Counts.GetValueOrDefault(what) + amount;

    public static void Line(Vector2 start, Vector2 end, Color color) => Count("lines");
    public static void HollowRect(float x, float y, float width, float height, Color color) => Count("hollowRects");
    public static void Rect(float x, float y, float width, float height, Color color) => Count("rects");
    public static void Rect(Vector2 position, float width, float height, Color color) => Count("rects");
}

public class DrawBatch {
    public void Begin() => Monocle.Draw.Count("batches");
    public void Draw(VirtualRenderTarget target, Vector2 position, Color color) => Monocle.Draw.Count("targetDraws");
    public void End() { }
}

public class VirtualTexture {
    /// <summary>No graphics device exists, so there is never a device texture.</summary>
    public Texture2D Texture_Safe => null;
}

public class MTexture {
    public int Width, Height;
    public VirtualTexture Texture { get; } = new();

    public MTexture(int width, int height) { Width = width; Height = height; }

    /// <summary>
    /// The x and y offsets are ignored and the result is a new blank texture of the requested size,
    /// not a region of this one as in the engine.
    /// </summary>
    public MTexture GetSubtexture(int x, int y, int width, int height) => new(width, height);

    public void Draw(Vector2 position, Vector2 origin, Color color, Vector2 scale, float rotation) => Monocle.Draw.Count("textures");
    public void DrawCentered(Vector2 position, Color color, float scale, float rotation) => Monocle.Draw.Count("textures");
}

public class Atlas {
    public const int PlaceholderSize = 24;

    /// <summary>Every path the atlas was asked for, so the host can print which art the mod named.</summary>
    public readonly HashSet<string> Asked = new();

    public MTexture this[string path] {
        get {
            Asked.Add(path);
            return new(PlaceholderSize, PlaceholderSize);
        }
    }

    /// <summary>
    /// The engine returns every numbered frame under the path; this stub returns one placeholder.
    /// AddAnimation therefore clamps every frame index to 0, so frames 0, 1, 2 become three copies
    /// of the same texture.
    /// </summary>
    public List<MTexture> GetAtlasSubtextures(string path) => new() { this[path] };
}

public static class GFX {
    public static readonly Atlas Game = new(), Misc = new();
    public static readonly object FxTexture = new();

    public static void DrawVertices<T>(Matrix matrix, T[] vertices, int vertexCount, object effect = null, object blendState = null)
        where T : struct, IVertexType => Draw.Count("vertices", vertexCount);
}

public class VirtualRenderTarget : IDisposable {
    public string Name;
    public int Width, Height;

    public void Dispose() {
        Engine.Record($"render target {Name} disposed");
    }
}

public static class VirtualContent {
    public static VirtualRenderTarget CreateRenderTarget(string name, int width, int height, bool depth = false, bool preserve = true, int multiSampleCount = 0) {
        // Depth, preserve and multisample arguments are ignored; the returned target holds only
        // its name and size.
        Draw.Count("renderTargetsCreated");
        return new VirtualRenderTarget { Name = name, Width = width, Height = height };
    }
}

/// <summary>Stands in for the graphics device manager; its device only records.</summary>
public class EngineGraphics {
    public EngineGraphicsDevice GraphicsDevice { get; } = new();
}

public class EngineGraphicsDevice {
    public readonly Texture[] Textures = new Texture[16];
    public readonly SamplerState[] SamplerStates = new SamplerState[16];

    /// <summary>
    /// The target is ignored, whereas the engine's device would send later draws into it.
    /// </summary>
    public void SetRenderTarget(VirtualRenderTarget target) { }
    public void Clear(Color color) => Draw.Count("clears");
}

public class Camera {
    public Vector2 Position;
    public int Width = 320, Height = 180;
    public float X { get => Position.X; set => Position.X = value; }
    public float Y { get => Position.Y; set => Position.Y = value; }
    public float Left => X;
    public float Right => X + Width;
    public float Top => Y;
    public float Bottom => Y + Height;
}

public class GraphicsComponent : Component {
    public Vector2 Position, Origin, Scale = Vector2.One;
    public float Rotation;
    public Color Color = Color.White;

    public GraphicsComponent(bool active) : base(active, true) { }

    public float Y { get => Position.Y; set => Position.Y = value; }
}

public class Image : GraphicsComponent {
    public MTexture Texture;

    public Image(MTexture texture, bool active = false) : base(active) { Texture = texture; }

    public virtual float Width => Texture?.Width ?? 0;
    public virtual float Height => Texture?.Height ?? 0;

    public Image CenterOrigin() {
        Origin = new Vector2(Width / 2f, Height / 2f);
        return this;
    }

    public override void Render() => Texture?.Draw((Entity?.Position ?? Vector2.Zero) + Position, Origin, Color, Scale, Rotation);

    /// <summary>
    /// Counts one outline, whereas the engine draws the texture several times at offsets around it,
    /// so nothing is added to the textures count.
    /// </summary>
    public void DrawOutline() => Draw.Count("outlines");
}

/// <summary>
/// Frame animations over atlas paths. An animation plays its frames at its delay; a looping one
/// starts over, another one stops and calls OnFinish. OnFrameChange hears each new frame.
/// </summary>
public class Sprite : Image {
    private class Animation {
        public float Delay;
        public MTexture[] Frames;
        public bool Loop;
    }

    private readonly Atlas atlas;
    private readonly string path;
    private readonly Dictionary<string, Animation> animations = new();
    private Animation current;
    private float timer;

    public Action<string> OnFinish, OnFrameChange;
    public string CurrentAnimationID { get; private set; } = "";
    public int CurrentAnimationFrame { get; private set; }
    public bool Animating { get; private set; }

    public Sprite(Atlas atlas, string path) : base(null, true) {
        this.atlas = atlas;
        this.path = path;
        Texture = atlas[path];
    }

    private void AddAnimation(string id, string framePath, float delay, bool loop, int[] frames) {
        List<MTexture> all = atlas.GetAtlasSubtextures(path + framePath);
        MTexture[] list = frames.Length == 0 ? all.ToArray() : Array.ConvertAll(frames, i => all[Math.Min(i, all.Count - 1)]);
        animations[id] = new Animation { Delay = delay, Frames = list, Loop = loop };
    }

    public void Add(string id, string framePath, float delay, params int[] frames) => AddAnimation(id, framePath, delay, false, frames);
    public void AddLoop(string id, string framePath, float delay, params int[] frames) => AddAnimation(id, framePath, delay, true, frames);

    public void Play(string id, bool restart = false, bool randomizeFrame = false) {
        if (CurrentAnimationID == id && !restart) return;
        current = animations[id];
        CurrentAnimationID = id;
        Animating = true;
        timer = 0f;
        SetAnimationFrame(randomizeFrame ? Calc.Random.Next(current.Frames.Length) : 0);
    }

    public void SetAnimationFrame(int frame) {
        if (current == null) return;
        CurrentAnimationFrame = Math.Clamp(frame, 0, current.Frames.Length - 1);
        Texture = current.Frames[CurrentAnimationFrame];
        OnFrameChange?.Invoke(CurrentAnimationID);
    }

    public override void Update() {
        if (!Animating || current == null || current.Delay <= 0f) return;
        timer += Engine.DeltaTime;
        while (Animating && timer >= current.Delay) {
            timer -= current.Delay;
            if (CurrentAnimationFrame + 1 < current.Frames.Length) {
                SetAnimationFrame(CurrentAnimationFrame + 1);
            } else if (current.Loop) {
                SetAnimationFrame(0);
            } else {
                Animating = false;
                OnFinish?.Invoke(CurrentAnimationID);
            }
        }
    }
}
