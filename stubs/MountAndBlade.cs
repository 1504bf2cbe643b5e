// Stand-in for the game's TaleWorlds.MountAndBlade, which can't be had here: only what the
// module calls, plus the host side that plays the game's part for the example and the tests.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.Library;
using TaleWorlds.ObjectSystem;

namespace TaleWorlds.MountAndBlade
{
    public abstract class MBSubModuleBase
    {
        protected internal virtual void OnSubModuleLoad() { }

        public virtual void OnMissionBehaviorInitialize(Mission mission) { }
    }

    /// <summary>Host side: loads a module from the game's Modules folder as the game does.</summary>
    public static class ModuleLoader
    {
        /// <summary>
        /// Reads the module's SubModule.xml, registers the items files of its XML nodes, creates its
        /// submodule classes and calls their load.
        /// </summary>
        public static List<MBSubModuleBase> Load(string moduleId)
        {
            string folder = Path.Combine(BasePath.Name, "Modules", moduleId);
            XDocument subModuleXml = XDocument.Load(Path.Combine(folder, "SubModule.xml"));
            foreach (XElement xmlName in subModuleXml.Descendants("XmlName"))
            {
                MBObjectManager.Instance.LoadXml(Path.Combine(folder, "ModuleData", (string)xmlName.Attribute("path") + ".xml"));
            }
            List<MBSubModuleBase> loaded = new List<MBSubModuleBase>();
            foreach (XElement subModule in subModuleXml.Descendants("SubModule"))
            {
                string assembly = Path.GetFileNameWithoutExtension((string)subModule.Element("DLLName").Attribute("value"));
                Type type = Type.GetType((string)subModule.Element("SubModuleClassType").Attribute("value") + ", " + assembly, true);
                MBSubModuleBase instance = (MBSubModuleBase)Activator.CreateInstance(type);
                instance.OnSubModuleLoad();
                loaded.Add(instance);
            }
            return loaded;
        }
    }

    public abstract class MissionBehavior
    {
        public virtual void OnAgentBuild(Agent agent, Banner banner) { }
        public virtual void OnTeamDeployed(Team team) { }
        public virtual void AfterStart() { }
        public virtual void OnMissionModeChange(MissionMode oldMissionMode, bool atStart) { }
        public virtual void OnMissionTick(float dt) { }
        public virtual void OnAgentHit(Agent affectedAgent, Agent affectorAgent, in MissionWeapon affectorWeapon, in Blow blow, in AttackCollisionData attackCollisionData) { }
        public virtual void OnAgentRemoved(Agent affectedAgent, Agent affectorAgent, AgentState agentState, KillingBlow blow) { }
        protected internal virtual void OnAgentControllerChanged(Agent agent, Agent.ControllerType oldController) { }
        public virtual void OnMissionResultReady(MissionResult missionResult) { }
        protected internal virtual void OnEndMission() { }
    }

    public abstract class MissionLogic : MissionBehavior { }

    public class DeploymentMissionController : MissionLogic { }

    public class SiegeDeploymentMissionController : DeploymentMissionController { }

    public class Mission
    {
        public enum MissionCombatType { Combat, NoCombat }

        [Flags]
        public enum WeaponSpawnFlags { None = 0 }

        public class Missile { }

        private Mission(MissionCombatType combatType) => CombatType = combatType;

        public static Mission Current { get; private set; }

        public MissionCombatType CombatType { get; }
        public MissionMode Mode { get; private set; } = MissionMode.StartUp;
        public List<MissionBehavior> MissionBehaviors { get; } = new List<MissionBehavior>();
        public List<MissionLogic> MissionLogics => MissionBehaviors.OfType<MissionLogic>().ToList();
        public List<Team> Teams { get; } = new List<Team>();
        public Team PlayerTeam { get; private set; }
        public List<Agent> Agents { get; } = new List<Agent>();
        public Agent MainAgent { get; internal set; }
        /// <summary>Entities spawned into the scene, for the host to read back.</summary>
        public List<GameEntity> SpawnedEntities { get; } = new List<GameEntity>();

        public void AddMissionBehavior(MissionBehavior missionBehavior) => MissionBehaviors.Add(missionBehavior);

        public GameEntity SpawnWeaponWithNewEntity(ref MissionWeapon weapon, WeaponSpawnFlags flags, MatrixFrame frame)
        {
            GameEntity entity = new GameEntity(frame.origin);
            SpawnedEntities.Add(entity);
            return entity;
        }

