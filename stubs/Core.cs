// Stand-in for the game's TaleWorlds.Core and TaleWorlds.ObjectSystem, which can't be had here:
// only what the module and its host side call.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace TaleWorlds.Core
{
    public enum MissionMode { StartUp, Battle, Deployment }

    public enum FormationClass { Infantry, Ranged, Cavalry, HorseArcher, Skirmisher, HeavyInfantry, LightCavalry, HeavyCavalry }

    public enum WeaponClass { Undefined, OneHandedSword, TwoHandedSword, OneHandedPolearm, TwoHandedPolearm, Bow, ThrowingAxe, ThrowingKnife, Javelin, Banner }

    public enum EquipmentIndex { None = -1, Weapon0, Weapon1, Weapon2, Weapon3, ExtraWeaponSlot }

    public enum AgentState { Active, Killed }

    public class BasicCultureObject : MBObjectBase
    {
        public BasicCultureObject(string stringId) : base(stringId) { }
    }

    public class BasicCharacterObject
    {
        public int Level { get; set; }
        public bool IsSoldier { get; set; }
        public bool IsHero { get; set; }
        public FormationClass DefaultFormationClass { get; set; }
        public int DefaultFormationGroup => (int)DefaultFormationClass;
        public BasicCultureObject Culture { get; set; }
    }

    public class WeaponComponentData
    {
        public WeaponClass WeaponClass { get; set; }
    }

    public class ItemObject : MBObjectBase
    {
        public ItemObject(string stringId, string name, WeaponClass weaponClass) : base(stringId)
        {
            Name = new TextObject(name);
            PrimaryWeapon = new WeaponComponentData { WeaponClass = weaponClass };
        }

        public TextObject Name { get; }
        public WeaponComponentData PrimaryWeapon { get; }
    }

    public class ItemModifier { }

    /// <summary>A side's heraldry, carried by its troops and their flags.</summary>
    public class Banner { }

    public struct EquipmentElement
    {
        public EquipmentElement(ItemObject item) => Item = item;

        public ItemObject Item { get; }
        public bool IsEmpty => Item == null;
    }

    /// <summary>What a character spawns with: the weapon slots 0 to 3 and the extra slot 4.</summary>
    public class Equipment
    {
        private readonly EquipmentElement[] _slots = new EquipmentElement[5];

        public EquipmentElement this[int index]
        {
            get => _slots[index];
            set => _slots[index] = value;
        }

        public EquipmentElement this[EquipmentIndex index]
        {
            get => _slots[(int)index];
            set => _slots[(int)index] = value;
        }

        public Equipment Clone(bool cloneWithoutWeapons = false)
        {
            Equipment clone = new Equipment();
            if (!cloneWithoutWeapons)
            {
                _slots.CopyTo(clone._slots, 0);
            }
            return clone;
        }
    }

    public struct Blow { }

    public struct AttackCollisionData { }

    public class MissionResult { }
}

namespace TaleWorlds.ObjectSystem
{
    using TaleWorlds.Core;

    public abstract class MBObjectBase
    {
        protected MBObjectBase(string stringId) => StringId = stringId;

        public string StringId { get; }
    }

    /// <summary>Holds the game's objects by id, as the module's XML files define them.</summary>
    public class MBObjectManager
    {
        private readonly Dictionary<string, MBObjectBase> _objects = new Dictionary<string, MBObjectBase>();

        public static MBObjectManager Instance { get; } = new MBObjectManager();

        public T GetObject<T>(string objectName) where T : MBObjectBase
        {
            _objects.TryGetValue(objectName, out MBObjectBase found);
            return found as T;
        }

        public bool ContainsObject<T>(string objectName) where T : MBObjectBase => GetObject<T>(objectName) != null;

        /// <summary>Host side: registers each Item of an items file by its id, name and weapon class.</summary>
        public void LoadXml(string path)
        {
            foreach (XElement item in XDocument.Load(path).Descendants("Item"))
            {
                string weaponClass = item.Descendants("Weapon").Select(w => (string)w.Attribute("weapon_class")).FirstOrDefault();
                ItemObject itemObject = new ItemObject((string)item.Attribute("id"), (string)item.Attribute("name"),
                    weaponClass == null ? WeaponClass.Undefined : (WeaponClass)System.Enum.Parse(typeof(WeaponClass), weaponClass));
                _objects[itemObject.StringId] = itemObject;
            }
        }
    }
}
