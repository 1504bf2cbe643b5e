// Plays the game's part for the tests on the stand-in: a combat mission with one behaviour, an
// attacking and a defending team with the player's own agent, and the shipped flags registered.
using System;
using System.IO;
using System.Linq;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Raise_your_Banner.Tests
{
    internal class Battle
    {
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", ".."));
        public static readonly ItemObject Sword = new ItemObject("sword", "Sword", WeaponClass.OneHandedSword);
        public static readonly ItemObject Spear = new ItemObject("spear", "Spear", WeaponClass.TwoHandedPolearm);
        public static readonly ItemObject Javelin = new ItemObject("javelin", "Javelin", WeaponClass.Javelin);
        public static readonly ItemObject ThrowingAxe = new ItemObject("axe", "Throwing Axe", WeaponClass.ThrowingAxe);
        public static readonly string[] WieldedFlags = { "ryb01", "ryb02", "vryb01", "vryb02", "vryb03" };
        public static readonly string[] BackFlags = { "sryb01", "vsryb01", "sryb01r", "vsryb01r" };

        static Battle() => MBObjectManager.Instance.LoadXml(Path.Combine(Root, "Modules", "RaiseYourBanner", "ModuleData", "ryb_items.xml"));

        public Battle(MissionBehavior behaviour, bool playerAttacks = true)
        {
            Mission = Mission.Open(Mission.MissionCombatType.Combat);
            Mission.AddMissionBehavior(behaviour);
            Mission.SetMissionMode(MissionMode.Deployment, true);
            Attackers = Mission.AddTeam(true, playerAttacks);
            Defenders = Mission.AddTeam(false, !playerAttacks);
            Spawn(Mission.PlayerTeam, hero: true, controller: Agent.ControllerType.Player);
        }

        public Mission Mission { get; }
        public Team Attackers { get; }
        public Team Defenders { get; }

        public static MissionBehavior Create(Type behaviour) => (MissionBehavior)Activator.CreateInstance(behaviour);

        /// <summary>Every quota of the wielded set and of the back set at these ratios, levels 1 to 30, both siege sides on.</summary>
        public static Settings Quotas(short wielded, short back = 0) => new Settings
        {
            Infantry = wielded, Archer = wielded, Cavarlry = wielded, HorseArcher = wielded, etc = wielded,
            Infantry2 = back, Archer2 = back, Cavarlry2 = back, HorseArcher2 = back, etc2 = back,
            MinLevel = 1, MaxLevel = 30, AttackerInSiege = true, DefenderInSiege = true,
        };

        /// <summary>Builds a troop with a sword in slot 0 and the given weapons after it.</summary>
        public Agent Spawn(Team team, FormationClass formationClass = FormationClass.Infantry, int level = 10, bool soldier = true,
            bool hero = false, string culture = "empire", Agent.ControllerType controller = Agent.ControllerType.AI,
            bool mounted = false, ItemObject extra = null, params ItemObject[] weapons)
        {
            Equipment equipment = new Equipment();
            ItemObject[] items = new[] { Sword }.Concat(weapons).ToArray();
            for (int i = 0; i < items.Length; i++)
            {
                equipment[i] = new EquipmentElement(items[i]);
            }
            equipment[EquipmentIndex.ExtraWeaponSlot] = new EquipmentElement(extra);
            BasicCharacterObject character = new BasicCharacterObject
            {
                DefaultFormationClass = formationClass, Level = level, IsSoldier = soldier, IsHero = hero, Culture = new BasicCultureObject(culture),
            };
            return Mission.SpawnAgent(character, equipment, team, new Banner(), controller, mounted);
        }

        public Agent[] SpawnMany(Team team, int count, FormationClass formationClass = FormationClass.Infantry, params ItemObject[] weapons) =>
            Enumerable.Range(0, count).Select(_ => Spawn(team, formationClass, weapons: weapons)).ToArray();

        /// <summary>Each team deployed, the mission started and deployment ended, in the game's order.</summary>
        public void Begin()
        {
            Mission.DeployTeam(Attackers);
            Mission.DeployTeam(Defenders);
            Mission.Start();
            Mission.SetMissionMode(MissionMode.Battle, false);
        }

        public void Order(OrderType orderType, params FormationClass[] formations) =>
            Mission.PlayerTeam.PlayerOrderController.IssueOrder(orderType, formations.Select(Mission.PlayerTeam.GetFormation).ToArray());

        public static string Extra(Agent agent) => agent.Equipment[EquipmentIndex.ExtraWeaponSlot].Item?.StringId;

        public static bool Wields(Agent agent) => agent.WieldedSlot == EquipmentIndex.ExtraWeaponSlot;
    }
}
