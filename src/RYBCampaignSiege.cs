/*
 * Runs during siege missions and marks some human soldiers to carry banners. Each qualifying agent
 * adds to a counter kept per side and per formation group. When a counter reaches its configured
 * threshold, a copy of that soldier is spawned beside it with reduced weapons and a banner, and
 * the copy is added to one of two temporary support parties. A second, separate set of counters
 * gives a small banner to the agent itself. Agents picked before every team has deployed are
 * queued and spawned when the mission leaves deployment mode; the parties are removed when the
 * mission ends.
 */
using System;
using System.Collections.Generic;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;

namespace Raise_your_Banner
{
	public class RYBCampaignSiege : MissionLogic
	{
		/// <summary>
		/// Agents picked while first is true, each with its banner, waiting to be copied when
		/// deployment ends: ryblist0 holds player-team agents, ryblist1 enemy-team agents and
		/// ryblist2 ally-team agents.
		/// </summary>
		private Dictionary<Agent, Banner> ryblist0 = new Dictionary<Agent, Banner>();
		private Dictionary<Agent, Banner> ryblist1 = new Dictionary<Agent, Banner>();
		private Dictionary<Agent, Banner> ryblist2 = new Dictionary<Agent, Banner>();
		/// <summary>
		/// Origins of every copy spawned by NewProcess, so OnAgentBuild can recognize the copies
		/// and skip them.
		/// </summary>
		private List<IAgentOriginBase> compare = new List<IAgentOriginBase>();
		private MobileParty myparty0;
		private MobileParty myparty1;
		/// <summary>
		/// Inclusive character-level range an agent must fall in to be counted at all.
		/// </summary>
		private short min = Settings.Instance.MinLevel;
		private short max = Settings.Instance.MaxLevel;
		/// <summary>
		/// Per-group thresholds indexed by the capped DefaultFormationGroup: slots 0 and 2 share
		/// the infantry value, slots 1 and 3 share the archer value, and slot 4 covers every group
		/// above 3; a value of 0 or less turns that group off.
		/// </summary>
		private short[] set = new short[5]
		{
			Settings.Instance.Infantry,
			Settings.Instance.Archer,
			Settings.Instance.Infantry,
			Settings.Instance.Archer,
			Settings.Instance.etc
		};
		private short[] set2 = new short[5]
		{
			Settings.Instance.Infantry2,
			Settings.Instance.Archer2,
			Settings.Instance.Infantry2,
			Settings.Instance.Archer2,
			Settings.Instance.etc2
		};
		/// <summary>
		/// Running counts per group, kept separately for attackers and defenders and for the two
		/// threshold sets.
		/// </summary>
		private short[] atk = new short[5];
		private short[] def = new short[5];
		private short[] atk2 = new short[5];
		private short[] def2 = new short[5];
		private Random random = new Random();
		private bool endbutton = false;
		/// <summary>
		/// first stays true until every team has deployed; realfirst guards the one-time setup in
		/// OnAgentBuild; SSibal stays true until queued copies have been spawned at the end of
		/// deployment.
		/// </summary>
		private bool first = true;
		private bool realfirst = true;
		private bool RYT = false;
		private bool SSibal = true;
		/// <summary>
		/// Example with two teams: the first call finds 2 != 1 and raises teamcount to 2; the
		/// second call finds them equal and clears first. Picks made after that spawn copies at
		/// once instead of queuing them.
		/// </summary>
		private short teamcount = 1;
		private bool attacker = Settings.Instance.AttackerInSiege;
		private bool defender = Settings.Instance.DefenderInSiege;

		public override void OnTeamDeployed(Team team)
		{
			base.OnTeamDeployed(team);
			if (Mission.Current.Teams.Count != (int)teamcount)
			{
				teamcount++;
			}
			else
			{
				first = false;
			}
		}