        // Host side: what the game does during a battle, in the order the caller plays it.

        public static Mission Open(MissionCombatType combatType) => Current = new Mission(combatType);

        public Team AddTeam(bool isAttacker, bool isPlayerTeam)
        {
            Team team = new Team(this, isAttacker);
            Teams.Add(team);
            if (isPlayerTeam)
            {
                PlayerTeam = team;
            }
            return team;
        }

        /// <summary>Builds an agent for the character (none for a horse) into its team's formation.</summary>
        public Agent SpawnAgent(BasicCharacterObject character, Equipment spawnEquipment, Team team, Banner banner,
            Agent.ControllerType controller = Agent.ControllerType.AI, bool hasMount = false)
        {
            Agent agent = new Agent(this, character, spawnEquipment, team, banner, controller, hasMount);
            Agents.Add(agent);
            if (controller == Agent.ControllerType.Player)
            {
                MainAgent = agent;
            }
            if (agent.IsHuman)
            {
                agent.Formation = team.GetFormation(character.DefaultFormationClass);
                agent.Formation.Units.Add(agent);
            }
            ForEachBehavior(b => b.OnAgentBuild(agent, banner));
            return agent;
        }

        public void DeployTeam(Team team) => ForEachBehavior(b => b.OnTeamDeployed(team));

        public void Start() => ForEachBehavior(b => b.AfterStart());

        public void SetMissionMode(MissionMode newMode, bool atStart)
        {
            MissionMode oldMode = Mode;
            Mode = newMode;
            ForEachBehavior(b => b.OnMissionModeChange(oldMode, atStart));
        }

        public void Tick(float dt) => ForEachBehavior(b => b.OnMissionTick(dt));

        /// <summary>Lowers the victim's health by the damage, then tells the behaviours of the hit.</summary>
        public void HitAgent(Agent affectedAgent, Agent affectorAgent, int damage)
        {
            affectedAgent.Health -= damage;
            ForEachBehavior(b => b.OnAgentHit(affectedAgent, affectorAgent, default(MissionWeapon), default(Blow), default(AttackCollisionData)));
        }

        public void RemoveAgent(Agent affectedAgent, Agent affectorAgent, AgentState agentState)
        {
            affectedAgent.State = agentState;
            affectedAgent.Formation?.Units.Remove(affectedAgent);
            ForEachBehavior(b => b.OnAgentRemoved(affectedAgent, affectorAgent, agentState, default(KillingBlow)));
        }

        public void SetMissionResult(MissionResult missionResult) => ForEachBehavior(b => b.OnMissionResultReady(missionResult));

        public void EndMission() => ForEachBehavior(b => b.OnEndMission());

        internal void ForEachBehavior(Action<MissionBehavior> call)
        {
            foreach (MissionBehavior missionBehavior in MissionBehaviors.ToList())
            {
                call(missionBehavior);
            }
        }
    }

    public class Team
    {
        private readonly Mission _mission;
        private readonly Dictionary<FormationClass, Formation> _formations = new Dictionary<FormationClass, Formation>();

        internal Team(Mission mission, bool isAttacker)
        {
            _mission = mission;
            IsAttacker = isAttacker;
        }

        public bool IsAttacker { get; }
        public bool IsPlayerTeam => _mission.PlayerTeam == this;
        public OrderController PlayerOrderController { get; } = new OrderController();

        public Formation GetFormation(FormationClass formationClass)
        {
            if (!_formations.TryGetValue(formationClass, out Formation formation))
            {
                formation = _formations[formationClass] = new Formation();
            }
            return formation;
        }
    }

    public class Formation
    {
        internal List<Agent> Units { get; } = new List<Agent>();

        public IEnumerable<Agent> GetUnitsWithoutDetachedOnes() => Units;
    }

    public enum OrderType { Charge, FollowMe, FireAtWill }

    public delegate void OnOrderIssuedDelegate(OrderType orderType, MBReadOnlyList<Formation> appliedFormations, params object[] delegateParams);

    public class OrderController
    {
        public event OnOrderIssuedDelegate OnOrderIssued;

        /// <summary>Host side: the player gives an order to these formations.</summary>
        public void IssueOrder(OrderType orderType, params Formation[] formations) =>
            OnOrderIssued?.Invoke(orderType, new MBReadOnlyList<Formation>(formations));
    }

    public struct KillingBlow { }
}
