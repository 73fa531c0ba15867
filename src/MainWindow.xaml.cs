/*
 * Builds the client's main window. It loads or creates the XML settings, then wires the sim link
 * and both router links around one shared publish queue. Once the window is loaded, it hooks the
 * window procedure so sim messages are pumped on the UI thread. Two timers then poll link state
 * into the view model every second and the cursor position every two seconds. The sim link is
 * constructed before either router link, because both take it as a dependency.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using PSX.NET.MSFS.Shared;

namespace PSX.NET.MSFS.Client
{
    public partial class MainWindow : Window
    {
        private readonly Settings settings;
        private readonly MainWindowViewModel viewModel = new MainWindowViewModel();
        private readonly System.Timers.Timer twoSecondTimer = new System.Timers.Timer();
        private readonly System.Timers.Timer statusTimer = new System.Timers.Timer();

        /// <summary>
        /// Shared by the sim link and the sim object router link. The router link's publisher task
        /// drains it, so anything added here goes out to the router in arrival order.
        /// </summary>
        private readonly BlockingCollection<Object> simObjectRouterPubQueue;
        private readonly MsfsLink msfsLink;
        private readonly UserObjectRouterLink userObjectRouterLink;
        private readonly SimObjectRouterLink simObjectRouterLink;

        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        public static extern int DwmSetWindowAttribute(
            IntPtr hwnd, int attr, ref bool attrValue, int attrSize);

        public MainWindow()
        {
            InitializeComponent();
            this.DataContext = viewModel;

            // Runs before any settings are read, so the lookup below sees the migrated file.
            MigrationHelper.MigrateSettingsFile();

            try
            {
                // On first run no file exists. Defaults are written to the user profile folder and
                // then loaded back like any other file, so both paths leave settings as read from
                // disk.
                var settingsLocation = XMLSettings.GetLocation("PSX.NET.MSFS.Client");
                if(settingsLocation == SettingsLocation.NotFound)
                {
                    settings = new Settings();
                    settings.SetDefaults();

                    XMLSettings.Save(settings, "PSX.NET.MSFS.Client", SettingsLocation.UserProfileFolder);
                    settingsLocation = SettingsLocation.UserProfileFolder;
                }

                settings = XMLSettings.Load<Settings>("PSX.NET.MSFS.Client", settingsLocation);
                // Every start rewrites the file with the latest version number, even when nothing
                // else changed.
                settings.SettingsVersion = settings.LatestVersion();

                XMLSettings.Save(settings, "PSX.NET.MSFS.Client", settingsLocation);
            }
            catch
            {
                // A settings file that can't be read leaves the defaults in use; one that was read
                // but can't be written keeps its values.
                if (settings == null)
                {
                    settings = new Settings();
                    settings.SetDefaults();
                }
            }

            
            simObjectRouterPubQueue = new BlockingCollection<object>();

            msfsLink = new MsfsLink(simObjectRouterPubQueue);
            userObjectRouterLink = new UserObjectRouterLink(msfsLink);
            simObjectRouterLink = new SimObjectRouterLink(simObjectRouterPubQueue, msfsLink);
            // Shows the sim object link as disconnected in the configured mode. Outside Subscribe
            // mode, the status timer never changes this again.
            viewModel.SimObjectLink(false, settings.SimObjectRouterMode);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Uses Application.Current.MainWindow rather than this. The hook is added before
            // Connect is given the handle, so messages posted to that handle are routed to
            // WndProc.
            IntPtr handle = new WindowInteropHelper(Application.Current.MainWindow).Handle;
            var win = HwndSource.FromHwnd(handle);
            win.AddHook(WndProc);

            msfsLink.Connect(handle, settings.SimObjectRouterMode);
            msfsLink.cameraZoom = settings.ZoomPercent;
            msfsLink.setZoom = settings.SetZoom;

            userObjectRouterLink.Start(settings);
            simObjectRouterLink.Start(settings);

            // System.Timers.Timer raises Elapsed on thread pool threads, not on the UI thread.
            statusTimer.Elapsed += StatusTimer_Event;
            statusTimer.Interval = 1000;
            statusTimer.Enabled = true;
            
            twoSecondTimer.Elapsed += TwoSecondTimer_Event;
            twoSecondTimer.Interval = 2000;
            twoSecondTimer.Enabled = true;
            
            var attribute = 20;
            bool enabled = true;
            int attributeSize = Marshal.SizeOf(enabled); // 4 byte size for BOOL

            DwmSetWindowAttribute(
                new WindowInteropHelper(this).Handle,
                attribute,
                ref enabled,
                attributeSize);

            if(settings.ActivateMSFSAndMinimiseOnStartup)
            {
                this.WindowState = WindowState.Minimized;
                MsfsAutomation.ActivateWindow();
            }
        }

        /// <summary>
        /// Each press of D opens another independent debug window, and all of them share the same
        /// router link instance and its cache.
        /// </summary>
        private void Window_KeyUp(object sender, KeyEventArgs e)
        {
            // open an additional debug window on pressing D

            if(e.Key == Key.D)
            {
                var debugWindow = new DebugWindow(simObjectRouterLink);
                debugWindow.Show();
            }
        }

        private IntPtr WndProc(
            IntPtr hwnd,
            int msg,
            IntPtr wParam,
            IntPtr lParam,
            ref bool handled)
        {
            // Other messages stay unhandled so WPF processes them normally.
            handled = false;

            try
            {
                switch (msg)
                {
                    // The window message that the sim link connects with triggers the sim message
                    // pump.
                    case MsfsLink.WM_USER_SIMCONNECT:
                        // If this throws, the exception is swallowed below before handled is set,
                        // so the message is passed on as unhandled.
                        msfsLink.MsfsReceiveMessage();
                        handled = true;
                        break;
                    default:
                        break;
                }
            }
            catch { }

            return IntPtr.Zero;
        }

        private void StatusTimer_Event(Object sender, System.Timers.ElapsedEventArgs e)
        {
            // Runs on a timer thread once a second and writes the view model directly.
            viewModel.UserObjectLink(userObjectRouterLink.Connected);
            viewModel.MsfsLink(msfsLink.Connected);
            // Connected is only refreshed in Subscribe mode, because only the subscriber task
            // records received messages. Other modes keep the disconnected state set in the
            // constructor.
            if(settings.SimObjectRouterMode == SimObjectRouterMode.Subscribe)
            {
                viewModel.SimObjectLink(simObjectRouterLink.Connected, settings.SimObjectRouterMode);
            }

            if (settings.SimObjectRouterMode == SimObjectRouterMode.Subscribe)
            {
                viewModel.SimObjectDebug = $"SimObjects: {simObjectRouterLink.SimObjects.Count}, router messages: {simObjectRouterLink.MessagesReceivedFromRouter}";
            }
            else
            {
                viewModel.SimObjectDebug = "";
            }
        }

        private void TwoSecondTimer_Event(Object sender, System.Timers.ElapsedEventArgs e)
        {
            // Invoke blocks the timer thread until the delegate has run on the UI thread.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                var cursorLocation = System.Windows.Forms.Control.MousePosition;
                viewModel.MouseDebug = $"X:{cursorLocation.X} Y:{cursorLocation.Y}"; 
            }));
        }
    }
}