		public override void OnMissionModeChange(MissionMode oldMissionMode, bool atStart)
		{
			base.OnMissionModeChange(oldMissionMode, atStart);
			// Only the switch out of Deployment mode spawns the queued copies, and nothing happens
			// when RYT is set.
			if (oldMissionMode != MissionMode.Deployment || RYT)
			{
				return;
			}
			if (myparty0 != null)
			{
				myparty0.StringId = "QuadenoParty0";
				myparty0.SetCustomName(new TextObject("{=RYB00}Support Party"));
			}
			if (myparty1 != null)
			{
				myparty1.StringId = "QuadenoParty1";
				myparty1.SetCustomName(new TextObject("{=RYB00}Support Party"));
			}
			// Enemy-team copies go into myparty1, while player and ally copies share myparty0.
			foreach (KeyValuePair<Agent, Banner> item in ryblist0)
			{
				NewProcess(myparty0, item.Key, item.Value, Mission.Current.PlayerTeam);
			}
			foreach (KeyValuePair<Agent, Banner> item2 in ryblist1)
			{
				NewProcess(myparty1, item2.Key, item2.Value, Mission.Current.PlayerEnemyTeam);
			}
			foreach (KeyValuePair<Agent, Banner> item3 in ryblist2)
			{
				NewProcess(myparty0, item3.Key, item3.Value, Mission.Current.PlayerAllyTeam);
			}
			// Copies spawned from here on no longer swap places with their source agent.
			SSibal = false;
		}

		public override void OnAgentBuild(Agent agent, Banner banner)
		{
			base.OnAgentBuild(agent, banner);
			// One-time setup on the first agent build. If a mission behavior with the given type
			// name is present, RYT is set and no parties are created; this first agent is not
			// processed in either case.
			if (realfirst)
			{
				foreach (MissionBehavior missionBehavior in Mission.Current.MissionBehaviors)
				{
					if (missionBehavior != null && missionBehavior.ToString() == "Raise_your_Torch.RYTCampaignSiege")
					{
						RYT = true;
						realfirst = false;
						return;
					}
				}
				myparty0 = new MobileParty();
				myparty1 = new MobileParty();
				realfirst = false;
			}
			if (!agent.IsHuman)
			{
				return;
			}
			int level = agent.Character.Level;
			bool isSoldier = agent.Character.IsSoldier;
			bool isHero = agent.Character.IsHero;
			bool playerControlled = agent.IsPlayerControlled;
			bool flag = level >= min && level <= max;
			bool flag2 = agent.Team == Mission.Current.PlayerTeam;
			// Returns early for agents whose origin is in compare (copies made by NewProcess)
			// unless RYT is set.
			if (!(RYT || !compare.Contains(agent.Origin)))
			{
				return;
			}
			// Heroes and the player are never counted. A non-soldier in range is counted only if
			// it is on the player team.
			if (!isHero && !playerControlled && flag)
			{
				if (isSoldier || flag2)
				{
					Troops(agent, banner);
				}
			}
		}

