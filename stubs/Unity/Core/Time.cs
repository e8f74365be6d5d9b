// Stand-in for Unity's Time: the clock that StandInEngine advances, frame by frame and fixed step by fixed step.
namespace UnityEngine;

public static class Time
{
    private static float frameTime;
    private static float frameDelta;
    private static float fixedClock;
    private static int frames;

    // While the fixed steps run, time and deltaTime read as the fixed clock, as in Unity's FixedUpdate.
    internal static bool inFixedStep;

    public static float time => inFixedStep ? fixedClock : frameTime;
    public static float deltaTime => inFixedStep ? fixedDeltaTime : frameDelta;
    public static float fixedDeltaTime { get; set; } = 0.02f;
    public static float unscaledTime => frameTime;
    public static float unscaledDeltaTime => frameDelta;
    public static int frameCount => frames;

    internal static void BeginFrame(float dt)
    {
        frames++;
        frameDelta = dt;
        frameTime += dt;
    }

    // True (and the fixed clock moved on) while another fixed step fits before the frame time.
    internal static bool NextFixedStepDue()
    {
        if (fixedClock + fixedDeltaTime > frameTime + 1E-06f) return false;
        fixedClock += fixedDeltaTime;
        return true;
    }
}
