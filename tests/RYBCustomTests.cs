/*
 * Checks the custom behaviours, which give culture-based standards from the first ratio set and
 * small flags from the second, and react to damage, orders and player takeover. Nothing is handed
 * out until every team has deployed. Once the mission has a result or has ended, hits and orders
 * no longer change what a troop wields.
 */
using System;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;
using Xunit;

namespace Raise_your_Banner.Tests
{
    public class RYBCustomTests
    {
        [Theory]
        [InlineData(typeof(RYBCustomField))]
        [InlineData(typeof(RYBCustomSiege))]
        public void TheCulturesStandardOrDefaultsIsWieldedOnceEveryTeamDeployed(Type behaviour)
        {
            Settings.Instance = Battle.Quotas(1);
            Battle battle = new Battle(Battle.Create(behaviour));
            Agent imperial = battle.Spawn(battle.Attackers);
            // Spawn's default culture gets the empire standard, as asserted below, while a vlandia
            // troop falls back to one of the default standards.
            Agent other = battle.Spawn(battle.Defenders, culture: "vlandia");
            battle.Mission.DeployTeam(battle.Attackers);
            Assert.Null(Battle.Extra(imperial));
            battle.Mission.DeployTeam(battle.Defenders);
            Assert.Equal("RYB_empire_0", Battle.Extra(imperial));
            Assert.Contains(Battle.Extra(other), new[] { "RYB_default_0", "RYB_default_1" });
            Assert.True(Battle.Wields(imperial) && Battle.Wields(other));
        }

        [Theory]
        [InlineData(typeof(RYBCustomField))]
        [InlineData(typeof(RYBCustomSiege))]
        public void TheSecondSetGivesASmallFlagTheRVariantWithThrowingWeapons(Type behaviour)
        {
            // The first set is off and the second gives each troop a small flag, so nobody wields.
            // A javelin in the loadout selects the r variant.
            Settings.Instance = Battle.Quotas(0, 1);
            Battle battle = new Battle(Battle.Create(behaviour));
            Agent thrower = battle.Spawn(battle.Attackers, weapons: Battle.Javelin);
            Agent swordsman = battle.Spawn(battle.Attackers);
            battle.Begin();
            Assert.Equal("RYB_small_0r", Battle.Extra(thrower));
            Assert.Equal("RYB_small_0", Battle.Extra(swordsman));
            Assert.False(Battle.Wields(thrower) || Battle.Wields(swordsman));
        }

        [Theory]
        [InlineData(typeof(RYBCustomField))]
        [InlineData(typeof(RYBCustomSiege))]
        public void HealthBelow80TakesTheStandardDownOnce(Type behaviour)
        {
            Settings.Instance = Battle.Quotas(1);
            Battle battle = new Battle(Battle.Create(behaviour));
            Agent bearer = battle.Spawn(battle.Attackers);
            battle.Begin();
            // The first 20 damage keeps health from dropping below 80. The next 10 crosses below
            // it and swaps the bearer to Weapon0.
            battle.Mission.HitAgent(bearer, null, 20);
            Assert.True(Battle.Wields(bearer));
            battle.Mission.HitAgent(bearer, null, 10);
            Assert.Equal(EquipmentIndex.Weapon0, bearer.WieldedSlot);
            // Wielding the standard again by hand and hitting once more shows that the drop
            // happens only once per bearer.
            bearer.TryToWieldWeaponInSlot(EquipmentIndex.ExtraWeaponSlot, Agent.WeaponWieldActionType.Instant, false);
            battle.Mission.HitAgent(bearer, null, 10);
            Assert.True(Battle.Wields(bearer));
        }

        [Theory]
        [InlineData(typeof(RYBCustomField))]
        [InlineData(typeof(RYBCustomSiege))]
        public void AFollowMeOrderTakesTheStandardFromRangedBearersOnly(Type behaviour)
        {
            Settings.Instance = Battle.Quotas(1);
            Battle battle = new Battle(Battle.Create(behaviour));
            Agent archer = battle.Spawn(battle.Attackers, FormationClass.Ranged);
            Agent infantry = battle.Spawn(battle.Attackers);
            battle.Begin();
            // Unlike RYBField, fire at will leaves the ranged bearer's standard up here. Only
            // follow me takes it down, and only from the ranged formation.
            battle.Order(OrderType.FireAtWill, FormationClass.Ranged, FormationClass.Infantry);
            Assert.True(Battle.Wields(archer));
            battle.Order(OrderType.FollowMe, FormationClass.Ranged, FormationClass.Infantry);
            Assert.False(Battle.Wields(archer));
            Assert.True(Battle.Wields(infantry));
        }

        [Theory]
        [InlineData(typeof(RYBCustomField))]
        [InlineData(typeof(RYBCustomSiege))]
        public void ThePlayerTakingOverABearerRemovesASmallFlagAndKeepsAStandardUp(Type behaviour)
        {
            // The first set has ratio 2 and the second ratio 1. The first troop gets only a small
            // flag, and the second, picked by both sets, bears the standard.
            Settings.Instance = Battle.Quotas(2, 1);
            Battle battle = new Battle(Battle.Create(behaviour));
            Agent small = battle.Spawn(battle.Attackers);
            Agent standard = battle.Spawn(battle.Attackers);
            battle.Begin();
            Assert.Equal("RYB_small_0", Battle.Extra(small));
            // Taking over a small-flag bearer removes its flag. Taking over the standard bearer
            // keeps the standard up, even after a 50 damage hit.
            small.Controller = Agent.ControllerType.Player;
            Assert.Null(Battle.Extra(small));
            standard.Controller = Agent.ControllerType.Player;
            battle.Mission.HitAgent(standard, null, 50);
            Assert.Equal("RYB_empire_0", Battle.Extra(standard));
            Assert.True(Battle.Wields(standard));
        }

        [Theory]
        [InlineData(typeof(RYBCustomField), true)]
        [InlineData(typeof(RYBCustomField), false)]
        [InlineData(typeof(RYBCustomSiege), true)]
        [InlineData(typeof(RYBCustomSiege), false)]
        public void AfterTheMissionsResultOrEndNoHandlerActs(Type behaviour, bool result)
        {
            Settings.Instance = Battle.Quotas(1);
            Battle battle = new Battle(Battle.Create(behaviour));
            Agent archer = battle.Spawn(battle.Attackers, FormationClass.Ranged);
            battle.Begin();
            if (result)
            {
                battle.Mission.SetMissionResult(new MissionResult());
            }
            else
            {
                battle.Mission.EndMission();
            }
            // In a running mission, the hit and the follow-me order would each take a ranged
            // bearer's standard down; here the archer keeps wielding.
            battle.Mission.HitAgent(archer, null, 50);
            battle.Order(OrderType.FollowMe, FormationClass.Ranged);
            Assert.True(Battle.Wields(archer));
        }
    }
}