		/// <summary>
		/// Selects agents by counting and decides whether to spawn a banner-bearing copy (first
		/// loop, set) or to hand the agent itself a small banner (second loop, set2). Only the slot
		/// equal to the capped group is ever matched, so each loop touches at most one counter per
		/// call.
		/// </summary>
		public void Troops(Agent agent, Banner banner)
		{
			int num = agent.Character.DefaultFormationGroup;
			bool isAttacker = agent.Team.IsAttacker;
			// Groups 0 to 3 keep their own slot, and every higher group is folded into slot 4.
			if (num > 3)
			{
				num = 4;
			}
			for (sbyte b = 0; b < 5; b++)
			{
				if (RYT)
				{
					break;
				}
				// Attacker sides are checked before defender sides, and each is gated by its own
				// setting.
				if (num == b && set[b] > 0 && isAttacker && attacker)
				{
					atk[b]++;
					// With a threshold of 5, the first four agents only raise the counter; the
					// fifth reaches 5 and is picked, and subtracting 5 below resets the counter to
					// 0.
					if (atk[b] < set[b])
					{
						continue;
					}
					// An agent that already holds something in the extra slot is skipped without
					// lowering the counter. The counter therefore stays at or above the threshold,
					// and the next agent of that group is picked instead.
					if (!agent.Equipment[EquipmentIndex.ExtraWeaponSlot].IsEmpty)
					{
						break;
					}
					// Before all teams have deployed, the agent is added to the party roster and
					// queued for OnMissionModeChange. Afterwards, it is copied at once.
					if (first)
					{
						if (agent.Team == Mission.Current.PlayerTeam)
						{
							myparty0.AddElementToMemberRoster((CharacterObject)agent.Character, 1);
							ryblist0.Add(agent, banner);
						}
						else if (agent.Team == Mission.Current.PlayerEnemyTeam)
						{
							myparty1.AddElementToMemberRoster((CharacterObject)agent.Character, 1);
							ryblist1.Add(agent, banner);
						}
						else if (agent.Team == Mission.Current.PlayerAllyTeam)
						{
							myparty0.AddElementToMemberRoster((CharacterObject)agent.Character, 1);
							ryblist2.Add(agent, banner);
						}
					}
					else
					{
						if (agent.Team == Mission.Current.PlayerTeam)
						{
							myparty0.AddElementToMemberRoster((CharacterObject)agent.Character, 1);
							NewProcess(myparty0, agent, banner, Mission.Current.PlayerTeam);
						}
						else if (agent.Team == Mission.Current.PlayerEnemyTeam)
						{
							myparty1.AddElementToMemberRoster((CharacterObject)agent.Character, 1);
							NewProcess(myparty1, agent, banner, Mission.Current.PlayerEnemyTeam);
						}
						else if (agent.Team == Mission.Current.PlayerAllyTeam)
						{
							myparty0.AddElementToMemberRoster((CharacterObject)agent.Character, 1);
							NewProcess(myparty0, agent, banner, Mission.Current.PlayerAllyTeam);
						}
					}
					// The counter is lowered even when the agent's team matches none of the three
					// branches, so such an agent uses up a pick without producing a copy.
					atk[b] -= set[b];
					break;
				}
				if (num == b && set[b] > 0 && !isAttacker && defender)
				{
					def[b]++;
					if (def[b] < set[b])
					{
						continue;
					}
					if (!agent.Equipment[EquipmentIndex.ExtraWeaponSlot].IsEmpty)
					{
						break;
					}
					if (first)
					{
						if (agent.Team == Mission.Current.PlayerTeam)
						{
							myparty0.AddElementToMemberRoster((CharacterObject)agent.Character, 1);
							ryblist0.Add(agent, banner);
						}
						else if (agent.Team == Mission.Current.PlayerEnemyTeam)
						{
							myparty1.AddElementToMemberRoster((CharacterObject)agent.Character, 1);
							ryblist1.Add(agent, banner);
						}
						else if (agent.Team == Mission.Current.PlayerAllyTeam)
						{
							myparty0.AddElementToMemberRoster((CharacterObject)agent.Character, 1);
							ryblist2.Add(agent, banner);
						}
					}
					else
					{
						if (agent.Team == Mission.Current.PlayerTeam)
						{
							myparty0.AddElementToMemberRoster((CharacterObject)agent.Character, 1);
							NewProcess(myparty0, agent, banner, Mission.Current.PlayerTeam);
						}
						else if (agent.Team == Mission.Current.PlayerEnemyTeam)
						{
							myparty1.AddElementToMemberRoster((CharacterObject)agent.Character, 1);
							NewProcess(myparty1, agent, banner, Mission.Current.PlayerEnemyTeam);
						}
						else if (agent.Team == Mission.Current.PlayerAllyTeam)
						{
							myparty0.AddElementToMemberRoster((CharacterObject)agent.Character, 1);
							NewProcess(myparty0, agent, banner, Mission.Current.PlayerAllyTeam);
						}
					}
					def[b] -= set[b];
					break;
				}
			}
			// Second, independent counting pass: a pick here equips a small banner on the agent
			// itself through Process2 instead of spawning a copy. It has no RYT check, so it still
			// runs when RYT is set.
			for (sbyte b2 = 0; b2 < 5; b2++)
			{
				if (num == b2 && set2[b2] > 0 && isAttacker && attacker)
				{
					atk2[b2]++;
					if (!(atk2[b2] < set2[b2]))
					{
						if (!agent.Equipment[EquipmentIndex.ExtraWeaponSlot].IsEmpty)
						{
							break;
						}
						Process2(agent, banner);
						atk2[b2] -= set2[b2];
					}
					break;
				}
				if (num == b2 && set2[b2] > 0 && !isAttacker && defender)
				{
					def2[b2]++;
					if (!(def2[b2] < set2[b2]))
					{
						if (!agent.Equipment[EquipmentIndex.ExtraWeaponSlot].IsEmpty)
						{
							break;
						}
						Process2(agent, banner);
						def2[b2] -= set2[b2];
					}
					break;
				}
			}
		}

