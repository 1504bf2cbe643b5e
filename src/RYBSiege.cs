/*
 * Hands banner items to a share of eligible human troops in a siege battle. OnAgentBuild filters
 * agents and passes each one to two independent quota counters, Troops and Troops2, which are kept
 * per formation group and per side. When a counter reaches its configured ratio, the agent goes to
 * Process or Process2, which put a banner item in the extra weapon slot. Agents chosen before
 * AfterStart are queued and equipped there instead. Agents equipped by Process are tracked so that
 * OnAgentHit can switch them back to their initial weapons once hurt, and a controller change to
 * the player ends that tracking.
 */
using System;
using System.Collections.Generic;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;

namespace Raise_your_Banner
{
    public class RYBSiege : MissionLogic
    {
        /// <summary>
        /// Agents chosen by Troops before AfterStart, which Process equips there. Troops2 also
        /// reads this list so it does not queue the same agent a second time.
        /// </summary>
        List<Agent> ryblist = new List<Agent>();
        /// <summary>
        /// Agents chosen by Troops2 before AfterStart, handed to Process2 there.
        /// </summary>
        List<Agent> ryblist2 = new List<Agent>();
        /// <summary>
        /// Agents that Process gave a wielded banner and that OnAgentHit may still switch back.
        /// </summary>
        List<Agent> mylist = new List<Agent>();

        /// <summary>
        /// These values are read once, when the behaviour is constructed, so Settings.Instance must
        /// already hold the loaded values. A later change to Settings does not reach a running
        /// mission.
        /// </summary>
        private short min = Settings.Instance.MinLevel;
        private short max = Settings.Instance.MaxLevel;
        /// <summary>
        /// Ratios indexed by clamped formation group: 0 and 2 use Infantry, 1 and 3 use Archer, and
        /// 4 and above use etc. A value of 3 means every third eligible agent of that group gets a
        /// banner, and a value of 0 or less turns the group off.
        /// </summary>
        private short[] set = { Settings.Instance.Infantry, Settings.Instance.Archer, Settings.Instance.Infantry, Settings.Instance.Archer, Settings.Instance.etc }; 
        /// <summary>
        /// The same layout for the second quota, read from the settings ending in 2.
        /// </summary>
        private short[] set2 = { Settings.Instance.Infantry2, Settings.Instance.Archer2, Settings.Instance.Infantry2, Settings.Instance.Archer2, Settings.Instance.etc2 };
        /// <summary>
        /// Running counts per group since the last banner. atk and def hold them for the first
        /// quota's attacking and defending sides, and atk2 and def2 hold the same for the second
        /// quota.
        /// </summary>
        private short[] atk = new short[5];
        private short[] def = new short[5];
        private short[] atk2 = new short[5];
        private short[] def2 = new short[5];
        /// <summary>
        /// True until AfterStart runs. While it is true, chosen agents are queued rather than
        /// equipped at once.
        /// </summary>
        private bool first = true;
        private bool attacker = Settings.Instance.AttackerInSiege;
        private bool defender = Settings.Instance.DefenderInSiege;
        /// <summary>
        /// Only the first quota honours this flag, by skipping groups 1 and 3.
        /// </summary>
        private bool exclude = Settings.Instance.ExcludeRangeUnits;

        Random random = new Random();
        
