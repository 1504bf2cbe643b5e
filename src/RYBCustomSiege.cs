/*
 * Gives some soldiers in a siege a culture-specific standard or a small flag, one for every so
 * many counted agents of each formation group and side. OnAgentBuild passes qualifying agents to
 * Troops and Troops2. Their picks wait in ryblist and ryblist2 until OnTeamDeployed sees the last
 * team, and after that they are equipped at once by Process and Process2. The AttackerInSiege and
 * DefenderInSiege settings switch a whole side off. Standard bearers stay in mylist and mylist2
 * until low health, a Follow Me order or player control drops them. The end callbacks detach the
 * handlers and set endbutton.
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
    public class RYBCustomSiege : MissionLogic
    {

        /// <summary>
        /// Agents that Process gave a standard. Removal by health, order or player control acts
        /// only on agents still listed here.
        /// </summary>
        private List<Agent> mylist = new List<Agent>();
        /// <summary>
        /// Standard bearers whose default class is Ranged or HorseArcher. A Follow Me order returns
        /// only these to their own weapons.
        /// </summary>
        private List<Agent> mylist2 = new List<Agent>();
        /// <summary>
        /// Standard picks made before the last team deploys, each stored with its banner. Troops2
        /// checks it so that one agent is not queued for both kinds.
        /// </summary>
        private Dictionary<Agent, Banner> ryblist = new Dictionary<Agent, Banner>();
        /// <summary>
        /// Small-flag picks made before the last team deploys.
        /// </summary>
        private Dictionary<Agent, Banner> ryblist2 = new Dictionary<Agent, Banner>();
        /// <summary>
        /// Inclusive range of character levels that are counted at all.
        /// </summary>
        private readonly short min =Settings.Instance.MinLevel;
        private readonly short max = Settings.Instance.MaxLevel;
        /// <summary>
        /// Thresholds by formation group. Groups 2 and 3 reuse the infantry and archer settings,
        /// and groups above 3 share the etc slot. Each index still keeps its own counter, so groups
        /// 0 and 2 are counted apart against the same value.
        /// </summary>
        private readonly short[] @set = { Settings.Instance.Infantry, Settings.Instance.Archer, Settings.Instance.Infantry, Settings.Instance.Archer, Settings.Instance.etc };
        /// <summary>
        /// Small-flag thresholds, with the same reuse of the infantry and archer settings.
        /// </summary>
        private readonly short[] set2 = { Settings.Instance.Infantry2, Settings.Instance.Archer2, Settings.Instance.Infantry2, Settings.Instance.Archer2, Settings.Instance.etc2 };
        /// <summary>
        /// Per-group counters for each side. Each rises per counted agent and falls by the
        /// threshold when an agent is taken.
        /// </summary>
        private short[] atk = { 0, 0, 0, 0, 0 };
        private short[] def = { 0, 0, 0, 0, 0 };
        private short[] atk2 = { 0, 0, 0, 0, 0 }; private short[] def2 = { 0, 0, 0, 0, 0 };
        private Random random = new Random();
        /// <summary>
        /// Set once mission-end cleanup has run. After that the handlers ignore events.
        /// </summary>
        private bool endbutton = false;
        /// <summary>
        /// True until the last team has deployed. While it is true, picks are queued.
        /// </summary>
        private bool first = true;
        /// <summary>
        /// When false, attacking-side agents are never counted, so they get neither standards nor
        /// small flags.
        /// </summary>
        private readonly bool attacker = Settings.Instance.AttackerInSiege;
        /// <summary>
        /// When false, the defending side is skipped in the same way.
        /// </summary>
        private readonly bool defender = Settings.Instance.DefenderInSiege;
        /// <summary>
        /// Team deployments seen so far. It starts at 1 and climbs toward
        /// Mission.Current.Teams.Count.
        /// </summary>
        private short teamcount = 1;
        private OrderController orderController;
        /// <summary>
        /// With two teams, the first call raises teamcount to 2 and the second call finds it equal.
        /// That call clears first and equips every queued agent, standards first and then small
        /// flags.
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
                // Both bounds are inclusive: with min 10 and max 20, levels 10 to 20 count.
                bool isValidate = level >= min && level <= max;
                bool hisTeam = agent.Team == Mission.Current.PlayerTeam;
                // Heroes and player-controlled agents are never picked.
                if (!isHero & !isPlayer & isValidate)
                {
                    // A soldier qualifies on any team. A non-soldier qualifies only on the
                    // player's team.
                    if (isSoldier | hisTeam)
                    {
                        Troops(agent, banner);
                        Troops2(agent, banner);
                    }
                }
            }
        }

        public void Troops(Agent agent, Banner banner)
        {
            int my_group = agent.Character.DefaultFormationGroup;
            // This local shadows the attacker field. Below, attacker is the agent's side and
            // this.attacker is the setting.
            bool attacker = agent.Team.IsAttacker;
            // Every group above 3 uses the last array slot.
            if (my_group > 3)
                my_group = 4;
            // The unbraced if and else-if form the loop body. Only the index equal to my_group
            // matches, and the break ends the loop there.
            for (sbyte i = 0; i < 5; i++)
                if (my_group == i && (@set[i] > 0) & attacker && this.attacker) //공격팀
                {
                    // With a threshold of 4, the counter goes 1, 2, 3, 4, and the fourth agent is
                    // picked, leaving 0.
                    atk[i]++;
                    if (atk[i] >= @set[i])
                    {
                        // A picked agent whose extra slot is filled keeps the counter at or above
                        // the threshold, so the next agent of that group is taken instead. With
                        // threshold 4, the next agent raises it to 5, is taken, and leaves 1.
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
            else if (my_group == i && (@set[i] > 0) && !attacker && defender) //수비팀
            {
                // Defenders have their own counters and are counted only when the defender setting
                // is on.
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
        /// <summary>
        /// Small-flag selection, with its own counters and thresholds. It counts the same agents
        /// as Troops does, and passes its pick on when Troops has equipped or queued the agent.
        /// </summary>
        public void Troops2(Agent agent, Banner banner)
        {
            // Groups agents the same way as Troops, but counts against set2 with separate
            // counters.
            int my_group = agent.Character.DefaultFormationGroup;
            bool attacker = agent.Team.IsAttacker;
            if (my_group > 3)
                my_group = 4;
            for (sbyte i = 0; i < 5; i++)
            {
                if (my_group == i && (set2[i] > 0) & attacker && this.attacker) //공격팀
                {
                    atk2[i]++;
                    if (atk2[i] >= set2[i])
                    {
                        // Skips an agent already queued for a standard. After deployment, the
                        // filled extra slot does the same job.
                        if (agent.Equipment[EquipmentIndex.ExtraWeaponSlot].IsEmpty && !ryblist.ContainsKey(agent))
                        {
                            if (first)
                                ryblist2.Add(agent, banner);
                            else
                                Process2(agent, banner);
                            // The counter drops only when an agent is actually taken, so any
                            // surplus carries over.
                            atk2[i] -= set2[i];
                        }
                    }
                    break;
                }
                else if (my_group == i && (set2[i] > 0) && !attacker && defender) //수비팀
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
            // An agent with a filled extra slot is left alone, so a repeated call changes nothing.
            if (agent.Equipment[EquipmentIndex.ExtraWeaponSlot].IsEmpty)
            {
                // Falls back to default when the culture id is null or reading it throws.
                string culture = "default";
                try
                {
                    if (agent.Character.Culture.StringId == null)
                        culture = "default";
                    else
                        culture = agent.Character.Culture.StringId;
                }
                catch { culture = "default"; }
                // If the culture has no items, the default set is used.
                int many = Howmuch(culture);
                if (many == 0)
                {
                    culture = "default";
                    many = Howmuch("default");
                }
                // With three items, Next(3) returns 0, 1 or 2, which gives ids such as
                // RYB_<culture>_1.
                int number = random.Next(many);
                string id = "RYB_" + culture + "_" + number.ToString();
                // The weapon carries the banner that was passed to OnAgentBuild.
                MissionWeapon banner1 = new MissionWeapon(MBObjectManager.Instance.GetObject<ItemObject>(id), null, banner);
                agent.EquipWeaponToExtraSlotAndWield(ref banner1);
                mylist.Add(agent);

                // Only standard bearers are watched for health changes.
                agent.OnAgentHealthChanged += Bearer_OnAgentHealthChanged;
                // Ranged and horse-archer bearers also go into mylist2 for the Follow Me handling.
                if (agent.Character.DefaultFormationClass == FormationClass.Ranged || agent.Character.DefaultFormationClass == FormationClass.HorseArcher)
                {
                    mylist2.Add(agent);
                }
            }
        }

        /// <summary>
        /// Returns the index of the first RYB_&lt;Culture&gt;_N id that is missing or whose lookup
        /// throws, up to 10. With _0 and _1 present and _2 missing, it returns 2.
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
            // Stays null unless a throwing weapon is found, and then adds nothing to the id.
            string r = null;
            if (agent.Equipment[EquipmentIndex.ExtraWeaponSlot].IsEmpty)
            {
                MissionEquipment equipment = agent.Equipment;
                // Scans the four main weapon slots for a throwing knife, throwing axe or javelin.
                // The first one found sets the r suffix.
                for (sbyte i = 0; i < 4; i++)
                    if (!equipment[i].IsEmpty)
                        if (equipment[i].Item.PrimaryWeapon.WeaponClass == WeaponClass.ThrowingKnife || equipment[i].Item.PrimaryWeapon.WeaponClass == WeaponClass.ThrowingAxe || equipment[i].Item.PrimaryWeapon.WeaponClass == WeaponClass.Javelin)
                        {
                            r = "r";
                            break;
                        }
                // The item count comes from unsuffixed ids, and the suffix follows the number.
                // With three small items, a javelin carrier gets RYB_small_0r, _1r or _2r.
                string weaponstr = "RYB_small_" + random.Next(Howmuch("small")) + r;

                MissionWeapon banner1 = new MissionWeapon(MBObjectManager.Instance.GetObject<ItemObject>(weaponstr), null, banner);

                // No wield is requested here, and the agent goes into no tracking list.
                agent.EquipWeaponWithNewEntity(EquipmentIndex.ExtraWeaponSlot, ref banner1);
            }

        }

        protected override void OnAgentControllerChanged(Agent agent, Agent.ControllerType oldController)
        {
            base.OnAgentControllerChanged(agent, oldController);
            try
            {
                // Runs when the player takes over an agent with something in its extra slot.
                if (agent != null && agent.IsPlayerControlled && !agent.Equipment[EquipmentIndex.ExtraWeaponSlot].IsEmpty)
                {
                    // A small flag is removed. A standard stays equipped, but the agent leaves
                    // both lists, so later health changes no longer act on it.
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
                // Health below 80 makes a tracked bearer wield its initial weapons. It then leaves
                // both lists and the handler unsubscribes itself, so this runs once per bearer.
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
                // Subscribes after deployment ends. It needs Agent.Main to exist, because its
                // team's controller is read.
                orderController = Agent.Main.Team.PlayerOrderController;
                this.orderController.OnOrderIssued += this.OrderController_OnOrderIssued;

            }
        }
        private void OrderController_OnOrderIssued(OrderType orderType, MBReadOnlyList<Formation> appliedFormations, params object[] delegateParams)
        {
            // Handles only Follow Me orders, and only before the mission-end cleanup.
            if (!endbutton && orderType == OrderType.FollowMe)
            {
                if (appliedFormations != null && appliedFormations.Count() > 0)
                {
                    foreach (Formation formation in appliedFormations)
                    {
                        // Detached units of the ordered formations are left as they are.
                        var list = formation.GetUnitsWithoutDetachedOnes().ToList();
                        foreach (Agent agent in list)
                        {
                            // Only ranged and horse-archer bearers return to their own weapons.
                            // Infantry and cavalry bearers keep the standard in hand.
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
        /// Unsubscribes the health handler from every agent still in mylist and the order handler
        /// from the controller, then sets endbutton so the other end callback skips this.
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
        /// Runs the same cleanup as OnEndMission, under the same one-time flag.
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