		/// <summary>
		/// Spawns a copy of agent for team as a reinforcement with the same formation, banner,
		/// clothing colors, position and facing, but without a horse. Its origin is tied to
		/// Bearparty.
		/// </summary>
		public void NewProcess(MobileParty Bearparty, Agent agent, Banner banner, Team team)
		{
			QuadenoOrigin quadenoOrigin = new QuadenoOrigin(Bearparty.Party, (CharacterObject)agent.Character, banner, agent.ClothingColor1, agent.ClothingColor2, -1, default(UniqueTroopDescriptor), false);
			IAgentOriginBase agentOriginBase = quadenoOrigin;
			AgentBuildData agentBuildData = new AgentBuildData(agentOriginBase);
			// The origin is registered before SpawnAgent, so that when OnAgentBuild sees the new
			// agent it returns early and the copy is never counted or copied again.
			compare.Add(agentOriginBase);
			agentBuildData = agentBuildData.Team(team).Formation(agent.Formation).IsReinforcement(isReinforcement: true).Banner(banner)
				.ClothingColor1(agent.ClothingColor1)
				.ClothingColor2(agent.ClothingColor2);
			Agent agent2 = Mission.Current.SpawnAgent(agentBuildData.InitialPosition(agent.Position).InitialDirection(agent.GetMovementDirection()).NoHorses(noHorses: true));
			// The carried banner item is chosen from the source agent's culture and uses the
			// source origin's banner, not the banner argument.
			MissionWeapon weapon = NewBanner(agent, agent.Origin.Banner);
			Process(agent2, banner);
			agent2.EquipWeaponToExtraSlotAndWield(ref weapon);
			agent2.SetWatchState(Agent.WatchState.Alarmed);
			// Only on attacking teams and only while SSibal is true does the copy trade formation
			// positions with its source agent.
			if (SSibal && team.IsAttacker)
			{
				agent2.Formation.SwitchUnitLocations(agent, agent2);
			}
		}

