/*
 * Runs the settings load sequence against real files, with XDG_CONFIG_HOME pointed at a fresh
 * temporary folder so the user profile copy lands there. The application folder copy is deleted
 * around each test. The first test starts with no file and expects defaults written and stamped
 * with the latest version. The second seeds an old file in the application folder and expects
 * migration to move it with its values. The third checks the status text MainWindowViewModel gives
 * for each router mode.
 */
using PSX.NET.MSFS.Shared;
using Xunit;

namespace PSX.NET.MSFS.Client.Tests
{
    /// <summary>
    /// The settings sequence as MainWindow runs it, with the user profile folder pointed at a
    /// temporary folder.
    /// </summary>
    public class SettingsTests : IDisposable
    {
        private const string Name = "PSX.NET.MSFS.Client";
        private readonly string userProfileFolder = Directory.CreateTempSubdirectory().FullName;
        /// <summary>
        /// Read in a field initializer, before the constructor overwrites the variable, so Dispose
        /// can put it back; a null here makes Dispose remove the variable again.
        /// </summary>
        private readonly string oldConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        public SettingsTests()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", userProfileFolder);
            // A file left in the application folder would turn the first-run test into a
            // migration, so it is removed before and after each test.
            File.Delete(XMLSettings.GetPath(Name, SettingsLocation.ApplicationFolder));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldConfigHome);
            File.Delete(XMLSettings.GetPath(Name, SettingsLocation.ApplicationFolder));
            Directory.Delete(userProfileFolder, true);
        }

        /// <summary>
        /// MainWindow's constructor, line by line.
        /// </summary>
        private static Settings LoadAsMainWindowDoes()
        {
            // Migration runs before GetLocation, so a file moved out of the application folder is
            // found in the user profile and not replaced by defaults.
            MigrationHelper.MigrateSettingsFile();
            var settingsLocation = XMLSettings.GetLocation(Name);
            if (settingsLocation == SettingsLocation.NotFound)
            {
                var defaults = new Settings();
                defaults.SetDefaults();
                XMLSettings.Save(defaults, Name, SettingsLocation.UserProfileFolder);
                settingsLocation = SettingsLocation.UserProfileFolder;
            }
            var settings = XMLSettings.Load<Settings>(Name, settingsLocation);
            // Each load stamps the latest version and saves back to where it was read, which is
            // what both file tests look for in the saved file.
            settings.SettingsVersion = settings.LatestVersion();
            XMLSettings.Save(settings, Name, settingsLocation);
            return settings;
        }

        [Fact]
        public void TheFirstRunWritesTheDefaultsToTheUserProfile()
        {
            var settings = LoadAsMainWindowDoes();

            Assert.Equal(("127.0.0.1", "127.0.0.1", SimObjectRouterMode.Disabled, false),
                (settings.UserObjectRouterIP, settings.SimObjectRouterIP, settings.SimObjectRouterMode, settings.SetZoom));
            Assert.True(File.Exists(Path.Combine(userProfileFolder, Name + ".xml")));
            Assert.Equal(settings.LatestVersion(), XMLSettings.Load<Settings>(Name, SettingsLocation.UserProfileFolder).SettingsVersion);
        }

        [Fact]
        public void AnOldFileInTheProgramsFolderMovesToTheUserProfileWithItsValues()
        {
            // Only two values are set here; both must survive the move, and the version must come
            // out as the latest.
            XMLSettings.Save(new Settings { SimObjectRouterMode = SimObjectRouterMode.Subscribe, ZoomPercent = 70 }, Name, SettingsLocation.ApplicationFolder);

            var settings = LoadAsMainWindowDoes();

            Assert.Equal(SettingsLocation.UserProfileFolder, XMLSettings.GetLocation(Name));
            Assert.False(File.Exists(XMLSettings.GetPath(Name, SettingsLocation.ApplicationFolder)));
            var saved = XMLSettings.Load<Settings>(Name, SettingsLocation.UserProfileFolder);
            Assert.Equal((SimObjectRouterMode.Subscribe, 70, settings.LatestVersion()), (saved.SimObjectRouterMode, saved.ZoomPercent, saved.SettingsVersion));
        }

        [Fact]
        public void TheSimObjectLinkLineTellsTheMode()
        {
            var viewModel = new MainWindowViewModel();
            var lines = new List<string>();
            // The handler records the status at each PropertyChanged, so the four expected lines
            // show one change per SimObjectLink call, each with its own text.
            viewModel.PropertyChanged += (sender, e) => lines.Add(viewModel.SimObjectLinkStatus);

            viewModel.SimObjectLink(true, SimObjectRouterMode.Disabled);
            viewModel.SimObjectLink(true, SimObjectRouterMode.Publish);
            viewModel.SimObjectLink(false, SimObjectRouterMode.Subscribe);
            viewModel.SimObjectLink(true, SimObjectRouterMode.Subscribe);

            Assert.Equal(new[]
            {
                "Sim object router: disabled",
                "Sim object router: publishing",
                "Sim object router: subscribing, not connected",
                "Sim object router: subscribing, connected"
            }, lines);
        }
    }
}
