/*
 * Loads the mod's XML settings into the shared Settings instance when the module loads. Then, for
 * each combat mission that has a deployment controller, it attaches one banner behaviour, picked
 * by whether siege deployment is present.
 */
using System.IO;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using System.Linq;


namespace Raise_your_Banner
{
    public class Main : MBSubModuleBase
    {
        protected override void OnSubModuleLoad()
        {
            base.OnSubModuleLoad();
            // Any exception from opening or parsing the file propagates out of this method, and
            // the Instance setter turns a null result into a default Settings.
            Settings.Instance = SettingsLoader.LoadSettings(Path.Combine(BasePath.Name, "Modules", "RaiseYourBanner", "config.xml"));

        }
        public override void OnMissionBehaviorInitialize(Mission mission)
        {
            base.OnMissionBehaviorInitialize(mission);
            bool is_combat = Mission.Current.CombatType == Mission.MissionCombatType.Combat;
            if (is_combat)
            {
                // Deployment-controlled battles split into sieges, which use RYBSiege, and other
                // battles, which use RYBField.
                bool has_deployment = Mission.Current.MissionLogics.OfType<DeploymentMissionController>().Any();
                // Combat missions without a DeploymentMissionController get no behaviour.
                if (has_deployment)
                {
                    bool is_siege = Mission.Current.MissionLogics.OfType<SiegeDeploymentMissionController>().Any();
                    if (is_siege)
                    {
                        mission.AddMissionBehavior(new RYBSiege());
                    }
                    else
                    {
                        mission.AddMissionBehavior(new RYBField());
                    }
                }
            }
        }
    }
}