		/// <summary>
		/// Builds a banner item named RYB_&lt;culture&gt;_&lt;index&gt; with an optional tier
		/// suffix. A null or unreadable culture id, or a culture with no such items, falls back to
		/// "default".
		/// </summary>
		public MissionWeapon NewBanner(Agent agent, Banner banner)
		{
			string text = "default";
			try
			{
				if (agent.Character.Culture.StringId == null)
				{
					text = "default";
				}
				else
				{
					text = agent.Character.Culture.StringId;
				}
			}
			catch
			{
				text = "default";
			}
			int num = Howmuch(text);
			if (num == 0)
			{
				text = "default";
				num = Howmuch("default");
			}
			// The index is random in [0, num). For example, if items 0 through 4 exist, num is 5
			// and i is 0 to 4.
			int i = random.Next(num);
			string text2 = null;
			// Only index 3 can get a suffix, based on the general's clan. Tier 5 or higher gives
			// _t2 or _t3 at even odds; tier 3 or 4 gives _t2 half the time and otherwise no
			// suffix; lower tiers get none.
			if (i == 3 && agent.Origin != null && agent.Origin.BattleCombatant != null && agent.Origin.BattleCombatant.General != null)
			{
				CharacterObject characterObject = (CharacterObject)agent.Origin.BattleCombatant.General;
				if (characterObject != null && characterObject.HeroObject != null && characterObject.HeroObject.Clan != null)
				{
					int num2 = random.Next(2);
					if (characterObject.HeroObject.Clan.Tier >= 5)
					{
						if (num2 == 0)
						{
							text2 = "_t2";
						}
						else
						{
							text2 = "_t3";
						}
					}
					else if (characterObject.HeroObject.Clan.Tier >= 3 && num2 == 0)
					{
						text2 = "_t2";
					}
				}
			}
			string objectName = "RYB_" + text + "_" + i + text2;
			return new MissionWeapon(MBObjectManager.Instance.GetObject<ItemObject>(objectName), null, banner);
		}

