// Stand-ins for the engine's timing components: coroutines, wigglers, sine waves, alarms, tweens.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Monocle;

/// <summary>
/// Runs an iterator one step a frame: `yield return null` waits a frame, a float waits that many
/// seconds, an IEnumerator runs to its end first.
/// </summary>
public class Coroutine : Component {
    private readonly Stack<IEnumerator> stack = new();
    private readonly bool removeOnComplete;
    private float waitTimer;

    public Coroutine(IEnumerator functionCall, bool removeOnComplete = true) : base(true, false) {
        stack.Push(functionCall);
        this.removeOnComplete = removeOnComplete;
    }

    public override void Update() {
        if (waitTimer > 0f) {
            waitTimer -= Engine.DeltaTime;
            return;
        }
        // Nested iterators are pushed and finished ones popped within the same frame here, while
        // Monocle's Coroutine spends a frame on each.
        while (stack.Count > 0) {
            IEnumerator now = stack.Peek();
            if (!now.MoveNext()) {
                stack.Pop();
                continue;
            }
            if (now.Current is IEnumerator inner) {
                stack.Push(inner);
                continue;
            }
            // Only a float starts a wait here, while Monocle's Coroutine also takes an int as
            // seconds.
            if (now.Current is float wait) waitTimer = wait;
            return;
        }
        Active = false;
        if (removeOnComplete) RemoveSelf();
    }
}

/// <summary>A decaying sine over its duration; Value runs from 1 (or 0 with StartZero) back to 0.</summary>
public class Wiggler : Component {
    private float duration, frequency, percent;
    private Action<float> onChange;
    private bool removeSelfOnFinish;
    public bool StartZero;
    public float Value { get; private set; }

    private Wiggler() : base(false, false) { }

    public static Wiggler Create(float duration, float frequency, Action<float> onChange = null, bool start = false, bool removeSelfOnFinish = false) {
        Wiggler w = new() { duration = duration, frequency = frequency, onChange = onChange, removeSelfOnFinish = removeSelfOnFinish };
        if (start) w.Start();
        return w;
    }

    public void Start() {
        percent = 1f;
        Active = true;
        Value = StartZero ? 0f : 1f;
        onChange?.Invoke(Value);
    }

    public override void Update() {
        percent -= Engine.DeltaTime / duration;
        if (percent <= 0f) {
            percent = 0f;
            Active = false;
            if (removeSelfOnFinish) RemoveSelf();
        }
        float elapsed = (1f - percent) * duration;
        float wave = StartZero ? MathF.Sin(elapsed * frequency * MathF.Tau) : MathF.Cos(elapsed * frequency * MathF.Tau);
        Value = wave * percent;
        onChange?.Invoke(Value);
    }
}

public class SineWave : Component {
    private float counter;
    public float Frequency;
    public float Value { get; private set; }

    public SineWave(float frequency = 1f, float offset = 0f) : base(true, false) {
        Frequency = frequency;
        counter = offset;
        Value = MathF.Sin(counter);
    }

    public void Randomize() {
        counter = Calc.NextFloat(Calc.Random) * MathF.Tau;
        Value = MathF.Sin(counter);
    }

    public override void Update() {
        counter += MathF.Tau * Frequency * Engine.DeltaTime;
        Value = MathF.Sin(counter);
    }
}

/// <summary>Calls its action once its time has passed, then removes itself.</summary>
public class Alarm : Component {
    private float timeLeft;
    private Action onComplete;

    private Alarm() : base(true, false) { }

    /// <summary>
    /// The alarm is always one-shot here, while Monocle's Alarm.Set also takes a mode for alarms
    /// that persist or loop.
    /// </summary>
    public static Alarm Set(Entity entity, float duration, Action onComplete) {
        Alarm alarm = new() { timeLeft = duration, onComplete = onComplete };
        entity.Add(alarm);
        return alarm;
    }

    public override void Update() {
        timeLeft -= Engine.DeltaTime;
        if (timeLeft > 0f) return;
        RemoveSelf();
        onComplete?.Invoke();
    }
}

/// <summary>Eases Percent from 0 to 1 over its duration, calling OnUpdate each frame.</summary>
public class Tween : Component {
    private readonly float duration;
    private readonly Func<float, float> ease;
    private float time;
    public Action<Tween> OnUpdate;
    public float Eased { get; private set; }

    /// <summary>
    /// The tween never loops or removes itself here, while Monocle's Tween.Create takes a mode such
    /// as looping or yoyo and offers OnStart and OnComplete.
    /// </summary>
    public Tween(float duration, Func<float, float> ease) : base(false, false) {
        this.duration = duration;
        this.ease = ease;
    }

    public void Start() { time = 0f; Active = true; }

    public override void Update() {
        time += Engine.DeltaTime;
        if (time >= duration) {
            time = duration;
            Active = false;
        }
        Eased = ease(time / duration);
        OnUpdate?.Invoke(this);
    }
}
