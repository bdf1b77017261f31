using System;
using System.IO;
using System.Xml.Serialization;

namespace SyreLix
{
    /// <summary>
    /// Base of the XML-serializable panel settings. Each device's settings are kept in one XML file
    /// under the user's application-data folder: SyreLix/deviceType/deviceName.xml.
    /// </summary>
    public class DevicePanelSettings
    {
        /// <summary>
        /// Reads the settings stored for a device.
        /// </summary>
        /// <param name="type">The settings type to deserialize.</param>
        /// <param name="deviceType">The device type, such as "ED4".</param>
        /// <param name="deviceName">The device's name.</param>
        /// <returns>The stored object, or null when nothing is stored for the device or it could not be read.</returns>
        public static object XmlRead(Type type, string deviceType, string deviceName)
        {
            try
            {
                using (StreamReader reader = new StreamReader(SettingsPath(deviceType, deviceName)))
                {
                    return new XmlSerializer(type).Deserialize(reader);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Writes this object, as its own type, as the settings of a device.
        /// </summary>
        /// <param name="deviceType">The device type, such as "ED4".</param>
        /// <param name="deviceName">The device's name.</param>
        /// <returns>True on success.</returns>
        public bool XmlWrite(string deviceType, string deviceName)
        {
            try
            {
                string path = SettingsPath(deviceType, deviceName);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (StreamWriter writer = new StreamWriter(path))
                {
                    new XmlSerializer(GetType()).Serialize(writer, this);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static string SettingsPath(string deviceType, string deviceName)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SyreLix", deviceType, deviceName + ".xml");
        }
    }
}