        /// <summary>
        /// Equips every agent queued during the initial spawn and then empties both queues.
        /// Clearing first afterwards makes later spawns be equipped as soon as they are chosen.
        /// </summary>
        public override void AfterStart()
        {
            base.AfterStart();
            foreach(Agent agent in ryblist)
            {
                Process(agent);
            }
            ryblist.Clear();

            foreach (Agent agent in ryblist2)
            {
                Process2(agent);
            }
            ryblist2.Clear();
            first = false;
        }
        /// <summary>
        /// Eligible agents are human, not heroes, not player controlled, at a level between
        /// MinLevel and MaxLevel inclusive, and either soldiers or on the player's team. With
        /// MinLevel 10 and MaxLevel 20, a level 21 soldier is counted by neither quota.
        /// </summary>
        public override void OnAgentBuild(Agent agent, Banner banner)
        {
            base.OnAgentBuild(agent, banner);
            if (agent.IsHuman)
            {
                int level = agent.Character.Level;
                bool is_soldier = agent.Character.IsSoldier;
                bool is_hero = agent.Character.IsHero;
                bool is_player = agent.IsPlayerControlled;
                bool level_check = level >= min && level <= max;
                bool is_Player_team = agent.Team.IsPlayerTeam;
                
                if (!is_hero && !is_player && level_check)
                {
                    if (is_soldier || is_Player_team)
                    {
                        // Both quotas count the same agent. If Troops equips or queues it first,
                        // Troops2 counts it but gives nothing and keeps its counter at or above
                        // the ratio.
                        Troops(agent);
                        Troops2(agent);
                    }
                }
            }
        }
        /// <summary>
        /// Maps the agent to an index from 0 to 4 and advances that side's counter. The loop only
        /// acts on the index equal to the group and returns right after it. Example with Infantry 3
        /// on the attacking side: agents one and two raise atk[0] to 1 and 2, and agent three
        /// raises it to 3, gets a banner and drops it back to 0. An agent whose side flag is off,
        /// whose group ratio is 0, or whose group is negative changes no counter.
        /// </summary>
        public void Troops(Agent agent)
        {
            int my_group = agent.Character.DefaultFormationGroup;
            bool is_attacker = agent.Team.IsAttacker;
            // Groups above 3 share the last index, so group 7 counts against etc.
            if (my_group > 3)
            {
                my_group = 4;
            }
            for (sbyte i = 0; i < 5; i++)
            {
                // With ExcludeRangeUnits on, groups 1 and 3 fall through every iteration and no
                // counter moves.
                if (exclude && (my_group == 1 || my_group == 3))
                {
                    ;
                }
                else if (my_group == i && set[i] > 0 && is_attacker && attacker)
                {
                    atk[i]++;
                    // If the extra slot is already occupied, the counter stays at or above the ratio
                    // and the next eligible agent of that group gets the banner instead.
                    if (atk[i] >= set[i])
                    {
                        if (agent.Equipment[EquipmentIndex.ExtraWeaponSlot].IsEmpty)
                        {
                            if (first)
                            {
                                ryblist.Add(agent);
                            }
                            else
                            {
                                Process(agent);
                            }
                            // Subtracting the ratio, rather than zeroing the counter, keeps any
                            // excess. A counter that reached 4 against a ratio of 3 restarts at 1,
                            // so the next banner comes two agents later.
                            atk[i] -= set[i];
                        }
                    }
                    return;
                }
                else if (my_group == i && set[i] > 0 && !is_attacker && defender)
                {
                    def[i]++;
                    if (def[i] >= set[i])
                    {
                        if (agent.Equipment[EquipmentIndex.ExtraWeaponSlot].IsEmpty)
                        {
                            if (first)
                            {
                                ryblist.Add(agent);
                            }
                            else
                            {
                                Process(agent);
                            }
                            def[i] -= set[i];
                        }
                    }
                    return;
                }
            }
        }
        /// <summary>
        /// Counts a second quota the same way as Troops, using set2, atk2 and def2 but no
        /// ExcludeRangeUnits check. Ranged groups can therefore still get a Process2 banner.
        /// </summary>
        public void Troops2(Agent agent)
        {
            int my_group = agent.Character.DefaultFormationGroup;
            bool is_attacker = agent.Team.IsAttacker;
            if (my_group > 3)
            {
                my_group = 4;
            }
            for (sbyte i = 0; i < 5; i++)
            {
                if (my_group == i && set2[i] > 0 && is_attacker && attacker)
                {
                    atk2[i]++;
                    if (atk2[i] >= set2[i])
                    {
                        // The Contains check covers agents that Troops queued during the initial
                        // spawn, whose slot stays empty until AfterStart. After that, Troops
                        // equips at once, and the slot check alone stops a second item.
                        if (agent.Equipment[EquipmentIndex.ExtraWeaponSlot].IsEmpty && !ryblist.Contains(agent))
                        {
                            if (first)
                            {
                                ryblist2.Add(agent);
                            }
                            else
                            {
                                Process2(agent);
                            }
                            atk2[i] -= set2[i];
                        }
                    }
                    return;
                }
                else if (my_group == i && set2[i] > 0 && !is_attacker && defender)
                {
                    def2[i]++;
                    if (def2[i] >= set2[i])
                    {
                        if (agent.Equipment[EquipmentIndex.ExtraWeaponSlot].IsEmpty && !ryblist.Contains(agent))
                        {
                            if (first)
                            {
                                ryblist2.Add(agent);
                            }
                            else
                            {
                                Process2(agent);
                            }
                            def2[i] -= set2[i];
                        }
                    }
                    return;
                }
            }
        }
        /// <summary>
        /// Puts one of five banner items, picked with equal chance by random.Next(5), in the extra
        /// weapon slot, carrying the agent's own banner. The agent then wields the item at once and
        /// is recorded in mylist. An agent whose slot is already filled is left alone and is not
        /// added to mylist.
        /// </summary>
        public void Process(Agent agent)
        {
            if (agent.Equipment[EquipmentIndex.ExtraWeaponSlot].IsEmpty)
            {
                int a;
                a = random.Next(5);
                if(agent.Character.DefaultFormationClass == FormationClass.Ranged || agent.Character.DefaultFormationClass == FormationClass.HorseArcher)
                {
                    switch (a)
                    {
                        case 0:
                            MissionWeapon ryb01 = new MissionWeapon(MBObjectManager.Instance.GetObject<ItemObject>("ryb01"), null, agent.Origin.Banner);
                            agent.EquipWeaponWithNewEntity(EquipmentIndex.ExtraWeaponSlot, ref ryb01);
                            agent.TryToWieldWeaponInSlot(EquipmentIndex.ExtraWeaponSlot, Agent.WeaponWieldActionType.InstantAfterPickUp, removeOldWeaponFromSlot: true);
                            break;
                        case 1:
                            MissionWeapon ryb02 = new MissionWeapon(MBObjectManager.Instance.GetObject<ItemObject>("ryb02"), null, agent.Origin.Banner);
                            agent.EquipWeaponWithNewEntity(EquipmentIndex.ExtraWeaponSlot, ref ryb02);
                            agent.TryToWieldWeaponInSlot(EquipmentIndex.ExtraWeaponSlot, Agent.WeaponWieldActionType.InstantAfterPickUp, removeOldWeaponFromSlot: true);
                            break;
                        case 2:
                            MissionWeapon vryb01 = new MissionWeapon(MBObjectManager.Instance.GetObject<ItemObject>("vryb01"), null, agent.Origin.Banner);
                            agent.EquipWeaponWithNewEntity(EquipmentIndex.ExtraWeaponSlot, ref vryb01);
                            agent.TryToWieldWeaponInSlot(EquipmentIndex.ExtraWeaponSlot, Agent.WeaponWieldActionType.InstantAfterPickUp, removeOldWeaponFromSlot: true);
                            break;
                        case 3:
                            MissionWeapon vryb02 = new MissionWeapon(MBObjectManager.Instance.GetObject<ItemObject>("vryb02"), null, agent.Origin.Banner);
                            agent.EquipWeaponWithNewEntity(EquipmentIndex.ExtraWeaponSlot, ref vryb02);
                            agent.TryToWieldWeaponInSlot(EquipmentIndex.ExtraWeaponSlot, Agent.WeaponWieldActionType.InstantAfterPickUp, removeOldWeaponFromSlot: true);
                            break;
                        case 4:
                            MissionWeapon vryb03 = new MissionWeapon(MBObjectManager.Instance.GetObject<ItemObject>("vryb03"), null, agent.Origin.Banner);
                            agent.EquipWeaponWithNewEntity(EquipmentIndex.ExtraWeaponSlot, ref vryb03);
                            agent.TryToWieldWeaponInSlot(EquipmentIndex.ExtraWeaponSlot, Agent.WeaponWieldActionType.InstantAfterPickUp, removeOldWeaponFromSlot: true);
                            break;
                    }
                }
                else
                {
                    switch (a)
                    {
                        case 0:
                            MissionWeapon ryb01 = new MissionWeapon(MBObjectManager.Instance.GetObject<ItemObject>("ryb01"), null, agent.Origin.Banner);
                            agent.EquipWeaponWithNewEntity(EquipmentIndex.ExtraWeaponSlot, ref ryb01);
                            agent.TryToWieldWeaponInSlot(EquipmentIndex.ExtraWeaponSlot, Agent.WeaponWieldActionType.InstantAfterPickUp, removeOldWeaponFromSlot: true);
                            break;
                        case 1:
                            MissionWeapon ryb02 = new MissionWeapon(MBObjectManager.Instance.GetObject<ItemObject>("ryb02"), null, agent.Origin.Banner);
                            agent.EquipWeaponWithNewEntity(EquipmentIndex.ExtraWeaponSlot, ref ryb02);
                            agent.TryToWieldWeaponInSlot(EquipmentIndex.ExtraWeaponSlot, Agent.WeaponWieldActionType.InstantAfterPickUp, removeOldWeaponFromSlot: true);
                            break;
                        case 2:
                            MissionWeapon vryb01 = new MissionWeapon(MBObjectManager.Instance.GetObject<ItemObject>("vryb01"), null, agent.Origin.Banner);
                            agent.EquipWeaponWithNewEntity(EquipmentIndex.ExtraWeaponSlot, ref vryb01);
                            agent.TryToWieldWeaponInSlot(EquipmentIndex.ExtraWeaponSlot, Agent.WeaponWieldActionType.InstantAfterPickUp, removeOldWeaponFromSlot: true);
                            break;
                        case 3:
                            MissionWeapon vryb02 = new MissionWeapon(MBObjectManager.Instance.GetObject<ItemObject>("vryb02"), null, agent.Origin.Banner);
                            agent.EquipWeaponWithNewEntity(EquipmentIndex.ExtraWeaponSlot, ref vryb02);
                            agent.TryToWieldWeaponInSlot(EquipmentIndex.ExtraWeaponSlot, Agent.WeaponWieldActionType.InstantAfterPickUp, removeOldWeaponFromSlot: true);
                            break;
                        case 4:
                            MissionWeapon vryb03 = new MissionWeapon(MBObjectManager.Instance.GetObject<ItemObject>("vryb03"), null, agent.Origin.Banner);
                            agent.EquipWeaponWithNewEntity(EquipmentIndex.ExtraWeaponSlot, ref vryb03);
                            agent.TryToWieldWeaponInSlot(EquipmentIndex.ExtraWeaponSlot, Agent.WeaponWieldActionType.InstantAfterPickUp, removeOldWeaponFromSlot: true);
                            break;
                    }
                }
                mylist.Add(agent);
            }
        }
        /// <summary>
        /// Unlike Process, this equips the item without wielding it and does not add the agent to
        /// mylist, so OnAgentHit never acts on these agents. It scans the first four slots of the
        /// spawn equipment for a throwing axe or throwing knife.
        /// </summary>
        public void Process2(Agent agent)
        {
            if (agent.Equipment[EquipmentIndex.ExtraWeaponSlot].IsEmpty)
            {
                Equipment spawnEquipment = agent.SpawnEquipment.Clone();
                bool have_secondary = false;
                for (sbyte i = 0; i < 4; i++)
                {
                    bool empty = spawnEquipment[i].IsEmpty;
                    if (!empty)
                    {
                        if (spawnEquipment[i].Item.PrimaryWeapon.WeaponClass == WeaponClass.ThrowingAxe || spawnEquipment[i].Item.PrimaryWeapon.WeaponClass == WeaponClass.ThrowingKnife)
                        {
                            have_secondary = true;
                            break;
                        }
                    }
                }
                int rnd, a;
                // Both numbers are drawn on every call, whichever branch uses them.
                rnd = random.Next(2);
                a = random.Next(6);
                // Agents carrying such a throwing weapon get sryb01r or vsryb01r, with one half
                // chance each.
                if (have_secondary)
                {
                    switch (rnd)
                    {
                        case 0:
                            MissionWeapon sryb01r = new MissionWeapon(MBObjectManager.Instance.GetObject<ItemObject>("sryb01r"), null, agent.Origin.Banner);
                            agent.EquipWeaponWithNewEntity(EquipmentIndex.ExtraWeaponSlot, ref sryb01r);
                            break;
                        case 1:
                            MissionWeapon vsryb01r = new MissionWeapon(MBObjectManager.Instance.GetObject<ItemObject>("vsryb01r"), null, agent.Origin.Banner);
                            agent.EquipWeaponWithNewEntity(EquipmentIndex.ExtraWeaponSlot, ref vsryb01r);
                            break;
                    }
                }
                else
                {
                    // The six cases cover four items. sryb01 and vsryb01 each appear in two cases,
                    // for one third each, while sryb01r and vsryb01r appear in one case each, for
                    // one sixth each.
                    switch(a)
                    {
                        case 0:
                            MissionWeapon sryb01 = new MissionWeapon(MBObjectManager.Instance.GetObject<ItemObject>("sryb01"), null, agent.Origin.Banner);
                            agent.EquipWeaponWithNewEntity(EquipmentIndex.ExtraWeaponSlot, ref sryb01);
                            break;
                        case 1:
                            MissionWeapon vsryb01 = new MissionWeapon(MBObjectManager.Instance.GetObject<ItemObject>("vsryb01"), null, agent.Origin.Banner);
                            agent.EquipWeaponWithNewEntity(EquipmentIndex.ExtraWeaponSlot, ref vsryb01);
                            break;
                        case 2:
                            MissionWeapon sryb01b = new MissionWeapon(MBObjectManager.Instance.GetObject<ItemObject>("sryb01"), null, agent.Origin.Banner);
                            agent.EquipWeaponWithNewEntity(EquipmentIndex.ExtraWeaponSlot, ref sryb01b);
                            break;
                        case 3:
                            MissionWeapon vsryb01b = new MissionWeapon(MBObjectManager.Instance.GetObject<ItemObject>("vsryb01"), null, agent.Origin.Banner);
                            agent.EquipWeaponWithNewEntity(EquipmentIndex.ExtraWeaponSlot, ref vsryb01b);
                            break;
                        case 4:
                            MissionWeapon sryb01br = new MissionWeapon(MBObjectManager.Instance.GetObject<ItemObject>("sryb01r"), null, agent.Origin.Banner);
                            agent.EquipWeaponWithNewEntity(EquipmentIndex.ExtraWeaponSlot, ref sryb01br);
                            break;
                        case 5:
                            MissionWeapon vsryb01br = new MissionWeapon(MBObjectManager.Instance.GetObject<ItemObject>("vsryb01r"), null, agent.Origin.Banner);
                            agent.EquipWeaponWithNewEntity(EquipmentIndex.ExtraWeaponSlot, ref vsryb01br);
                            break;
                    }
                }
            }
        }
        /// <summary>
        /// When the player takes over an agent that still holds a Process banner, that agent is
        /// dropped from mylist, so OnAgentHit will not switch the player's weapons. Any exception
        /// here is swallowed.
        /// </summary>
        protected override void OnAgentControllerChanged(Agent agent, Agent.ControllerType oldController)
        {
            base.OnAgentControllerChanged(agent, oldController);
            try
            {
                if (agent != null && agent.IsPlayerControlled == true && !agent.Equipment[EquipmentIndex.ExtraWeaponSlot].IsEmpty && mylist.Contains(agent))
                {
                    mylist.Remove(agent);
                }
            }
            catch
            {

            }
        }
        /// <summary>
        /// A tracked agent that still has an item in the extra slot, and whose Health is below 80
        /// when this runs, wields its initial weapons again. Removing it from mylist makes this
        /// happen at most once per agent. Health is compared as an absolute value, so an agent
        /// whose maximum is under 80 switches on its first hit. Nothing here clears the slot, and
        /// exceptions are swallowed.
        /// </summary>
        public override void OnAgentHit(Agent affectedAgent, Agent affectorAgent, in MissionWeapon affectorWeapon, in Blow blow, in AttackCollisionData attackCollisionData)
        {
            base.OnAgentHit(affectedAgent, affectorAgent, in affectorWeapon, in blow, in attackCollisionData);
            try
            {
                if (mylist.Contains(affectedAgent) && !affectedAgent.Equipment[EquipmentIndex.ExtraWeaponSlot].IsEmpty)
                {
                    if(affectedAgent.Health < 80)
                    {
                        affectedAgent.WieldInitialWeapons(Agent.WeaponWieldActionType.InstantAfterPickUp);
                        mylist.Remove(affectedAgent);
                    }
                }
            }
            catch
            {

            }
        }
    }
}
