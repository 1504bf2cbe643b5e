/*
 * Gives a spawned banner entity to every Nth eligible troop in a field battle and keeps it
 * floating above that troop. OnAgentBuild filters agents and passes them to Troops. Troops counts
 * them per formation group and per side, and picks one each time a count reaches that group's
 * interval in set. Picks made before every team is deployed wait in ryblist until OnTeamDeployed
 * sends them through Process; later picks go to Process at once. Process stores each bearer with
 * its entity in mylist, which OnMissionTick moves every tick and the removal and controller
 * handlers clear.
 */
using System.Collections.Generic;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;

using static TaleWorlds.MountAndBlade.Mission;
using static TaleWorlds.MountAndBlade.Mission.Missile;

namespace Raise_your_Banner
{
    public class RTSField : MissionLogic
    {
        /// <summary>
        /// Agents picked while first is true, each with the Banner to build its entity from once
        /// team deployment finishes.
        /// </summary>
        private Dictionary<Agent, Banner> ryblist = new Dictionary<Agent, Banner>();
        /// <summary>
        /// Each banner bearer with the entity spawned for it; OnMissionTick moves only these
        /// entries, and the removal handlers delete them.
        /// </summary>
        private Dictionary<Agent, GameEntity> mylist = new Dictionary<Agent, GameEntity>();
        /// <summary>
        /// Inclusive level range, read once from Settings when this logic is created; agents
        /// outside it are never counted.
        /// </summary>
        private short min = Settings.Instance.MinLevel;
        private short max = Settings.Instance.MaxLevel;
        /// <summary>
        /// Interval per formation group in the order of the Settings values, with index 4 covering
        /// every other group; a value of 0 or below means that group is never counted.
        /// </summary>
        private short[] set = new short[] { Settings.Instance.Infantry, Settings.Instance.Archer, Settings.Instance.Cavarlry, Settings.Instance.HorseArcher, Settings.Instance.etc };
        /// <summary>
        /// Running counts of eligible attackers and defenders per group, each reduced by the
        /// group's interval whenever a pick is made.
        /// </summary>
        private short[] atk = new short[5];
        private short[] def = new short[5];
        /// <summary>
        /// Deployment calls seen so far, starting at 1 so that the call where it equals the
        /// mission's team count is treated as the last.
        /// </summary>
        private short teamcount = 1;
        /// <summary>
        /// Stays true until that last deployment call; while true, picks are queued instead of
        /// spawned.
        /// </summary>
        private bool first = true;


        public override void OnTeamDeployed(Team team)
        {
            base.OnTeamDeployed(team);
            // With three teams, the first two calls raise teamcount to 2 and then 3, and the third
            // call finds 3 == 3 and spawns the queued banners.
            if (Mission.Current.Teams.Count != teamcount)
            {
                teamcount++;
            }
            else
            {
                first = false;
                foreach (KeyValuePair<Agent, Banner> entry in ryblist)
                {
                    Process(entry.Key, entry.Value);
                }
            }
        }

        public override void OnAgentBuild(Agent agent, Banner banner)
        {
            base.OnAgentBuild(agent, banner);
            // An agent is counted only if it is a human that is neither a hero nor
            // player-controlled, has a level within min..max, and is a soldier or on the player's
            // team; any other agent returns with the counters unchanged.
            if (agent.IsHuman)
            {
                int level = agent.Character.Level;
                bool isSoldier = agent.Character.IsSoldier;
                bool isHero = agent.Character.IsHero;
                bool isPlayerControlled = agent.IsPlayerControlled;
                bool levelBetweenMinMax = level >= min && level <= max;
                bool isPlayerTeam = (agent.Team == Mission.Current.PlayerTeam);

                if ((!isHero && !isPlayerControlled) && levelBetweenMinMax)
                {
                    if (isSoldier || isPlayerTeam)
                    {
                        this.Troops(agent, banner);
                    }
                    else { return; }
                }
                else { return; }
            }
            else { return; }
        }

