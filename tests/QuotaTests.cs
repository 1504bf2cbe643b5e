/*
 * Runs the same quota scenarios against the field, siege, RTS and custom behaviours. The tests
 * check how cavalry, horse archers, the two ratio sets and the per-side siege switches decide who
 * gets a flag. Each test replaces the static Settings.Instance before building its battle.
 */
using System;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;
using Xunit;

namespace Raise_your_Banner.Tests
{
    /// <summary>The rules that the field and siege behaviours share, with the siege ones' differences.</summary>
    public class QuotaTests
    {
        /// <summary>
        /// Counts flags whichever way a behaviour hands them out: troops whose extra slot holds an
        /// item, plus entities the mission spawned, which is how the RTS behaviours show a banner.
        /// </summary>
        private static int Flags(Battle battle, params Agent[] troops) =>
            Array.FindAll(troops, troop => Battle.Extra(troop) != null).Length + battle.Mission.SpawnedEntities.Count;

        [Theory]
        [InlineData(typeof(RYBField), false)]
        [InlineData(typeof(RYBSiege), true)]
        [InlineData(typeof(RTSField), false)]
        [InlineData(typeof(RTSSiege), true)]
        [InlineData(typeof(RYBCustomField), false)]
        [InlineData(typeof(RYBCustomSiege), true)]
        public void SiegesCountCavalryOnTheInfantryRatioAndHorseArchersOnTheArcherRatio(Type behaviour, bool siege)
        {
            // Starts with every ratio at zero and turns on only infantry and archer. Field battles
            // need their own cavalry and horse archer ratios, so they give 0 flags. Sieges count
            // the rider on the infantry ratio and the horse archer on the archer ratio, giving 2.
            Settings settings = Battle.Quotas(0);
            settings.Infantry = 1;
            settings.Archer = 1;
            Settings.Instance = settings;
            Battle battle = new Battle(Battle.Create(behaviour));
            Agent rider = battle.Spawn(battle.Attackers, FormationClass.Cavalry, mounted: true);
            Agent horseArcher = battle.Spawn(battle.Defenders, FormationClass.HorseArcher, mounted: true);
            battle.Begin();
            Assert.Equal(siege ? 2 : 0, Flags(battle, rider, horseArcher));
        }

        [Theory]
        [InlineData(typeof(RYBField))]
        [InlineData(typeof(RYBSiege))]
        [InlineData(typeof(RYBCustomField))]
        [InlineData(typeof(RYBCustomSiege))]
        public void ATroopPickedByBothSetsAtTheFirstSpawnPassesTheBackFlagToTheNext(Type behaviour)
        {
            // With both sets at 2, the second troop of each side is the pick of both sets. It
            // wields the first set's flag, and the back flag moves on to the third troop.
            Settings.Instance = Battle.Quotas(2, 2);
            Battle battle = new Battle(Battle.Create(behaviour));
            Agent[][] sides = { battle.SpawnMany(battle.Attackers, 3), battle.SpawnMany(battle.Defenders, 3) };
            battle.Begin();
            foreach (Agent[] side in sides)
            {
                Assert.True(Battle.Wields(side[1]));
                Assert.NotNull(Battle.Extra(side[2]));
                Assert.False(Battle.Wields(side[2]));
            }
        }

        [Theory]
        [InlineData(typeof(RYBSiege), true, false)]
        [InlineData(typeof(RYBSiege), false, true)]
        [InlineData(typeof(RYBCustomSiege), true, false)]
        [InlineData(typeof(RYBCustomSiege), false, true)]
        public void AttackerInSiegeAndDefenderInSiegeSwitchEachSide(Type behaviour, bool attackers, bool defenders)
        {
            // A ratio of 1 picks every troop, so only the side switches decide whether a side gets
            // any item.
            Settings settings = Battle.Quotas(1, 1);
            settings.AttackerInSiege = attackers;
            settings.DefenderInSiege = defenders;
            Settings.Instance = settings;
            Battle battle = new Battle(Battle.Create(behaviour));
            Agent attacker = battle.Spawn(battle.Attackers);
            Agent defender = battle.Spawn(battle.Defenders);
            battle.Begin();
            Assert.Equal(attackers, Battle.Extra(attacker) != null);
            Assert.Equal(defenders, Battle.Extra(defender) != null);
        }
    }
}
