/*
 * Checks the RTS behaviours, which show a banner as a spawned entity above its bearer instead of
 * an item in the extra slot. Entities appear only after every team has deployed and are listed in
 * bearer spawn order. On each tick they move to their bearer or are removed.
 */
using System;
using System.Linq;
using TaleWorlds.Engine;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using Xunit;

namespace Raise_your_Banner.Tests
{
    public class RTSTests
    {
        private static void AssertAt(float x, float y, float z, GameEntity entity)
        {
            Assert.Equal(x, entity.Position.x);
            Assert.Equal(y, entity.Position.y);
            // Height is compared with a tolerance because it is the bearer's z plus an offset in
            // float arithmetic; x and y must match exactly.
            Assert.Equal(z, entity.Position.z, 0.0001f);
        }

        [Theory]
        [InlineData(typeof(RTSField))]
        [InlineData(typeof(RTSSiege))]
        public void BannersSpawnOnceTheLastTeamDeployedAndFollowTheirBearerEachTick(Type behaviour)
        {
            Settings.Instance = Battle.Quotas(1);
            Battle battle = new Battle(Battle.Create(behaviour));
            Agent foot = battle.Spawn(battle.Attackers);
            Agent rider = battle.Spawn(battle.Defenders, mounted: true);
            battle.Mission.DeployTeam(battle.Attackers);
            Assert.Empty(battle.Mission.SpawnedEntities);
            battle.Mission.DeployTeam(battle.Defenders);
            Assert.Equal(2, battle.Mission.SpawnedEntities.Count);
            // A troop spawned after deployment still gets a banner, which is why a third entity
            // exists by the tick.
            Agent late = battle.Spawn(battle.Attackers);
            foot.Position = new Vec3(3f, 4f, 1f);
            rider.Position = new Vec3(5f, 6f, 2f);
            late.Position = new Vec3(7f, 8f, 0f);
            battle.Mission.Tick(0.1f);
            // On foot the banner sits 1.9 above the bearer (z 1 gives 2.9, z 0 gives 1.9).
            // Mounted, it sits 2.7 above (z 2 gives 4.7).
            AssertAt(3f, 4f, 2.9f, battle.Mission.SpawnedEntities[0]);
            AssertAt(5f, 6f, 4.7f, battle.Mission.SpawnedEntities[1]);
            AssertAt(7f, 8f, 1.9f, battle.Mission.SpawnedEntities[2]);
        }

        [Theory]
        [InlineData(typeof(RTSField))]
        [InlineData(typeof(RTSSiege))]
        public void ABannerIsRemovedWhenItsBearerIsRemovedOrTakenOverByThePlayer(Type behaviour)
        {
            Settings.Instance = Battle.Quotas(1);
            Battle battle = new Battle(Battle.Create(behaviour));
            Agent killed = battle.Spawn(battle.Attackers);
            Agent takenOver = battle.Spawn(battle.Attackers);
            Agent kept = battle.Spawn(battle.Attackers);
            battle.Begin();
            battle.Mission.RemoveAgent(killed, null, TaleWorlds.Core.AgentState.Killed);
            takenOver.Controller = Agent.ControllerType.Player;
            kept.Position = new Vec3(1f, 1f, 0f);
            battle.Mission.Tick(0.1f);
            // After the tick, the killed bearer's banner and the player's banner are flagged
            // removed, while the kept one still follows its bearer.
            Assert.Equal(new[] { true, true, false }, battle.Mission.SpawnedEntities.Select(entity => entity.IsRemoved));
            AssertAt(1f, 1f, 1.9f, battle.Mission.SpawnedEntities[2]);
        }
    }
}
