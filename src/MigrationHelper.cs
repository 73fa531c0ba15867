using PSX.NET.MSFS.Shared;
using System;
using System.IO;

namespace PSX.NET.MSFS.Client
{
    internal static class MigrationHelper
    {
        private const string SettingsName = "PSX.NET.MSFS.Client";

        /// <summary>
        /// Moves a settings file that an earlier version left in the program's folder into the
        /// user profile folder, when none is there yet.
        /// </summary>
        public static void MigrateSettingsFile()
        {
            var oldPath = XMLSettings.GetPath(SettingsName, SettingsLocation.ApplicationFolder);
            var newPath = XMLSettings.GetPath(SettingsName, SettingsLocation.UserProfileFolder);
            if (!File.Exists(oldPath) || File.Exists(newPath))
            {
                return;
            }

            try
            {
                File.Move(oldPath, newPath);
            }
            catch (UnauthorizedAccessException)
            {
                // Where the program's folder can't be written to, the file stays there and the
                // settings lookup finds it in that folder.
            }
        }
    }
}
