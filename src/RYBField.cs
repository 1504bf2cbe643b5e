/*
 * Gives some battle troops a banner item in the extra weapon slot, and takes it away again on
 * certain events. As each agent is built, human non-hero agents that no player controls, whose
 * level is in the configured range and that are soldiers or on the player team, are counted per
 * formation group and per attacking or defending side, and every Nth one is picked, with N from
 * the settings. Two counts run side by side: Troops feeds Process, which equips and wields a flag
 * and tracks the bearer, and Troops2 feeds Process2, which only equips an item. Agents picked
 * before AfterStart are queued and equipped there; later ones are equipped at once. A tracked
 * bearer goes back to its initial weapons when hit below 80 health or when a fire-at-will order
 * reaches a ranged bearer's formation, and stops being tracked for hits once the player takes
 * control of it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;
namespace Raise_your_Banner
{
    public class RYBField : MissionLogic
    {
        /// <summary>
        /// Agents picked by Troops while first is true, waiting for Process; AfterStart drains and
        /// clears it.
        /// </summary>
        private List<Agent> ryblist = new List<Agent>();
        /// <summary>
        /// The same queue for Troops2 and Process2.
        /// </summary>
        private List<Agent> ryblist2 = new List<Agent>();
        /// <summary>
        /// Agents that Process gave a wielded flag. While listed, a hit that leaves them below 80
        /// health sends them back to their initial weapons. They leave the list on that hit, on
        /// player takeover or on a fire-at-will order.
        /// </summary>
        private List<Agent> mylist = new List<Agent>();
        /// <summary>
        /// The Process bearers whose default formation class is Ranged or HorseArcher; a
        /// fire-at-will order for their formation drops them from both lists.
        /// </summary>
        private List<Agent> mylist2 = new List<Agent>();
        private OrderController orderController;
        /// <summary>
        /// Inclusive level range, read from the settings once when this logic is created, so later
        /// changes to the settings do not reach a running mission.
        /// </summary>
        private short min = Settings.Instance.MinLevel, max = Settings.Instance.MaxLevel;
        /// <summary>
        /// Threshold per formation group for the Troops pass: index 0 to 3 is the group itself and
        /// index 4 takes every group above 3. A value of 0 or below switches that group off.
        /// </summary>
        private readonly short[] set = new short[] { Settings.Instance.Infantry, Settings.Instance.Archer, Settings.Instance.Cavarlry, Settings.Instance.HorseArcher, Settings.Instance.etc };
        /// <summary>
        /// Thresholds for the Troops2 pass, counted apart from set.
        /// </summary>
        private readonly short[] set2 = new short[] { Settings.Instance.Infantry2, Settings.Instance.Archer2, Settings.Instance.Cavarlry2, Settings.Instance.HorseArcher2, Settings.Instance.etc2 };
        /// <summary>
        /// Running counts per group for attacking-side agents (atk) and defending-side agents
        /// (def), compared against set.
        /// </summary>
        private short[] atk = new short[5];
        private short[] def = new short[5];
        /// <summary>
        /// The same pair of counters for the Troops2 pass, compared against set2.
        /// </summary>
        private short[] atk2 = new short[5];
        private short[] def2 = new short[5];
        /// <summary>
        /// True until AfterStart finishes; while it is true, picked agents are queued instead of
        /// equipped.
        /// </summary>
        private bool first = true;
        private Random random = new Random();

        public override void AfterStart()
        {
            // The Process queue is handled before the Process2 queue. Troops2 never queues an
            // agent that is already in ryblist, so the two queues do not overlap.
            base.AfterStart();
            foreach (Agent agent in ryblist)
            {
                Process(agent);
            }
            ryblist.Clear();
            foreach (Agent agent in ryblist2)
            {
                Process2(agent);
            }
            ryblist2.Clear();
            // From here on, Troops and Troops2 call Process and Process2 directly.
            first = false;
        }


        public override void OnAgentBuild(Agent agent, Banner banner)
        {
            base.OnAgentBuild(agent, banner);


            // Mounts and other non-human agents are neither counted nor equipped.
            if (agent.IsHuman == true)
            {
                int level = agent.Character.Level;
                bool issoldier = agent.Character.IsSoldier;
                bool ishero = agent.Character.IsHero;
                bool ispcontrolled = agent.IsPlayerControlled;
                // Both ends count: with min 10 and max 30, level 30 passes and level 31 does not.
                bool islevel = level >= min && level <= max;
                bool isplayerteam = agent.Team.IsPlayerTeam;
                if (ishero == false && ispcontrolled == false && islevel == true)
                {
                    // A non-soldier counts only when it is on the player team.
                    if (issoldier == true || isplayerteam == true)
                    {
                        // Troops runs first. If it equips the agent at once, the slot is no longer
                        // empty and Troops2 skips the agent. If it queues the agent instead,
                        // Troops2 skips it through its ryblist check.
                        Troops(agent);
                        Troops2(agent);
                    }
                    else
                    {
                        return;
                    }
                }
                else
                {
                    return;
                }
            }
            else 
            {
                return;
            }




            
        }

        

        /// <summary>
        /// Raises the counter for the agent's group and side and hands the agent to Process, or to
        /// the queue, once the counter reaches the group's threshold.
        /// </summary>
        public void Troops(Agent agent)
        {
            int my_group = agent.Character.DefaultFormationGroup;
            bool attacker = agent.Team.IsAttacker;
            
            // Groups 4 and above all share the last counter; a negative group matches no index and
            // is never counted.
            if (my_group > 3)
            {
                my_group = 4;
            }



            // At most one branch matches, the one where i equals my_group, and it returns right away.
            // A type whose threshold is 0 or below is never counted.
            for (sbyte i = 0; i < 5; i++)
            {
                    if (my_group == i && set[i] > 0 && attacker == true)
                    {
                        atk[i]++;
                        // With set[0] = 3, the first two attacking agents of group 0 raise atk[0]
                        // to 1 and 2. The third reaches 3, is picked, and atk[0] drops back to 0.
                        if (atk[i] >= set[i])
                        {

                            // If the slot is already filled, the counter stays at or above the
                            // threshold, so the next agent of that group and side is picked
                            // instead.
                            if (agent.Equipment[EquipmentIndex.ExtraWeaponSlot].IsEmpty)
                            {
                                if (first == true)
                                {
                                    ryblist.Add(agent);
                                }
                                else
                                {
                                    Process(agent);
                                }
                                // Subtracting keeps any surplus. With a threshold of 3, two
                                // blocked agents push the count to 5; the next pick leaves 2, so
                                // the agent after that is picked again.
                                atk[i] = (short)(atk[i] - set[i]);
                            }
                        }
                        return;
                    }
                    else if (my_group == i && set[i] > 0 && attacker == false)
                    {
                        def[i]++;
                        if (def[i] >= set[i])
                        {

                            if (agent.Equipment[EquipmentIndex.ExtraWeaponSlot].IsEmpty)
                            {
                                if (first == true)
                                {
                                    ryblist.Add(agent);
                                }
                                else
                                {
                                    Process(agent);
                                }
                                def[i] = (short)(def[i] - set[i]);
                            }
                        }
                        return;
                    }
            }

        }
            /// <summary>
            /// The second, independent count. It uses set2, atk2 and def2 and hands its picks to
            /// Process2 or to ryblist2.
            /// </summary>
            public void Troops2(Agent agent)
            {
                int my_group = agent.Character.DefaultFormationGroup;
                bool attacker = agent.Team.IsAttacker;

               
                if (my_group > 3)
                {
                    my_group = 4;
                }

                   

                for (sbyte i = 0; i < 5; i++)
                {
                    if (my_group == i && set2[i] > 0 && attacker == true)
                    {
                        atk2[i]++;
                        if (atk2[i] >= set2[i])
                        {


                            // During the initial spawn an agent already queued by Troops is left
                            // out here. Its slot is still empty at that point, so the empty-slot
                            // test alone would not catch it.
                            if (agent.Equipment[EquipmentIndex.ExtraWeaponSlot].IsEmpty && !ryblist.Contains(agent))
                            {
                                if (first == true)
                                {
                                    ryblist2.Add(agent);
                                }
                                else
                                {
                                    Process2(agent);
                                }
                                // As in Troops, the counter is reduced only when the slot was
                                // empty and Troops has not queued the agent for a flag.
                                atk2[i] = (short)(atk2[i] - set2[i]);
                            }
                        }
                        return;
                    }
                    else if (my_group == i && set2[i] > 0 && attacker == false)
                    {
                        def2[i]++;
                        if (def2[i] >= set2[i])
                        {


                            if (agent.Equipment[EquipmentIndex.ExtraWeaponSlot].IsEmpty && !ryblist.Contains(agent))
                            {
                                if (first == true)
                                {
                                    ryblist2.Add(agent);
                                }
                                else
                                {
                                    Process2(agent);
                                }
                                def2[i] = (short)(def2[i] - set2[i]);
                            }
                        }
                        return;
                    }
                }

            }


        /// <summary>
        /// Equips one of five flag items in the extra weapon slot, carrying the agent's origin
        /// banner, wields it at once and records the agent in mylist. Ranged and horse-archer
        /// agents also go into mylist2.
        /// </summary>
        public void Process(Agent agent)
        {
            // An agent whose slot was filled between being picked and reaching here is left as it
            // is.
            if (agent.Equipment[EquipmentIndex.ExtraWeaponSlot].IsEmpty)
            {
                // The value is 0 to 4, so each of the five items has a one-in-five chance. Both
                // branches use the same five items.
                int rng = random.Next(5);
                // The two branches differ only in that this one also adds the agent to mylist2,
                // which makes it react to fire-at-will orders.
                if (agent.Character.DefaultFormationClass == FormationClass.Ranged || agent.Character.DefaultFormationClass == FormationClass.HorseArcher)
                {
                    switch (rng)
                    {
                        case 0:
                            {
                                MissionWeapon mission_Weapon = new MissionWeapon(MBObjectManager.Instance.GetObject<ItemObject>("ryb01"), null, agent.Origin.Banner);
                                agent.EquipWeaponWithNewEntity(EquipmentIndex.ExtraWeaponSlot, ref mission_Weapon);
                                // The wield makes the flag the item in hand at once, using the
                                // uninterruptible wield animation.
                                agent.TryToWieldWeaponInSlot(EquipmentIndex.ExtraWeaponSlot, Agent.WeaponWieldActionType.WithAnimationUninterruptible, true);
                                break;
                            }
                        case 1:
                            {
                                MissionWeapon mission_Weapon = new MissionWeapon(MBObjectManager.Instance.GetObject<ItemObject>("ryb02"), null, agent.Origin.Banner);
                                agent.EquipWeaponWithNewEntity(EquipmentIndex.ExtraWeaponSlot, ref mission_Weapon);
                                agent.TryToWieldWeaponInSlot(EquipmentIndex.ExtraWeaponSlot, Agent.WeaponWieldActionType.WithAnimationUninterruptible, true);
                                break;
                            }
                        case 2:
                            {
                            MissionWeapon mission_Weapon = new MissionWeapon(MBObjectManager.Instance.GetObject<ItemObject>("vryb01"), null, agent.Origin.Banner);
                            agent.EquipWeaponWithNewEntity(EquipmentIndex.ExtraWeaponSlot, ref mission_Weapon);
                            agent.TryToWieldWeaponInSlot(EquipmentIndex.ExtraWeaponSlot, Agent.WeaponWieldActionType.WithAnimationUninterruptible, true);
                            break;
                            }
                        case 3:
                            {
                            MissionWeapon mission_Weapon = new MissionWeapon(MBObjectManager.Instance.GetObject<ItemObject>("vryb02"), null, agent.Origin.Banner);
                            agent.EquipWeaponWithNewEntity(EquipmentIndex.ExtraWeaponSlot, ref mission_Weapon);
                            agent.TryToWieldWeaponInSlot(EquipmentIndex.ExtraWeaponSlot, Agent.WeaponWieldActionType.WithAnimationUninterruptible, true);
                            break;
                            }
                        case 4:
                            {
                            MissionWeapon mission_Weapon = new MissionWeapon(MBObjectManager.Instance.GetObject<ItemObject>("vryb03"), null, agent.Origin.Banner);
                            agent.EquipWeaponWithNewEntity(EquipmentIndex.ExtraWeaponSlot, ref mission_Weapon);
                            agent.TryToWieldWeaponInSlot(EquipmentIndex.ExtraWeaponSlot, Agent.WeaponWieldActionType.WithAnimationUninterruptible, true);
                            break;
                            }


                    }
                    // Only ranged and horse-archer bearers enter mylist2.
                    mylist2.Add(agent);

                }
                else
                {

                    switch (rng)
                    {
                        case 0:
                            {
                                MissionWeapon mission_Weapon = new MissionWeapon(MBObjectManager.Instance.GetObject<ItemObject>("ryb01"), null, agent.Origin.Banner);
                                agent.EquipWeaponWithNewEntity(EquipmentIndex.ExtraWeaponSlot, ref mission_Weapon);
                                agent.TryToWieldWeaponInSlot(EquipmentIndex.ExtraWeaponSlot, Agent.WeaponWieldActionType.WithAnimationUninterruptible, true);
                                break;
                            }
                        case 1:
                            {
                                MissionWeapon mission_Weapon = new MissionWeapon(MBObjectManager.Instance.GetObject<ItemObject>("ryb02"), null, agent.Origin.Banner);
                                agent.EquipWeaponWithNewEntity(EquipmentIndex.ExtraWeaponSlot, ref mission_Weapon);
                                agent.TryToWieldWeaponInSlot(EquipmentIndex.ExtraWeaponSlot, Agent.WeaponWieldActionType.WithAnimationUninterruptible, true);
                                break;
                            }
                        case 2:
                            {
                                MissionWeapon mission_Weapon = new MissionWeapon(MBObjectManager.Instance.GetObject<ItemObject>("vryb01"), null, agent.Origin.Banner);
                                agent.EquipWeaponWithNewEntity(EquipmentIndex.ExtraWeaponSlot, ref mission_Weapon);
                                agent.TryToWieldWeaponInSlot(EquipmentIndex.ExtraWeaponSlot, Agent.WeaponWieldActionType.WithAnimationUninterruptible, true);
                                break;
                            }
                        case 3:
                            {
                                MissionWeapon mission_Weapon = new MissionWeapon(MBObjectManager.Instance.GetObject<ItemObject>("vryb02"), null, agent.Origin.Banner);
                                agent.EquipWeaponWithNewEntity(EquipmentIndex.ExtraWeaponSlot, ref mission_Weapon);
                                agent.TryToWieldWeaponInSlot(EquipmentIndex.ExtraWeaponSlot, Agent.WeaponWieldActionType.WithAnimationUninterruptible, true);
                                break;
                            }
                        case 4:
                            {
                                MissionWeapon mission_Weapon = new MissionWeapon(MBObjectManager.Instance.GetObject<ItemObject>("vryb03"), null, agent.Origin.Banner);
                                agent.EquipWeaponWithNewEntity(EquipmentIndex.ExtraWeaponSlot, ref mission_Weapon);
                                agent.TryToWieldWeaponInSlot(EquipmentIndex.ExtraWeaponSlot, Agent.WeaponWieldActionType.WithAnimationUninterruptible, true);
                                break;
                            }


                    }

                }
                // Every agent equipped by either branch is added here, so hits can take the flag
                // from it.
                mylist.Add(agent);

            }
    
        }

        /// <summary>
        /// Equips one item in the extra weapon slot with the agent's origin banner. Unlike Process,
        /// it neither wields the item nor adds the agent to any list, so hits and orders do not
        /// affect these agents.
        /// </summary>
        public void Process2(Agent agent)
        {
            if (agent.Equipment[EquipmentIndex.ExtraWeaponSlot].IsEmpty)
            {



                // The clone is only read, to check the agent's spawn weapons.
                Equipment equipment = agent.SpawnEquipment.Clone(false);
                bool has_polearm = false;
                // Looks through slots 0 to 3 and stops at the first one-handed or two-handed
                // polearm; empty slots are passed over.
                for (sbyte index = 0; index < 4; ++index)
                {
                    bool isempty = equipment[index].IsEmpty;
                    if (isempty == false)
                    {
                        if (equipment[index].Item.PrimaryWeapon.WeaponClass == WeaponClass.OneHandedPolearm|| equipment[index].Item.PrimaryWeapon.WeaponClass == WeaponClass.TwoHandedPolearm)
                        {
                            has_polearm = true;
                            break;
                        }
                    }
                    
                }


                // Both numbers are drawn on every call, but only the one matching the polearm test
                // is used.
                int rngL = random.Next(2);
                int rngA = random.Next(6);

                // A polearm carrier gets sryb01r or vsryb01r, each with a one-in-two chance.
                if (has_polearm) {


                    switch(rngL) { 
                    case 0:
                        {
                                MissionWeapon mission_Weapon = new MissionWeapon(MBObjectManager.Instance.GetObject<ItemObject>("sryb01r"), null, agent.Origin.Banner);
                                agent.EquipWeaponWithNewEntity(EquipmentIndex.ExtraWeaponSlot, ref mission_Weapon);
                                break;
                            }
                        case 1:
                            {
                                MissionWeapon mission_Weapon = new MissionWeapon(MBObjectManager.Instance.GetObject<ItemObject>("vsryb01r"), null, agent.Origin.Banner);
                                agent.EquipWeaponWithNewEntity(EquipmentIndex.ExtraWeaponSlot, ref mission_Weapon);
                                break;
                            }


                    }


                }
                else
                { 
                // Cases 0 and 2 give sryb01 and cases 1 and 3 give vsryb01, so each has a 2 in 6
                // chance. The r items come from cases 4 and 5, with 1 in 6 each.
                switch (rngA)
                {
                        
                    case 0:
                        {
                                MissionWeapon mission_Weapon = new MissionWeapon(MBObjectManager.Instance.GetObject<ItemObject>("sryb01"), null, agent.Origin.Banner);
                                agent.EquipWeaponWithNewEntity(EquipmentIndex.ExtraWeaponSlot, ref mission_Weapon);
                                break;
                            }
                        case 1:
                            {
                                MissionWeapon mission_Weapon = new MissionWeapon(MBObjectManager.Instance.GetObject<ItemObject>("vsryb01"), null, agent.Origin.Banner);
                                agent.EquipWeaponWithNewEntity(EquipmentIndex.ExtraWeaponSlot, ref mission_Weapon);
                                break;
                            }
                        case 2:
                            {
                                MissionWeapon mission_Weapon = new MissionWeapon(MBObjectManager.Instance.GetObject<ItemObject>("sryb01"), null, agent.Origin.Banner);
                                agent.EquipWeaponWithNewEntity(EquipmentIndex.ExtraWeaponSlot, ref mission_Weapon);
                                break;
                            }
                        case 3:
                            {
                                MissionWeapon mission_Weapon = new MissionWeapon(MBObjectManager.Instance.GetObject<ItemObject>("vsryb01"), null, agent.Origin.Banner);
                                agent.EquipWeaponWithNewEntity(EquipmentIndex.ExtraWeaponSlot, ref mission_Weapon);
                                break;
                            }
                        case 4:
                            {
                                MissionWeapon mission_Weapon = new MissionWeapon(MBObjectManager.Instance.GetObject<ItemObject>("sryb01r"), null, agent.Origin.Banner);
                                agent.EquipWeaponWithNewEntity(EquipmentIndex.ExtraWeaponSlot, ref mission_Weapon);
                                break;
                            }
                        case 5:
                            {
                                MissionWeapon mission_Weapon = new MissionWeapon(MBObjectManager.Instance.GetObject<ItemObject>("vsryb01r"), null, agent.Origin.Banner);
                                agent.EquipWeaponWithNewEntity(EquipmentIndex.ExtraWeaponSlot, ref mission_Weapon);
                                break;
                            }

                    }
                }


            }
        }


        /// <summary>
        /// When the player takes over a flag bearer, the agent leaves mylist, so it no longer drops
        /// the flag on being hit. It stays in mylist2 for fire-at-will orders.
        /// </summary>
        protected override void OnAgentControllerChanged(Agent agent, Agent.ControllerType oldController)
        {
            base.OnAgentControllerChanged(agent, oldController);

            
            // Any exception raised by the check is caught and dropped.
            try
            {
                // An agent that already lost its flag, or was never listed, falls through to the
                // return.
                if (agent != null && agent.IsPlayerControlled && !agent.Equipment[EquipmentIndex.ExtraWeaponSlot].IsEmpty && mylist.Contains(agent))
                {
                    mylist.Remove(agent);
                }
                else
                {
                    return;
                }

            }
            catch
            {

            }
        }
        

        /// <summary>
        /// Takes the flag away from a tracked bearer whose health has fallen below 80.
        /// </summary>
        public override void OnAgentHit(Agent affectedAgent, Agent affectorAgent, in MissionWeapon affectorWeapon, in Blow blow, in AttackCollisionData attackCollisionData)
        {
            base.OnAgentHit(affectedAgent, affectorAgent, affectorWeapon, blow, attackCollisionData);
            try
            {
                // Only agents still in mylist and still holding something in the slot are checked.
                if (mylist.Contains(affectedAgent) && !affectedAgent.Equipment[EquipmentIndex.ExtraWeaponSlot].IsEmpty)
                {
                    // Health is compared as it stands when this runs. A bearer still at 80 or
                    // above keeps the flag and is checked again on its next hit.
                    if (affectedAgent.Health <80)
                    {
                        // The bearer goes back to the weapons it spawned with.
                        affectedAgent.WieldInitialWeapons(Agent.WeaponWieldActionType.WithAnimationUninterruptible);
                        // The agent is removed so later hits do not act on it again; the item
                        // stays in the slot.
                        mylist.Remove(affectedAgent);
                    }
                }
                else
                {
                    return;
                }
            }
            catch
            {

            }
        }
        public override void OnMissionModeChange(TaleWorlds.Core.MissionMode oldMissionMode, bool atStart)
        {
            base.OnMissionModeChange(oldMissionMode, atStart);
            // The handler is hooked when the mission leaves deployment, using the main agent's
            // team.
            if (oldMissionMode == MissionMode.Deployment)
            {
                // The controller is kept so OnEndMission can unhook the same handler.
                orderController = Agent.Main.Team.PlayerOrderController;
                orderController.OnOrderIssued += OrderController_OnOrderIssued;
            }
        }
        /// <summary>
        /// Answers fire-at-will orders by sending the listed ranged bearers in the ordered
        /// formations back to their initial weapons; any other order type is ignored.
        /// </summary>
        private void OrderController_OnOrderIssued(OrderType orderType, MBReadOnlyList<Formation> appliedFormations, params object[] delegateParams)
        {
                if (orderType == OrderType.FireAtWill)
                {
                    if (appliedFormations!= null && appliedFormations.Count() > 0)
                    {
                        foreach (Formation formation in appliedFormations)
                        {
                            // The units are copied to a list before the loop walks over them.
                            List<Agent> units = formation.GetUnitsWithoutDetachedOnes().ToList();
                            foreach (Agent agent in units)
                            {
                                if (mylist2.Contains(agent))
                                {
                                    // Only agents in mylist2 are affected; other agents in the
                                    // formation keep what they hold.
                                    agent.WieldInitialWeapons(Agent.WeaponWieldActionType.WithAnimationUninterruptible);
                                    // The agent is also removed from mylist, so a later hit does
                                    // not act on it again.
                                    mylist.Remove(agent);
                                    mylist2.Remove(agent);

                                }

                            }
                        }
                    }
                }
                else
                {
                    return;
                }
        }
        // When a mission ends
        protected override void OnEndMission()
        {
            base.OnEndMission();
            // The controller is null when deployment never ended in this mission, and then nothing
            // was hooked.
            if (orderController !=null )
            {
                try
                {
                    orderController.OnOrderIssued -= OrderController_OnOrderIssued;
                }
                catch
                {

                }
            }
            else
            {
                return;
            }
            
        }

    }
}
