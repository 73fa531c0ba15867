using System;
using System.IO;
using System.Xml.Serialization;

namespace PSX.NET.MSFS.Shared
{
    public enum SettingsLocation
    {
        NotFound,
        UserProfileFolder,
        ApplicationFolder
    }

    /// <summary>
    /// Keeps settings as XML in the file &lt;name&gt;.xml, in the user profile folder or in the
    /// program's own folder.
    /// </summary>
    public static class XMLSettings
    {
        public static string GetPath(string name, SettingsLocation location)
        {
            var folder = location == SettingsLocation.UserProfileFolder
                ? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
                : AppContext.BaseDirectory;
            return Path.Combine(folder, name + ".xml");
        }

        /// <summary>
        /// Where the settings file is, looking in the user profile folder first.
        /// </summary>
        public static SettingsLocation GetLocation(string name)
        {
            if (File.Exists(GetPath(name, SettingsLocation.UserProfileFolder)))
            {
                return SettingsLocation.UserProfileFolder;
            }
            if (File.Exists(GetPath(name, SettingsLocation.ApplicationFolder)))
            {
                return SettingsLocation.ApplicationFolder;
            }
            return SettingsLocation.NotFound;
        }

        public static T Load<T>(string name, SettingsLocation location)
        {
            using (var stream = File.OpenRead(GetPath(name, location)))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
            }
        }

        public static void Save<T>(T settings, string name, SettingsLocation location)
        {
            using (var stream = File.Create(GetPath(name, location)))
            {
                new XmlSerializer(typeof(T)).Serialize(stream, settings);
            }
        }
    }
}
