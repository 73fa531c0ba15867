namespace PSX.NET.MSFS.Client
{
    /// <summary>
    /// What the sim object link does: nothing, publish the sim's traffic, or show the router's.
    /// </summary>
    public enum SimObjectRouterMode
    {
        Disabled,
        Publish,
        Subscribe
    }

    /// <summary>
    /// The client's settings, kept as XML in the user profile folder.
    /// </summary>
    public class Settings
    {
        public int SettingsVersion { get; set; }
        public SimObjectRouterMode SimObjectRouterMode { get; set; }
        public string UserObjectRouterIP { get; set; }
        public string SimObjectRouterIP { get; set; }
        public int ZoomPercent { get; set; }
        public bool SetZoom { get; set; }
        public bool ActivateMSFSAndMinimiseOnStartup { get; set; }

        public int LatestVersion()
        {
            return 1;
        }

        /// <summary>
        /// Both routers on this machine, the sim object link off, the camera zoom left alone.
        /// </summary>
        public void SetDefaults()
        {
            SimObjectRouterMode = SimObjectRouterMode.Disabled;
            UserObjectRouterIP = "127.0.0.1";
            SimObjectRouterIP = "127.0.0.1";
            ZoomPercent = 50;
            SetZoom = false;
            ActivateMSFSAndMinimiseOnStartup = false;
        }
    }
}