        public void Troops(Agent agent, Banner banner)
        {
            int groupid = agent.Character.DefaultFormationGroup;
            bool isattacker = agent.Team.IsAttacker;
            
            // Every group id above 3 shares index 4, while an id below 0 matches no index and is
            // never counted.
            if(groupid > 3)
            {
                groupid = 4;
            }

            for(sbyte i = 0; i < 5; i++)
            {
                // With set[0] = 5, the fifth, tenth and later attacking infantry are picked, and
                // subtracting the interval brings the count back to 0 each time.
                if(groupid == i && set[i] > 0 && isattacker == true)
                {
                    atk[i]++;
                    if (atk[i] >= set[i])
                    {
                        // If the slot is taken, the counter stays at or above the interval, so the
                        // next eligible agent in the group is picked instead: 5 with the slot
                        // full, then 6, which picks and leaves 1.
                        if (agent.Equipment[EquipmentIndex.ExtraWeaponSlot].IsEmpty)
                        {
                            if (first == true)
                            {
                                ryblist.Add(agent, banner);
                            }
                            else
                            {
                                this.Process(agent, banner);
                            }
                            atk[i] = (short)(atk[i] - set[i]);
                        }
                    }
                    // Only one index can equal groupid, so the loop stops once that index is
                    // handled.
                    break;
                }
                else if(groupid == i && set[i] > 0 && isattacker == false)
                {
                    def[i]++;
                    if (def[i] >= set[i])
                    {
                        if (agent.Equipment[EquipmentIndex.ExtraWeaponSlot].IsEmpty)
                        {
                            if (first == true)
                            {
                                ryblist.Add(agent, banner);
                            }
                            else
                            {
                                this.Process(agent, banner);
                            }
                            def[i] = (short)(def[i] - set[i]);
                        }
                    }
                    break;
                }
            }
        }

        public void Process(Agent agent, Banner banner)
        {
            // Agents with anything in the extra weapon slot get no banner.
            if(!(agent.Equipment[EquipmentIndex.ExtraWeaponSlot].IsEmpty))
            {
                return;
            }
            else
            {
                var id = "RYB_default_1";
                // The weapon is built from the item registered under this id together with the
                // agent's Banner.
                MissionWeapon ryb = new MissionWeapon(MBObjectManager.Instance.GetObject<ItemObject>(id), null, banner);
                MatrixFrame mframe = new MatrixFrame(Mat3.Identity, new Vec3(0f, 0f, 0f, -1f));
                // The banner is spawned as a standalone entity at the origin rather than equipped;
                // OnMissionTick moves it onto the agent.
                var myb = Mission.Current.SpawnWeaponWithNewEntity(ref ryb, Mission.WeaponSpawnFlags.None, mframe);
                this.mylist.Add(agent, myb);
            }
        }

        public override void OnMissionTick(float dt)
        {
            // Inactive or null bearers stay in mylist, and their banner stays where it was last
            // placed.
            foreach (KeyValuePair<Agent, GameEntity> kvp in mylist)
            {
                bool inactive = kvp.Key == null || !kvp.Key.IsActive();
                if (!inactive)
                {
                    bool mounted = kvp.Key.HasMount;
                    if (mounted)
                    {
                        // For an agent at z = 10, the banner goes to z = 12.7 when mounted and to
                        // z = 11.9 on foot.
                        Vec3 Horse_Pos = kvp.Key.Position;
                        Horse_Pos.z = Horse_Pos.z + 2.7f;
                        kvp.Value.SetLocalPosition(Horse_Pos);
                    }
                    else
                    {
                        Vec3 Human_Pos = kvp.Key.Position;
                        Human_Pos.z = Human_Pos.z + 1.9f;
                        kvp.Value.SetLocalPosition(Human_Pos);
                    }
                }
            }
        }

        public override void OnAgentRemoved(Agent affectedAgent, Agent affectorAgent, AgentState agentState, KillingBlow blow)
        {
            base.OnAgentRemoved(affectedAgent, affectorAgent, agentState, blow);
            // Only agents whose entity has been spawned are handled; queued agents that never
            // reached Process are not in mylist.
            bool isbearer = affectedAgent != null && mylist != null && mylist.ContainsKey(affectedAgent);
            if (isbearer)
            {
                List<Agent> agentlist = new List<Agent>();
                if (affectedAgent != null)
                {
                    try
                    {
                        agentlist.Add(affectedAgent);
                    }
                    catch
                    {
                    }
                    if (agentlist != null)
                    {
                        agentlist.ForEach(delegate (Agent agent)
                        {
                            if (agent != null)
                            {
                                try
                                {
                                    // The entity leaves the scene before its entry is dropped, so
                                    // later ticks no longer move it; any exception here is
                                    // swallowed and agent removal carries on.
                                    GameEntity myb;
                                    this.mylist.TryGetValue(affectedAgent, out myb);
                                    myb.Remove(0);
                                    this.mylist.Remove(agent);
                                }
                                catch
                                {
                                }
                            }
                        });
                    }
                }
            }
            else return;
        }

        protected override void OnAgentControllerChanged(Agent agent, Agent.ControllerType oldController)
        {
            // A bearer that becomes player-controlled loses its banner, in line with OnAgentBuild,
            // which never picks player-controlled agents.
            bool control = agent != null && this.mylist.ContainsKey(agent) && agent.IsPlayerControlled;
            if (control)
            {
                GameEntity myb;
                this.mylist.TryGetValue(agent, out myb);
                myb.Remove(0);
                this.mylist.Remove(agent);
            }
            else return;
        }
    }
}
