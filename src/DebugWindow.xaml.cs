using System.Windows;
using System.Windows.Threading;

namespace PSX.NET.MSFS.Client
{
    /// <summary>
    /// Lists the sim object router's traffic, refreshed once a second while open.
    /// </summary>
    public partial class DebugWindow : Window
    {
        private readonly DispatcherTimer refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };

        internal DebugWindow(SimObjectRouterLink simObjectRouterLink)
        {
            InitializeComponent();

            refreshTimer.Tick += (sender, e) =>
                simObjectGrid.ItemsSource = simObjectRouterLink.SimObjects.Values.OrderBy(model => model.Callsign).ToList();
            refreshTimer.Start();
            Closed += (sender, e) => refreshTimer.Stop();
        }
    }
}