		/// <summary>
		/// Counts the consecutive items RYB_&lt;Culture&gt;_0, _1 and so on. It returns the first
		/// missing index, treats an exception as missing, and caps the result at 10. If _0 through
		/// _3 exist but _4 does not, it returns 4.
		/// </summary>
		public int Howmuch(string Culture)
		{
			for (int i = 0; i < 10; i++)
			{
				string objectName = "RYB_" + Culture + "_" + i;
				try
				{
					if (!MBObjectManager.Instance.ContainsObject<ItemObject>(objectName))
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

		/// <summary>
		/// Trims the copy's four weapon slots down to one-handed axes, swords, daggers, maces and
		/// shields. If no melee weapon is left, it puts a level-based weapon into the first empty
		/// slot.
		/// </summary>
		public void Process(Agent agent, Banner banner)
		{
			MissionEquipment equipment = agent.Equipment;
			for (sbyte b = 0; b < 4; b = (sbyte)(b + 1))
			{
				if (!equipment[b].IsEmpty && equipment[b].Item.PrimaryWeapon.WeaponClass != WeaponClass.OneHandedAxe && equipment[b].Item.PrimaryWeapon.WeaponClass != WeaponClass.OneHandedSword && equipment[b].Item.PrimaryWeapon.WeaponClass != WeaponClass.Dagger && equipment[b].Item.PrimaryWeapon.WeaponClass != WeaponClass.SmallShield && equipment[b].Item.PrimaryWeapon.WeaponClass != WeaponClass.LargeShield && equipment[b].Item.PrimaryWeapon.WeaponClass != WeaponClass.Mace)
				{
					agent.RemoveEquippedWeapon((EquipmentIndex)b);
				}
			}
			// Breaks at the first slot holding a kept non-shield weapon. Reaching slot 3 means
			// every slot is empty or holds a shield, since the first loop already removed throwing
			// weapons.
			for (sbyte b2 = 0; b2 < 4; b2 = (sbyte)(b2 + 1))
			{
				if (!equipment[b2].IsEmpty && equipment[b2].Item.PrimaryWeapon.WeaponClass != WeaponClass.SmallShield && equipment[b2].Item.PrimaryWeapon.WeaponClass != WeaponClass.LargeShield && equipment[b2].Item.PrimaryWeapon.WeaponClass != WeaponClass.Javelin && equipment[b2].Item.PrimaryWeapon.WeaponClass != WeaponClass.ThrowingAxe && equipment[b2].Item.PrimaryWeapon.WeaponClass != WeaponClass.ThrowingKnife && equipment[b2].Item.PrimaryWeapon.WeaponClass != WeaponClass.Stone)
				{
					break;
				}
				if (b2 != 3)
				{
					continue;
				}
				for (sbyte b3 = 0; b3 < 4; b3 = (sbyte)(b3 + 1))
				{
					if (equipment[b3].IsEmpty)
					{
						int level = agent.Character.Level;
						// Level brackets: 1–6, 7–11, 12–16, 17–21, 22–26, and above 26. For
						// example, a level-15 agent falls in the third bracket. A level of 0 or
						// below equips nothing.
						if (level >= 1 && level <= 6)
						{
							MissionWeapon weapon = new MissionWeapon(MBObjectManager.Instance.GetObject<ItemObject>("peasant_sickle_1_t1"), null, null);
							agent.EquipWeaponWithNewEntity((EquipmentIndex)b3, ref weapon);
						}
						else if (level > 6 && level <= 11)
						{
							MissionWeapon weapon2 = new MissionWeapon(MBObjectManager.Instance.GetObject<ItemObject>("sturgia_sword_1_t2"), null, null);
							agent.EquipWeaponWithNewEntity((EquipmentIndex)b3, ref weapon2);
						}
						else if (level > 11 && level <= 16)
						{
							MissionWeapon weapon3 = new MissionWeapon(MBObjectManager.Instance.GetObject<ItemObject>("bastard_sword_t2"), null, null);
							agent.EquipWeaponWithNewEntity((EquipmentIndex)b3, ref weapon3);
						}
						else if (level > 16 && level <= 21)
						{
							MissionWeapon weapon4 = new MissionWeapon(MBObjectManager.Instance.GetObject<ItemObject>("vlandia_sword_1_t2"), null, null);
							agent.EquipWeaponWithNewEntity((EquipmentIndex)b3, ref weapon4);
						}
						else if (level > 21 && level <= 26)
						{
							MissionWeapon weapon5 = new MissionWeapon(MBObjectManager.Instance.GetObject<ItemObject>("ambassador_sword_t3"), null, null);
							agent.EquipWeaponWithNewEntity((EquipmentIndex)b3, ref weapon5);
						}
						else if (level > 26)
						{
							MissionWeapon weapon6 = new MissionWeapon(MBObjectManager.Instance.GetObject<ItemObject>("aserai_sword_6_t4"), null, null);
							agent.EquipWeaponWithNewEntity((EquipmentIndex)b3, ref weapon6);
						}
						break;
					}
				}
				break;
			}
		}

		/// <summary>
		/// Gives the agent a small banner in the extra slot unless that slot is already used.
		/// </summary>
		public void Process2(Agent agent, Banner banner)
		{
			string text = null;
			if (!agent.Equipment[EquipmentIndex.ExtraWeaponSlot].IsEmpty)
			{
				return;
			}
			MissionEquipment equipment = agent.Equipment;
			for (sbyte b = 0; b < 4; b = (sbyte)(b + 1))
			{
				// Any polearm in slots 0–3 adds the "r" suffix to the item name, so RYB_small_2
				// becomes RYB_small_2r.
				if (!equipment[b].IsEmpty && (equipment[b].Item.PrimaryWeapon.WeaponClass == WeaponClass.LowGripPolearm || equipment[b].Item.PrimaryWeapon.WeaponClass == WeaponClass.OneHandedPolearm || equipment[b].Item.PrimaryWeapon.WeaponClass == WeaponClass.TwoHandedPolearm))
				{
					text = "r";
					break;
				}
			}
			string objectName = (string)("RYB_small_" + random.Next(Howmuch("small"))) + text;
			MissionWeapon weapon = new MissionWeapon(MBObjectManager.Instance.GetObject<ItemObject>(objectName), null, banner);
			agent.EquipWeaponWithNewEntity(EquipmentIndex.ExtraWeaponSlot, ref weapon);
		}

		/// <summary>
		/// endbutton makes sure both support parties are removed only once, even if this runs more
		/// than once.
		/// </summary>
		protected override void OnEndMission()
		{
			base.OnEndMission();
			if (!endbutton)
			{
				if (myparty0 != null)
				{
					myparty0.RemoveParty();
				}
				if (myparty1 != null)
				{
					myparty1.RemoveParty();
				}
				endbutton = true;
			}
		}
	}
}
