/*
 * Gives some of the non-hero soldiers in a field battle a culture-specific standard or a small
 * flag in the extra weapon slot. OnAgentBuild sends each qualifying agent to Troops and Troops2,
 * which count agents per side and formation group and pick one whenever a counter reaches its
 * threshold. Picks made before every team has deployed wait in ryblist and ryblist2, and
 * OnTeamDeployed equips them once the last team arrives. Later picks go straight to Process and
 * Process2. Standard bearers are tracked in mylist and mylist2, so low health, a Follow Me order
 * or a switch to player control can drop them. Both end-of-mission callbacks detach the handlers
 * and set endbutton.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;
using System.Resources;
using TaleWorlds.Localization;

namespace Raise_your_Banner
{
    public class RYBCustomField : MissionLogic
    {

        /// <summary>
        /// Agents that Process gave a standard. The health handler acts only on agents still in
        /// this list.
        /// </summary>
        private List<Agent> mylist = new List<Agent>();
        /// <summary>
        /// Standard bearers whose default formation class is Ranged or HorseArcher. Only these give
        /// up their standard on a Follow Me order.
        /// </summary>
        private List<Agent> mylist2 = new List<Agent>();
        /// <summary>
        /// Agents picked for a standard while first is true, each stored with the banner from
        /// OnAgentBuild until OnTeamDeployed equips them. Troops2 reads it so that a queued
        /// standard bearer is not also queued for a small flag.
        /// </summary>
        private Dictionary<Agent, Banner> ryblist = new Dictionary<Agent, Banner>();
        /// <summary>
        /// Agents picked for a small flag while first is true. Process2 equips them when the last
        /// team deploys.
        /// </summary>
        private Dictionary<Agent, Banner> ryblist2 = new Dictionary<Agent, Banner>();
        /// <summary>
        /// The counting range for character level. Both bounds are inclusive.
        /// </summary>
        private readonly short min = Settings.Instance.MinLevel;
        private readonly short max = Settings.Instance.MaxLevel;
        /// <summary>
        /// Standard thresholds by formation group: infantry, archer, cavalry, horse archer, then
        /// one shared slot for every group above 3. A value of 3 picks every third counted agent of
        /// that group, and zero or less turns the group off.
        /// </summary>
        private readonly short[] @set = { Settings.Instance.Infantry, Settings.Instance.Archer, Settings.Instance.Cavarlry, Settings.Instance.HorseArcher, Settings.Instance.etc };
        private readonly short[] set2 = { Settings.Instance.Infantry2, Settings.Instance.Archer2, Settings.Instance.Cavarlry2, Settings.Instance.HorseArcher2, Settings.Instance.etc2 };
        /// <summary>
        /// Per-group counters for the attacking and the defending side. Each rises by one for every
        /// counted agent and falls by the threshold when an agent is taken.
        /// </summary>
        private short[] atk = { 0, 0, 0, 0, 0 };
        private short[] def = { 0, 0, 0, 0, 0 };
        private short[] atk2 = { 0, 0, 0, 0, 0 }; private short[] def2 = { 0, 0, 0, 0, 0 };
        private Random random = new Random();
        /// <summary>
        /// Set by whichever end-of-mission callback runs first. After that the health and order
        /// handlers ignore events and the cleanup does not run again.
        /// </summary>
        private bool endbutton = false;
        /// <summary>
        /// True until OnTeamDeployed sees the last team. While it is true, picks are queued instead
        /// of equipped.
        /// </summary>
        private bool first = true;
        /// <summary>
        /// The number of team deployments seen so far. It starts at 1 and climbs toward
        /// Mission.Current.Teams.Count.
        /// </summary>
        private short teamcount = 1;
        private OrderController orderController;
        /// <summary>
        /// Counts deployment calls until teamcount matches the mission's team count. With two
        /// teams, the first call raises teamcount from 1 to 2. The second call finds 2 equal to 2,
        /// clears first and equips every queued agent, standards before small flags.
        /// </summary>
        public override void OnTeamDeployed(Team team)
        {
            base.OnTeamDeployed(team);
            if (Mission.Current.Teams.Count != this.teamcount)
                this.teamcount++;
            else
            {
                this.first = false;
                foreach (KeyValuePair<Agent, Banner> z in ryblist)
                {
                    Process(z.Key, z.Value);
                }
                foreach (KeyValuePair<Agent, Banner> z in ryblist2)
                {
                    Process2(z.Key, z.Value);
                }

            }
        }

        public override void OnAgentBuild(Agent agent, Banner banner)
        {
            base.OnAgentBuild(agent, banner);

            if (agent.IsHuman)
            {
                int level = agent.Character.Level;
                bool isSoldier = agent.Character.IsSoldier;
                bool isHero = agent.Character.IsHero;
                bool isPlayer = agent.IsPlayerControlled;
                // With min 10 and max 20, levels 10 and 20 count and level 21 does not.
                bool isValidate = level >= min && level <= max;
                bool hisTeam = agent.Team == Mission.Current.PlayerTeam;
                // Heroes and player-controlled agents are never picked.
                if (!isHero & !isPlayer & isValidate)
                {
                    // A soldier qualifies on any team. A non-soldier qualifies only on the
                    // player's team.
                    if (isSoldier | hisTeam)
                    {
                        // Both selections run for every qualifying agent, each with its own
                        // counters. One soldier can therefore be picked for both a standard and a
                        // small flag. Troops runs first; once it has equipped or queued the soldier,
                        // Troops2 passes its pick on to the next one.
                        Troops(agent, banner);
                        Troops2(agent, banner);
                    }
                }
            }
        }

        public void Troops(Agent agent, Banner banner)
        {
            // Every group above 3 shares the last slot of the threshold and counter arrays.
            int my_group = agent.Character.DefaultFormationGroup;
            bool attacker = agent.Team.IsAttacker;
            if (my_group > 3)
                my_group = 4;
            // The loop body is the unbraced if with its else-if. It matches only the index equal
            // to my_group and breaks there, so at most one counter moves per call. A negative
            // group matches nothing.
            for (sbyte i = 0; i < 5; i++)
                if (my_group == i && (@set[i] > 0) & attacker) //공격팀
                {
                    // With a threshold of 3, the counter reads 1, 2 and 3 for successive agents,
                    // and the third agent is picked, leaving 0.
                    atk[i]++;
                    if (atk[i] >= @set[i])
                    {
                        // If the picked agent's extra slot is already filled, the counter is not
                        // reduced, so the next agent in the group is picked instead. With a
                        // threshold of 3, the fourth agent raises the counter to 4 and is taken,
                        // leaving 1.
                        if (agent.Equipment[EquipmentIndex.ExtraWeaponSlot].IsEmpty)
                        {
                            if (first)
                                ryblist.Add(agent, banner);
                            else
                                Process(agent, banner);
                            atk[i] -= @set[i];
                        }
                    }
                    break;
                }
            else if (my_group == i && (@set[i] > 0) && !attacker) //수비팀
            {
                // Defender counters are kept apart from attacker counters, so each side gets its
                // own share of bearers per group.
                def[i]++;
                if (def[i] >= @set[i])
                {
                    if (agent.Equipment[EquipmentIndex.ExtraWeaponSlot].IsEmpty)
                    {
                        if (first)
                            ryblist.Add(agent, banner);
                        else
                            Process(agent, banner);
                        def[i] -= @set[i];
                    }
                }
                break;
            }

        }
        public void Troops2(Agent agent, Banner banner)
        {
            // Groups agents the same way as Troops, but uses set2 and its own counters, so the
            // small-flag share does not depend on the standard share.
            int my_group = agent.Character.DefaultFormationGroup;
            bool attacker = agent.Team.IsAttacker;
            if (my_group > 3)
                my_group = 4;
            for (sbyte i = 0; i < 5; i++)
            {
                if (my_group == i && (set2[i] > 0) & attacker) //공격팀
                {
                    atk2[i]++;
                    if (atk2[i] >= set2[i])
                    {
                        // After deployment, Process has already filled a standard bearer's extra
                        // slot, so in that case the slot test alone keeps the two kinds apart.
                        if (agent.Equipment[EquipmentIndex.ExtraWeaponSlot].IsEmpty && !ryblist.ContainsKey(agent))
                        {
                            if (first)
                                ryblist2.Add(agent, banner);
                            else
                                Process2(agent, banner);
                            // As in Troops, the counter drops only when an agent is actually
                            // taken.
                            atk2[i] -= set2[i];
                        }
                    }
                    break;
                }
                else if (my_group == i && (set2[i] > 0) && !attacker) //수비팀
                {
                    def2[i]++;
                    if (def2[i] >= set2[i])
                    {
                        if (agent.Equipment[EquipmentIndex.ExtraWeaponSlot].IsEmpty && !ryblist.ContainsKey(agent))
                        {
                            if (first)
                                ryblist2.Add(agent, banner);
                            else
                                Process2(agent, banner);
                            def2[i] -= set2[i];
                        }
                    }
                    break;
                }
            }

        }

        public void Process(Agent agent, Banner banner)
        {
            // An agent whose extra slot is already filled is left alone, so a second call for the
            // same agent adds nothing.
            if (agent.Equipment[EquipmentIndex.ExtraWeaponSlot].IsEmpty)
            {
                // The culture falls back to default when its id is null or when reading it throws.
                string culture = "default";
                try
                {
                    if (agent.Character.Culture.StringId == null)
                        culture = "default";
                    else
                        culture = agent.Character.Culture.StringId;
                }
                catch { culture = "default"; }
                // If this culture has no items at all, the default set is used instead.
                int many = Howmuch(culture);
                if (many == 0)
                {
                    culture = "default";
                    many = Howmuch("default");
                }
                // When three items exist, Next(3) returns 0, 1 or 2, which gives ids such as
                // RYB_<culture>_2.
                int number = random.Next(many);
                string id = "RYB_" + culture + "_" + number.ToString();
                // The banner passed to OnAgentBuild goes into the weapon, so the item carries that
                // banner.
                MissionWeapon banner1 = new MissionWeapon(MBObjectManager.Instance.GetObject<ItemObject>(id), null, banner);
                agent.EquipWeaponToExtraSlotAndWield(ref banner1);
                mylist.Add(agent);

                // Only standard bearers get the health handler. Small flags from Process2 are not
                // watched.
                agent.OnAgentHealthChanged += Bearer_OnAgentHealthChanged;
                // Ranged and horse-archer bearers are also listed in mylist2, so that a Follow Me
                // order can return them to their own weapons.
                if (agent.Character.DefaultFormationClass == FormationClass.Ranged || agent.Character.DefaultFormationClass == FormationClass.HorseArcher)
                {
                    mylist2.Add(agent);
                }
            }
        }

        /// <summary>
        /// Probes RYB_&lt;Culture&gt;_0 upward and returns the index of the first id that is
        /// missing or whose lookup throws, up to 10. If _0, _1 and _2 exist and _3 does not, it
        /// returns 3. If _0 is missing, it returns 0.
        /// </summary>
        public int Howmuch(string Culture)
        {
            for (int i = 0; i < 10; i++)
            {
                string kit_id = "RYB_" + Culture + "_" + i.ToString();
                try
                {
                    if (!MBObjectManager.Instance.ContainsObject<ItemObject>(kit_id))
                    {
                        return i;
                    }
                }
                catch
                {
                    return i;
                }
            }
            return 10;
        }

        public void Process2(Agent agent, Banner banner)
        {
            // Stays null unless a throwing weapon is found. Concatenating null adds nothing to the
            // id.
            string r = null;
            if (agent.Equipment[EquipmentIndex.ExtraWeaponSlot].IsEmpty)
            {
                MissionEquipment equipment = agent.Equipment;
                // Checks the four main weapon slots. The first throwing knife, throwing axe or
                // javelin found sets the suffix.
                for (sbyte i = 0; i < 4; i++)
                    if (!equipment[i].IsEmpty)
                        if (equipment[i].Item.PrimaryWeapon.WeaponClass == WeaponClass.ThrowingKnife || equipment[i].Item.PrimaryWeapon.WeaponClass == WeaponClass.ThrowingAxe || equipment[i].Item.PrimaryWeapon.WeaponClass == WeaponClass.Javelin)
                        {
                            r = "r";
                            break;
                        }
                // The count comes from the unsuffixed RYB_small_ ids, and the suffix goes after
                // the number. With two small items, a javelin carrier gets RYB_small_0r or
                // RYB_small_1r.
                string weaponstr = "RYB_small_" + random.Next(Howmuch("small")) + r;

                MissionWeapon banner1 = new MissionWeapon(MBObjectManager.Instance.GetObject<ItemObject>(weaponstr), null, banner);

                // Unlike Process, no wield is requested here, and the agent is not added to any
                // tracking list.
                agent.EquipWeaponWithNewEntity(EquipmentIndex.ExtraWeaponSlot, ref banner1);
            }

        }

        protected override void OnAgentControllerChanged(Agent agent, Agent.ControllerType oldController)
        {
            base.OnAgentControllerChanged(agent, oldController);
            try
            {
                // Runs when the player takes over an agent that has something in its extra slot.
                if (agent != null && agent.IsPlayerControlled && !agent.Equipment[EquipmentIndex.ExtraWeaponSlot].IsEmpty)
                {
                    // A small flag is removed outright. A standard stays equipped, but the agent
                    // leaves both lists, so the health handler's mylist check no longer matches
                    // it.
                    if (agent.Equipment[EquipmentIndex.ExtraWeaponSlot].Item.Name.Contains("RYB_small"))
                    {
                        agent.RemoveEquippedWeapon(EquipmentIndex.ExtraWeaponSlot);
                    }
                    this.mylist.Remove(agent);
                    if (mylist2.Contains(agent))
                    {
                        mylist2.Remove(agent);
                    }
                }
            }
            catch { }
        }

        private void Bearer_OnAgentHealthChanged(Agent agent, float oldHealth, float newHealth)
        {
            try
            {
                // Health below 80 makes a tracked bearer wield its initial weapons. The agent then
                // leaves both lists and the handler detaches itself, so this happens once per
                // bearer.
                if (!endbutton && mylist.Contains(agent) && !agent.Equipment[EquipmentIndex.ExtraWeaponSlot].IsEmpty && (newHealth < 80f))
                {
                    agent.WieldInitialWeapons(Agent.WeaponWieldActionType.InstantAfterPickUp);
                    this.mylist.Remove(agent);
                    if (mylist2.Contains(agent))
                    {
                        mylist2.Remove(agent);
                    }
                    agent.OnAgentHealthChanged -= Bearer_OnAgentHealthChanged;
                }
            }
            catch { }
        }

        public override void OnMissionModeChange(MissionMode oldMissionMode, bool atStart)
        {
            base.OnMissionModeChange(oldMissionMode, atStart);
            if (oldMissionMode == MissionMode.Deployment)
            {
                // Subscribes when deployment ends. It reads the main agent's team controller, so
                // Agent.Main must exist at that point.
                orderController = Agent.Main.Team.PlayerOrderController;
                this.orderController.OnOrderIssued += this.OrderController_OnOrderIssued;

            }
        }
        private void OrderController_OnOrderIssued(OrderType orderType, MBReadOnlyList<Formation> appliedFormations, params object[] delegateParams)
        {
            // Only Follow Me orders are handled, and only until the mission-end cleanup has run.
            if (!endbutton && orderType == OrderType.FollowMe)
            {
                if (appliedFormations != null && appliedFormations.Count() > 0)
                {
                    foreach (Formation formation in appliedFormations)
                    {
                        // Detached units of the ordered formations are not affected.
                        var list = formation.GetUnitsWithoutDetachedOnes().ToList();
                        foreach (Agent agent in list)
                        {
                            // Only ranged and horse-archer bearers switch back to their own
                            // weapons. Infantry and cavalry bearers keep holding the standard.
                            if (mylist2.Contains(agent))
                            {
                                agent.WieldInitialWeapons(Agent.WeaponWieldActionType.InstantAfterPickUp);
                                mylist.Remove(agent);
                                mylist2.Remove(agent);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Detaches the health handler from every agent still in mylist and the order handler from
        /// the controller. OnMissionResultReady does the same work, and whichever callback comes
        /// first finds endbutton unset.
        /// </summary>
        protected override void OnEndMission()
        {
            base.OnEndMission();
            if (!endbutton)
            {
                foreach (Agent agent in this.mylist)
                {
                    try { agent.OnAgentHealthChanged -= Bearer_OnAgentHealthChanged; } catch { }
                }
                if (orderController != null)
                {
                    try { orderController.OnOrderIssued -= OrderController_OnOrderIssued; } catch { }
                }
                endbutton = true;
            }
        }
        /// <summary>
        /// Same cleanup as OnEndMission, guarded by the same flag.
        /// </summary>
        public override void OnMissionResultReady(MissionResult missionResult)
        {
            base.OnMissionResultReady(missionResult);
            if (!endbutton)
            {
                foreach (Agent agent in this.mylist)
                {
                    try { agent.OnAgentHealthChanged -= Bearer_OnAgentHealthChanged; } catch { }
                }
                if (orderController != null)
                {
                    try { orderController.OnOrderIssued -= OrderController_OnOrderIssued; } catch { }
                }
                endbutton = true;
            }
        }
    }
}
