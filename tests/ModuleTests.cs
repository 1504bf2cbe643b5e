/*
 * Checks the module end to end: it is found and loaded by name from the game folder, its shipped
 * or hand-written config fills Settings.Instance, and Main attaches the right battle behaviour to
 * a mission. Settings.Instance and BasePath.Name are static state that each test sets before
 * loading, so each test rests on its own setup. The shipped item list is checked against the item
 * ids that the behaviours' source and the custom tests ask for.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;
using Xunit;

namespace Raise_your_Banner.Tests
{
    public class ModuleTests
    {
        /// <summary>
        /// Exposes Main's protected load step, so a test can run it directly against a temporary
        /// game folder without going through the module loader.
        /// </summary>
        private class GameSide : Main
        {
            public void Load() => OnSubModuleLoad();
        }

        [Fact]
        public void TheGameLoadsTheModuleAndItsShippedConfigHandsOutFlags()
        {
            BasePath.Name = Battle.Root;
            // Assert.Single also fails if the loader returns more than one submodule for the name.
            MBSubModuleBase module = Assert.Single(ModuleLoader.Load("RaiseYourBanner"));
            Settings settings = Settings.Instance;
            Assert.All(new[] { settings.Infantry, settings.Archer, settings.Cavarlry, settings.HorseArcher, settings.etc,
                settings.Infantry2, settings.Archer2, settings.Cavarlry2, settings.HorseArcher2, settings.etc2 }, ratio => Assert.True(ratio > 0));
            Assert.True(settings.AttackerInSiege && settings.DefenderInSiege);

            Battle battle = new Battle(new DeploymentMissionController());
            module.OnMissionBehaviorInitialize(battle.Mission);
            // Spawning exactly Infantry troops makes the last one the Nth, the first one the ratio
            // picks. With a ratio of 3, troops 1 and 2 stay empty and troop 3 bears the flag.
            Agent[] troops = battle.SpawnMany(battle.Attackers, settings.Infantry);
            battle.Begin();
            Assert.Contains(Battle.Extra(troops.Last()), Battle.WieldedFlags);
            Assert.True(Battle.Wields(troops.Last()));
        }

        [Fact]
        public void AConfigWithAnotherRootTagLoadsAndAPropertyLeftOutStaysZeroWhichTurnsItsQuotaOff()
        {
            string game = Directory.CreateTempSubdirectory().FullName;
            string module = Directory.CreateDirectory(Path.Combine(game, "Modules", "RaiseYourBanner")).FullName;
            // The root tag is Settings and only two properties are written, so every other ratio
            // keeps its default of zero.
            File.WriteAllText(Path.Combine(module, "config.xml"), "<Settings><Infantry>1</Infantry><MaxLevel>30</MaxLevel></Settings>");
            BasePath.Name = game;
            new GameSide().Load();
            Assert.Equal(1, Settings.Instance.Infantry);
            Assert.Equal(0, Settings.Instance.Archer);

            Battle battle = new Battle(new RYBField());
            Agent archer = battle.Spawn(battle.Attackers, FormationClass.Ranged);
            Agent infantry = battle.Spawn(battle.Attackers);
            battle.Begin();
            // Archer stayed 0, so the ranged troop gets nothing, while an Infantry ratio of 1
            // gives the first infantry troop a flag.
            Assert.Null(Battle.Extra(archer));
            Assert.True(Battle.Wields(infantry));
        }

        [Fact]
        public void TheShippedItemsDefineEveryIdTheBuiltBehavioursName()
        {
            // Collects each literal id passed to GetObject<ItemObject> in the source, skipping
            // RYBCampaignSiege.cs. It then adds the ids that the custom behaviour tests expect.
            string[] named = Directory.GetFiles(Path.Combine(Battle.Root, "src"), "*.cs")
                .Where(file => !file.EndsWith("RYBCampaignSiege.cs"))
                .SelectMany(file => Regex.Matches(File.ReadAllText(file), "GetObject<ItemObject>\\(\"(\\w+)\"\\)").Select(match => match.Groups[1].Value))
                .Concat(new[] { "RYB_default_0", "RYB_default_1", "RYB_empire_0", "RYB_small_0", "RYB_small_0r" })
                .ToArray();
            // Distinct keeps an id that appears in several files, or in both lists, from counting
            // twice toward the 14.
            Assert.Equal(14, named.Distinct().Count());
            Assert.All(named, id => Assert.True(MBObjectManager.Instance.ContainsObject<ItemObject>(id), id));
            Assert.True(MBObjectManager.Instance.GetObject<ItemObject>("RYB_small_0r").Name.Contains("RYB_small"));
        }

        [Theory]
        [InlineData(Mission.MissionCombatType.Combat, typeof(DeploymentMissionController), typeof(RYBField))]
        [InlineData(Mission.MissionCombatType.Combat, typeof(SiegeDeploymentMissionController), typeof(RYBSiege))]
        [InlineData(Mission.MissionCombatType.NoCombat, typeof(DeploymentMissionController), null)]
        [InlineData(Mission.MissionCombatType.Combat, null, null)]
        public void MainGivesFieldBattlesRYBFieldAndSiegesRYBSiegeAndOtherMissionsNothing(Mission.MissionCombatType combatType, Type controller, Type expected)
        {
            Mission mission = Mission.Open(combatType);
            if (controller != null)
            {
                mission.AddMissionBehavior(Battle.Create(controller));
            }
            new Main().OnMissionBehaviorInitialize(mission);
            // Skip drops the deployment controller added above, so SingleOrDefault sees only what
            // Main added. It returns null when Main added nothing and fails if Main added more
            // than one.
            Assert.Equal(expected, mission.MissionBehaviors.Skip(controller == null ? 0 : 1).SingleOrDefault()?.GetType());
        }
    }
}
