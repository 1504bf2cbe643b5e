// Stand-in for the game's agents in TaleWorlds.MountAndBlade, which can't be had here: what the
// module calls, with the state the host side reads back (slots, the wielded slot, health).
using TaleWorlds.Core;
using TaleWorlds.Library;

namespace TaleWorlds.MountAndBlade
{
    public struct MissionWeapon
    {
        public MissionWeapon(ItemObject item, ItemModifier itemModifier, Banner banner) => Item = item;

        public ItemObject Item { get; }
        public bool IsEmpty => Item == null;
    }

    /// <summary>The weapons an agent carries in battle: slots 0 to 3 and the extra slot 4.</summary>
    public class MissionEquipment
    {
        private readonly MissionWeapon[] _slots = new MissionWeapon[5];

        internal MissionEquipment(Equipment spawnEquipment, Banner banner)
        {
            for (int i = 0; i < _slots.Length; i++)
            {
                _slots[i] = new MissionWeapon(spawnEquipment[i].Item, null, banner);
            }
        }

        public MissionWeapon this[int index]
        {
            get => _slots[index];
            internal set => _slots[index] = value;
        }

        public MissionWeapon this[EquipmentIndex index]
        {
            get => _slots[(int)index];
            internal set => _slots[(int)index] = value;
        }
    }

    public interface IAgentOriginBase
    {
        Banner Banner { get; }
    }

    internal class AgentOrigin : IAgentOriginBase
    {
        public AgentOrigin(Banner banner) => Banner = banner;

        public Banner Banner { get; }
    }

    public class Agent
    {
        public enum ControllerType { AI, Player }

        public enum WeaponWieldActionType { Instant, InstantAfterPickUp, WithAnimationUninterruptible }

        public delegate void OnAgentHealthChangedDelegate(Agent agent, float oldHealth, float newHealth);

        private readonly Mission _mission;
        private ControllerType _controller;
        private float _health = 100f;

        internal Agent(Mission mission, BasicCharacterObject character, Equipment spawnEquipment, Team team, Banner banner,
            ControllerType controller, bool hasMount)
        {
            _mission = mission;
            _controller = controller;
            Character = character;
            SpawnEquipment = spawnEquipment;
            Equipment = new MissionEquipment(spawnEquipment, banner);
            Team = team;
            Origin = new AgentOrigin(banner);
            HasMount = hasMount;
            WieldInitialWeapons(WeaponWieldActionType.Instant);
        }

        public event OnAgentHealthChangedDelegate OnAgentHealthChanged;

        public static Agent Main => Mission.Current?.MainAgent;

        public BasicCharacterObject Character { get; }
        public bool IsHuman => Character != null;
        public Team Team { get; }
        public Formation Formation { get; internal set; }
        public Equipment SpawnEquipment { get; }
        public MissionEquipment Equipment { get; }
        public IAgentOriginBase Origin { get; }
        public bool HasMount { get; }
        public Vec3 Position { get; set; }
        public AgentState State { get; internal set; }
        /// <summary>The slot in the agent's hands, or None.</summary>
        public EquipmentIndex WieldedSlot { get; private set; }
        public bool IsPlayerControlled => Controller == ControllerType.Player;

        /// <summary>A change tells every behaviour; the player's agent becomes Main.</summary>
        public ControllerType Controller
        {
            get => _controller;
            set
            {
                ControllerType oldController = _controller;
                _controller = value;
                if (value == ControllerType.Player)
                {
                    _mission.MainAgent = this;
                }
                _mission.ForEachBehavior(b => b.OnAgentControllerChanged(this, oldController));
            }
        }

        public float Health
        {
            get => _health;
            set
            {
                float oldHealth = _health;
                _health = value;
                OnAgentHealthChanged?.Invoke(this, oldHealth, value);
            }
        }

        public bool IsActive() => State == AgentState.Active;

        public void EquipWeaponWithNewEntity(EquipmentIndex slotIndex, ref MissionWeapon weapon) => Equipment[slotIndex] = weapon;

        public void EquipWeaponToExtraSlotAndWield(ref MissionWeapon weapon)
        {
            EquipWeaponWithNewEntity(EquipmentIndex.ExtraWeaponSlot, ref weapon);
            TryToWieldWeaponInSlot(EquipmentIndex.ExtraWeaponSlot, WeaponWieldActionType.InstantAfterPickUp, false);
        }

        public void TryToWieldWeaponInSlot(EquipmentIndex slotIndex, WeaponWieldActionType type, bool removeOldWeaponFromSlot)
        {
            if (!Equipment[slotIndex].IsEmpty)
            {
                WieldedSlot = slotIndex;
            }
        }

        /// <summary>Takes up the first weapon of slots 0 to 3 again; the extra slot keeps its item.</summary>
        public void WieldInitialWeapons(WeaponWieldActionType type)
        {
            WieldedSlot = EquipmentIndex.None;
            for (int i = 0; i < 4; i++)
            {
                if (!Equipment[i].IsEmpty)
                {
                    WieldedSlot = (EquipmentIndex)i;
                    break;
                }
            }
        }

        public void RemoveEquippedWeapon(EquipmentIndex slotIndex)
        {
            Equipment[slotIndex] = default(MissionWeapon);
            if (WieldedSlot == slotIndex)
            {
                WieldedSlot = EquipmentIndex.None;
            }
        }
    }
}
