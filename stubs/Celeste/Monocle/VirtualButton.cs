// Stand-in for the engine's virtual input button: a press stays buffered for BufferTime, counted
// down in Update each frame (freeze or not). Update runs through On.Monocle.VirtualButton.Update.
using System;

namespace Monocle;

public class VirtualButton {
    public string Name;
    public float BufferTime;
    public float bufferCounter;
    private bool pressedThisFrame;

    public VirtualButton(string name, float bufferTime) {
        Name = name;
        BufferTime = bufferTime;
    }

    /// <summary>Presses the button for one frame, as a player would.</summary>
    public void Press() => pressedThisFrame = true;

    public void Update() => On.Monocle.VirtualButton.Invoke(this, UpdateBody);

    private static void UpdateBody(VirtualButton self) {
        self.bufferCounter = Math.Max(self.bufferCounter - Engine.DeltaTime, 0f);
        if (self.pressedThisFrame) self.bufferCounter = self.BufferTime;
        self.pressedThisFrame = false;
    }
}
