/*
 * Holds the mod's configuration as one shared Settings object, which the XML loader fills and the
 * siege behaviour reads. Instance never returns null; it falls back to a default object whose
 * ratios are 0 and whose siege flags are false.
 */
namespace Raise_your_Banner
{
    public class Settings
    {
        private static Settings _instance;

        public static Settings Instance
        {
            get
            {
                if (Settings._instance == null)
                {
                    Settings._instance = new Settings();
                }
                return Settings._instance;
            }
            set
            {
                Settings._instance = (value ?? new Settings());
            }
        }
        /// <summary>
        /// XmlSerializer binds these property names as XML element names, so config.xml must spell
        /// them exactly as here, and a missing element leaves the default value.
        /// </summary>
        public short Infantry { get; set; }
        public short Archer { get; set; }
        public short Cavarlry { get; set; }
        public short HorseArcher { get; set; }
        public short etc { get; set; }
        public short Infantry2 { get; set; }
        public short Archer2 { get; set; }
        public short Cavarlry2 { get; set; }
        public short HorseArcher2 { get; set; }
        public short etc2 { get; set; }
        public short MinLevel { get; set; }
        public short MaxLevel { get; set; }
        public bool ExcludeRangeUnits {  get; set; }
        public bool AttackerInSiege { get; set; }
        public bool DefenderInSiege { get; set; }
    }

}
