/*
 * Takes over the talk component of the entity nearest a chosen point and decides each frame
 * whether that component is enabled. The search runs once at the end of the frame in which this
 * entity awakes, starting from the first node if there is one, or from the placed position
 * otherwise. It can also wrap the talk callback to count each talker's first use in a session
 * counter. Each Update enables the talker either from an NCalc expression over the player's
 * distance and session state, or from a plain radius check. A transition listener removes the
 * component when the room is left.
 */
using System;
using Celeste;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using NCalc;
using Logger = Celeste.Mod.Logger;
using LogLevel = Celeste.Mod.LogLevel;
using Monocle;

namespace Celeste.Mod.elrevik.Entities;

[CustomEntity("ElreVik/TalkerRadiusModifier")]
[Tracked(false)]
public class TalkerRadiusModifier : Entity {
    TalkComponent talker;
    Player player;

    /// <summary>
    /// A negative radius turns the radius check off (see useRadius).
    /// </summary>
    float radius;

    Vector2 _position;
    Vector2 _offset;

    Expression expression;

    /// <summary>
    /// Starts true, so the first update with the player out of range disables the talker. Being in
    /// range at first changes nothing.
    /// </summary>
    bool inRadius = true;
    bool hidePopup = false;
    bool UseOwnPosition = false;
    Vector2? node;
    bool toCount = false;
    string CountInteractions = "ElreVik_TalkerInteractions";
    bool useRadius = true;
    string overrideExpression = "";

    public TalkerRadiusModifier(EntityData data, Vector2 offset) {
        // Only the first node is used.
        node = data.NodesOffset(offset).Length == 0 ? null : data.NodesOffset(offset)[0];

        radius = data.Float("radius", 32);
        useRadius = radius >= 0;
        UseOwnPosition = data.Bool("UseOwnPosition", false);
        // The placed position is kept here instead of being passed to the base constructor. Update
        // and the search add _offset back to it.
        _position = data.Position;
        _offset = offset;

        string count = data.String("CountInteractions", "");
        if (!string.IsNullOrWhiteSpace(count)) {
            toCount = true;
            CountInteractions = count;
        }

        hidePopup = data.Bool("hidePopup", false);
        overrideExpression = data.String("overrideExpression", "");

        if(!string.IsNullOrWhiteSpace(overrideExpression)) {
            // Flag(), Slider() and Counter() in the expression are answered by FlagFunction.
            expression = new Expression(overrideExpression);
            expression.EvaluateFunction += FlagFunction;
        }
    }

    public override void Awake(Scene scene) {
        base.Awake(scene);

        // Runs once, after the current frame, and scans every entity that has a TalkComponent,
        // comparing squared distance to the entity's Position.
        Scene.OnEndOfFrame += () => {
            Vector2 position = _position + _offset;
            float closestDistance = float.MaxValue;
            if (node != null) position = node.Value;

            foreach (Entity entity in scene.Entities) {
                TalkComponent component = entity.Get<TalkComponent>();
                if (component is null)
                    continue;

                float distance = Vector2.DistanceSquared(position, entity.Position);
                if (distance < closestDistance) {
                    closestDistance = distance;
                    talker = component;
                }
            }

            if (talker is null) {
                return;
            }

            if (toCount) {
                // The previous callback runs first, and then the use is counted.
                var original = talker.OnTalk;

                talker.OnTalk = player => {
                    Level level = SceneAs<Level>();
                    original?.Invoke(player);

                    // One session flag per talker SourceId means talking to the same talker twice
                    // raises the counter only once.
                    string flagname = "ElreVik_TalkerUsed_" + talker.Entity.SourceId;

                    if (!level.Session.GetFlag(flagname)) {
                        level.Session.IncrementCounter(CountInteractions);
                        level.Session.SetFlag(flagname);
                    }
                };
            }


            TransitionListener transitionListener = new TransitionListener();
            transitionListener.OnOutBegin = OnTransitionStart;
            Add(transitionListener);
        };
    }

    void OnTransitionStart() {
        talker?.RemoveSelf();
    }

    /// <summary>
    /// Reads the current Level's session. Returns without setting a result when the current scene
    /// is not a Level.
    /// </summary>
    static void FlagFunction(string name, FunctionArgs args) {
        if (Engine.Scene is not Level level) { return; }
        if (name == "Flag") {
            string flag = Convert.ToString(args.Parameters[0].Evaluate());
            args.Result = level.Session.GetFlag(flag);
        }
        else if (name == "Slider") {
            string slider = Convert.ToString(args.Parameters[0].Evaluate());
            args.Result = level.Session.GetSlider(slider);
        }
        else if (name == "Counter") {
            string counter = Convert.ToString(args.Parameters[0].Evaluate());
            args.Result = level.Session.GetCounter(counter);
        }
    }

    /// <summary>
    /// "distance" and "d" both hold the player's distance. An evaluation error is logged and leaves
    /// the talker disabled.
    /// </summary>
    bool EvaluateOverride(float distance) {
        try {
            expression.Parameters["distance"] = expression.Parameters["d"] = distance;
            return Convert.ToBoolean(expression.Evaluate());
        }
        catch (Exception ex) {
            Logger.Log(LogLevel.Verbose, "ElreVik", $"Failed to evaluate TalkerRadiusModifier expression '{overrideExpression}': {ex.Message}");
        }
        return false;
    }

    public override void Update() {
        base.Update();
        // The player is looked up until one is found and then cached.
        if (talker is null || (player ??= Scene.Tracker.GetEntity<Player>()) is null) return;

        // hidePopup removes the prompt UI again on every frame.
        if (hidePopup) talker.UI?.RemoveSelf();

        Vector2 testPosition = UseOwnPosition ? _position + _offset : talker.Entity.Center;
        float distance = Vector2.Distance(testPosition, player.Position);

        // When an expression is set, it alone decides Enabled, and the radius check is skipped.
        if (expression is not null) {
            talker.Enabled = EvaluateOverride(distance);

            return;
        }

        if (!useRadius) return;

        bool inRange = distance <= radius;
        // Enabled is written only when the in-range state changes, so changes made elsewhere in
        // between are left alone.
        if (inRange == inRadius) return;
        inRadius = inRange;
        talker.Enabled = inRange;
    }
}
