/*
 * Settings read from an XML file through XmlSerializer. Element names must match the public
 * property names, and missing elements keep their default values.
 */
using System.IO;
using System.Xml.Serialization;

namespace Telrino.OnTime.Settings
{
    public class AppSettings
    {
        public string SecurityToken { get; set; }
        public string ConString { get; set; }
        public bool EnterpriseRequiresSSL { get; set; }

        public static AppSettings Deserialize(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                return (AppSettings)new XmlSerializer(typeof(AppSettings)).Deserialize(stream);
            }
        }
    }
}
