// The fire-and-ice grace of Elements: right after one element takes an enemy, the other cannot undo it until
// Settings.ElementGraceSeconds have passed. Fire comes as Burning.Ignite and ice as an icicle's impact, as the
// weapons call them.
using UnityEngine;
using Xunit;

namespace TaldaRo.Tests;

public class ElementsTests
{
    private static Enemy EnemyA => EnemyDirector.instance.enemiesSpawned[0].Enemy;

    [Fact]
    public void IcePutsOutAFireOnlyAfterTheGrace()
    {
        World.Fresh();
        Burning.Ignite(EnemyA);
        Assert.False(Elements.CanIce(EnemyA));
        Assert.Null(Elements.IcicleImpact(EnemyA.CenterTransform.position));
        Assert.True(Burning.IsBurning(EnemyA));

        StandInEngine.Run(Settings.ElementGraceSeconds.Value + 0.1f);
        Assert.Same(EnemyA, Elements.IcicleImpact(EnemyA.CenterTransform.position));
        Assert.False(Burning.IsBurning(EnemyA));
    }

    [Fact]
    public void FireThawsIceOnlyAfterTheGrace()
    {
        World.Fresh();
        IceEncasement.Encase(Elements.IcicleImpact(EnemyA.CenterTransform.position), null, Settings.FrostStunSeconds.Value);
        Burning.Ignite(EnemyA);
        Assert.False(Burning.IsBurning(EnemyA));
        Assert.True(IceEncasement.IsEncased(EnemyA));

        StandInEngine.Run(Settings.ElementGraceSeconds.Value + 0.1f);
        Burning.Ignite(EnemyA);
        Assert.True(Burning.IsBurning(EnemyA));
        Assert.False(IceEncasement.IsEncased(EnemyA));
    }
}
