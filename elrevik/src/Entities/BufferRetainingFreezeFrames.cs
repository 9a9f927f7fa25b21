/*
 * A single level-wide switch that lets buffered inputs survive any freeze, not only refill
 * freezes. It publishes its state through the static _Enabled, which BufferRefill.VBUpdateHook
 * reads. The state comes either from a fixed Enable option or, if a flag name is set, from that
 * session flag, rechecked each update. It shares the hook-installed marker with BufferRefill.
 */
using System;
using Celeste;
using Celeste.Mod.Entities;
using FMOD.Studio;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.elrevik.Entities;

[CustomEntity("ElreVik/BufferRetainingFreezeFrames"), Tracked(false)]
public class BufferRetainingFreezeFrames : Entity
{
    private bool _turnon;

    private bool _useflag;

    private string _flag;

    private Session _session;

    internal static bool _Enabled; // for hooks (BufferRefill uses it)

    public BufferRetainingFreezeFrames(EntityData data, Vector2 offset)
    {
        _turnon = data.Bool("Enable", true);
        _flag = data.String("Flag", "");
        // A blank or whitespace flag name means the fixed Enable value is used.
        _useflag = !string.IsNullOrWhiteSpace(_flag);
    }

    public override void Added(Scene scene)
    {
        // Remove this if another entity already exists
        if (scene.Entities.FindFirst<BufferRetainingFreezeFrames>() != this)
        {
            RemoveSelf();
        }
        _Enabled = _turnon;
        // With a flag, the hook is installed even if Enable is false, because the flag may turn it
        // on later.
        if (!BufferRefill.hasVBH && (_turnon || _useflag))
        {
            On.Monocle.VirtualButton.Update += BufferRefill.VBUpdateHook;
            BufferRefill.hasVBH = true;
        }
        base.Added(scene);
    }

    public override void Awake(Scene scene)
    {
        base.Awake(scene);
        _session = (scene as Level)?.Session;
    }

    public override void Update()
    {
        base.Update();
        // Covers a scene that is not a Level at Awake; here SceneAs must find a Level.
        if (_session == null) _session = SceneAs<Level>().Session;
        _Enabled = _useflag ? _session.GetFlag(_flag) : _turnon;
    }

    public override void Removed(Scene scene)
    {
        base.Removed(scene);
        // Removing the entity turns extension off until another controller sets it.
        _Enabled = false;
    }

    public override void SceneEnd(Scene scene)
    {
        base.SceneEnd(scene);
        _Enabled = false;
        On.Monocle.VirtualButton.Update -= BufferRefill.VBUpdateHook;
        BufferRefill.hasVBH = false;
    }
}
