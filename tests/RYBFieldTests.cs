/*
 * Checks RYBField: every Nth eligible troop is counted separately per side and formation, and
 * picks wait for the mission to begin but continue for later spawns. A second ratio set hands out
 * back flags. Bearers go back to their weapons on a hit below 80, or on a fire-at-will order for
 * ranged troops, unless the player controls them.
 */
using System.Linq;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;
using Xunit;

namespace Raise_your_Banner.Tests
{
    public class RYBFieldTests
    {
        [Fact]
        public void EveryNthEligibleTroopOfEachSideAndGroupWieldsAFlagOnceTheMissionStarts()
        {
            Settings.Instance = Battle.Quotas(2);
            Battle battle = new Battle(new RYBField());
            Agent[] attackers = battle.SpawnMany(battle.Attackers, 4);
            Agent[] defenders = battle.SpawnMany(battle.Defenders, 2);
            Agent[] archers = battle.SpawnMany(battle.Attackers, 2, FormationClass.Ranged);
            // Nothing is handed out before Begin, even to a troop the ratio will pick.
            Assert.Null(Battle.Extra(attackers[1]));
            battle.Begin();
            foreach (Agent[] group in new[] { attackers, defenders, archers })
            {
                for (int i = 0; i < group.Length; i++)
                {
                    // With ratio 2 the odd indexes wield: attackers 1 and 3, defender 1 and archer
                    // 1, since each side and formation counts on its own.
                    Assert.Equal(i % 2 == 1, Battle.Wields(group[i]));
                    Assert.Equal(i % 2 == 1, Battle.WieldedFlags.Contains(Battle.Extra(group[i])));
                }
            }
            // Counting continues after the start: the two new defenders are the third and fourth,
            // so the fourth wields.
            Assert.True(Battle.Wields(battle.SpawnMany(battle.Defenders, 2)[1]));
        }

        [Fact]
        public void HeroesThePlayerTroopsOutsideTheLevelsAndNonSoldiersOffThePlayersTeamAreNotCounted()
        {
            Settings.Instance = Battle.Quotas(2);
            Battle battle = new Battle(new RYBField());
            // None of these six advances the count: an agent with no character, a hero, levels 0
            // and 31, a non-soldier on the defending side and the player-controlled troop.
            battle.Mission.SpawnAgent(null, new Equipment(), battle.Defenders, new Banner());
            battle.Spawn(battle.Defenders, hero: true);
            battle.Spawn(battle.Defenders, level: 0);
            battle.Spawn(battle.Defenders, level: 31);
            battle.Spawn(battle.Defenders, soldier: false);
            battle.Spawn(battle.Attackers, controller: Agent.ControllerType.Player);
            Agent[] soldiers = battle.SpawnMany(battle.Defenders, 2);
            Agent[] companions = { battle.Spawn(battle.Attackers, soldier: false), battle.Spawn(battle.Attackers, soldier: false) };
            battle.Begin();
            // The two soldiers are the first and second counted defenders, so only the second
            // wields. On the player's side non-soldiers do count, and since the player's own troop
            // was skipped, the second companion wields.
            Assert.False(Battle.Wields(soldiers[0]));
            Assert.True(Battle.Wields(soldiers[1]));
            Assert.False(Battle.Wields(companions[0]));
            Assert.True(Battle.Wields(companions[1]));
        }

        [Fact]
        public void ATroopWhoseExtraSlotIsFullPassesThePickToTheNext()
        {
            Settings.Instance = Battle.Quotas(2);
            Battle battle = new Battle(new RYBField());
            battle.Spawn(battle.Attackers);
            // The first troop is not picked. The second would be, but its extra slot holds a
            // javelin, so it keeps the javelin and the pick moves to the third troop.
            Agent full = battle.Spawn(battle.Attackers, extra: Battle.Javelin);
            Agent next = battle.Spawn(battle.Attackers);
            battle.Begin();
            Assert.Equal("javelin", Battle.Extra(full));
            Assert.True(Battle.Wields(next));
        }

        [Fact]
        public void TheSecondSetGivesABackFlagTheRVariantToTroopsWithAPolearm()
        {
            Settings.Instance = Battle.Quotas(0, 1);
            Battle battle = new Battle(new RYBField());
            // Each of the eight spearmen must get one of the two r variants, so the test holds
            // whichever of the two a pick chooses.
            Agent[] spearmen = battle.SpawnMany(battle.Attackers, 8, FormationClass.Infantry, Battle.Spear);
            Agent swordsman = battle.Spawn(battle.Attackers);
            battle.Begin();
            Assert.All(spearmen, spearman => Assert.Contains(Battle.Extra(spearman), new[] { "sryb01r", "vsryb01r" }));
            Assert.Contains(Battle.Extra(swordsman), Battle.BackFlags);
            Assert.False(Battle.Wields(swordsman));
        }

        [Fact]
        public void ABearerHitBelow80GoesBackToItsWeaponsUnlessThePlayerTookItOver()
        {
            Settings.Instance = Battle.Quotas(1);
            Battle battle = new Battle(new RYBField());
            Agent bearer = battle.Spawn(battle.Attackers);
            Agent takenOver = battle.Spawn(battle.Attackers);
            battle.Begin();
            battle.Mission.HitAgent(bearer, null, 20);
            Assert.True(Battle.Wields(bearer));
            battle.Mission.HitAgent(bearer, null, 10);
            Assert.Equal(EquipmentIndex.Weapon0, bearer.WieldedSlot);
            // The flag stays in the extra slot after the switch; only the wielded slot changes.
            Assert.NotNull(Battle.Extra(bearer));
            takenOver.Controller = Agent.ControllerType.Player;
            battle.Mission.HitAgent(takenOver, null, 50);
            Assert.True(Battle.Wields(takenOver));
        }

        [Fact]
        public void AFireAtWillOrderSendsRangedBearersBackToTheirWeapons()
        {
            Settings.Instance = Battle.Quotas(1);
            Battle battle = new Battle(new RYBField());
            Agent archer = battle.Spawn(battle.Attackers, FormationClass.Ranged);
            Agent horseArcher = battle.Spawn(battle.Attackers, FormationClass.HorseArcher, mounted: true);
            Agent infantry = battle.Spawn(battle.Attackers);
            battle.Begin();
            FormationClass[] all = { FormationClass.Infantry, FormationClass.Ranged, FormationClass.HorseArcher };
            // Charge leaves every bearer's flag up. Fire at will sends the archer and the horse
            // archer back to their weapons but leaves the infantry wielding.
            battle.Order(OrderType.Charge, all);
            Assert.True(Battle.Wields(archer));
            battle.Order(OrderType.FireAtWill, all);
            Assert.False(Battle.Wields(archer));
            Assert.False(Battle.Wields(horseArcher));
            Assert.True(Battle.Wields(infantry));
        }
    }
}
