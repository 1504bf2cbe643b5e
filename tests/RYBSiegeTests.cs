/*
 * Checks RYBSiege: every Nth troop of each side wields a flag once the siege starts, even with the
 * player defending. ExcludeRangeUnits limits ranged groups to back flags, and throwing weapons
 * choose the r variant of the back flag.
 */
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;
using Xunit;

namespace Raise_your_Banner.Tests
{
    public class RYBSiegeTests
    {
        [Fact]
        public void EveryNthTroopOfEachSideWieldsAFlagOnceTheSiegeStarts()
        {
            Settings.Instance = Battle.Quotas(2);
            // playerAttacks: false puts the player on the defending side; both sides are still
            // expected to be counted the same way.
            Battle battle = new Battle(new RYBSiege(), playerAttacks: false);
            Agent[] attackers = battle.SpawnMany(battle.Attackers, 2);
            Agent[] defenders = battle.SpawnMany(battle.Defenders, 2, FormationClass.Ranged);
            Assert.Null(Battle.Extra(attackers[1]));
            battle.Begin();
            foreach (Agent[] group in new[] { attackers, defenders })
            {
                Assert.False(Battle.Wields(group[0]));
                Assert.True(Battle.Wields(group[1]));
                Assert.Contains(Battle.Extra(group[1]), Battle.WieldedFlags);
            }
        }

        [Fact]
        public void ExcludeRangeUnitsLeavesRangedGroupsOutOfTheWieldedQuotaOnly()
        {
            // Both sets at 1 pick every troop. With ExcludeRangeUnits, the archer and horse archer
            // get only a back flag while the infantry wields.
            Settings settings = Battle.Quotas(1, 1);
            settings.ExcludeRangeUnits = true;
            Settings.Instance = settings;
            Battle battle = new Battle(new RYBSiege());
            Agent archer = battle.Spawn(battle.Attackers, FormationClass.Ranged);
            Agent horseArcher = battle.Spawn(battle.Attackers, FormationClass.HorseArcher, mounted: true);
            Agent infantry = battle.Spawn(battle.Attackers);
            battle.Begin();
            Assert.True(Battle.Wields(infantry));
            Assert.All(new[] { archer, horseArcher }, ranged =>
            {
                Assert.Contains(Battle.Extra(ranged), Battle.BackFlags);
                Assert.False(Battle.Wields(ranged));
            });
        }

        [Fact]
        public void ThrowingWeaponsChooseTheRVariantBackFlag()
        {
            Settings.Instance = Battle.Quotas(0, 1);
            Battle battle = new Battle(new RYBSiege());
            // Throwing axes, like polearms in the field, make each of the eight back flags one of
            // the two r variants.
            Agent[] throwers = battle.SpawnMany(battle.Attackers, 8, FormationClass.Infantry, Battle.ThrowingAxe);
            battle.Begin();
            Assert.All(throwers, thrower => Assert.Contains(Battle.Extra(thrower), new[] { "sryb01r", "vsryb01r" }));
        }
    }
}
