// StaffArming: a staff arms after its holder looks up past its angle for the charge-up time, and its
// marker then shows only on a floor, or on a wall for the Ember Staff, never on a ceiling.
using UnityEngine;
using Xunit;

namespace TaldaRo.Tests;

public class StaffArmingTests
{
    private static readonly Vector3 Floor = new Vector3(0f, 0f, 4f);
    private static readonly Vector3 Wall = new Vector3(-10f, 1.5f, 0f);
    private static readonly Vector3 Ceiling = new Vector3(-4f, 3f, 0f);

    // Looks up at this pitch above level for some seconds, then at a point for a frame.
    private static void LookUpThenAt(float degrees, float seconds, Vector3 point)
    {
        PlayerAvatar.instance.localCamera.GetOverrideTransform().rotation = Quaternion.Euler(-degrees, 0f, 0f);
        StandInEngine.Run(seconds);
        World.Aim(point);
        StandInEngine.Step();
    }

    private static bool MarkerShown => Object.FindObjectsByType<FloorMarker>(FindObjectsSortMode.None).Length > 0;

    [Fact]
    public void StaffArmsOnlyAfterLookingUpPastItsAngleForTheWholeTime()
    {
        World.Fresh();
        World.SpawnHeld("Ember Staff");
        float angle = Settings.StaffLookUpAngle.Value, time = Settings.StaffChargeUpSeconds.Value;
        LookUpThenAt(angle + 10f, time - 0.5f, Floor);
        Assert.False(MarkerShown);
        LookUpThenAt(angle - 10f, time + 0.5f, Floor);
        Assert.False(MarkerShown);
        LookUpThenAt(angle + 10f, time + 0.1f, Floor);
        Assert.True(MarkerShown);
    }

    [Fact]
    public void EmberStaffTakesAWallButNeverTheCeiling()
    {
        World.Fresh();
        World.SpawnHeld("Ember Staff");
        LookUpThenAt(Settings.StaffLookUpAngle.Value + 10f, Settings.StaffChargeUpSeconds.Value + 0.1f, Ceiling);
        Assert.False(MarkerShown);
        World.Aim(Wall);
        StandInEngine.Step();
        Assert.True(MarkerShown);
    }

    [Fact]
    public void FrostStaffTakesTheFloorButNotAWall()
    {
        World.Fresh();
        World.SpawnHeld("Frost Staff");
        LookUpThenAt(Settings.FrostStaffLookUpAngle.Value + 10f, Settings.FrostStaffChargeUpSeconds.Value + 0.1f, Wall);
        Assert.False(MarkerShown);
        World.Aim(Floor);
        StandInEngine.Step();
        Assert.True(MarkerShown);
    }
}
