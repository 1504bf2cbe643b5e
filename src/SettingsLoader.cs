/*
 * Deserializes a Settings object from an XML file, accepting whatever name the root element has by
 * passing that name to the serializer as its root.
 */
using System.Xml;
using System.Xml.Serialization;

namespace Raise_your_Banner
{
    public static class SettingsLoader
    {
        public static Settings LoadSettings(string filepath)
        {
            Settings settings;
            using (XmlReader xmlReader = XmlReader.Create(filepath))
            {
                // MoveToContent places the reader on the root element so that its Name can be read
                // before deserializing.
                xmlReader.MoveToContent();
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(Settings), new XmlRootAttribute()
                {
                    ElementName = xmlReader.Name
                });
                settings = (Settings)xmlSerializer.Deserialize(xmlReader);
            }
            return settings;
        }
    }
}
