using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PSX.NET.MSFS.Client
{
    /// <summary>
    /// The main window's lines: each link's state and the debug text.
    /// </summary>
    public class MainWindowViewModel : INotifyPropertyChanged
    {
        private string userObjectLinkStatus;
        private string msfsLinkStatus;
        private string simObjectLinkStatus;
        private string simObjectDebug;
        private string mouseDebug;

        public event PropertyChangedEventHandler PropertyChanged;

        public string UserObjectLinkStatus
        {
            get { return userObjectLinkStatus; }
            // Status lines change only through UserObjectLink, MsfsLink and SimObjectLink, so
            // their text always keeps one fixed form.
            private set { SetField(ref userObjectLinkStatus, value); }
        }

        public string MsfsLinkStatus
        {
            get { return msfsLinkStatus; }
            private set { SetField(ref msfsLinkStatus, value); }
        }

        public string SimObjectLinkStatus
        {
            get { return simObjectLinkStatus; }
            private set { SetField(ref simObjectLinkStatus, value); }
        }

        public string SimObjectDebug
        {
            get { return simObjectDebug; }
            set { SetField(ref simObjectDebug, value); }
        }

        public string MouseDebug
        {
            get { return mouseDebug; }
            set { SetField(ref mouseDebug, value); }
        }

        public void UserObjectLink(bool connected)
        {
            UserObjectLinkStatus = "User object router: " + ConnectedText(connected);
        }

        public void MsfsLink(bool connected)
        {
            MsfsLinkStatus = "MSFS: " + ConnectedText(connected);
        }

        /// <summary>
        /// Only in Subscribe mode does the link hear from the router, so only then is the
        /// connection told.
        /// </summary>
        public void SimObjectLink(bool connected, SimObjectRouterMode mode)
        {
            // Any mode other than Publish or Subscribe, Disabled included, reads "disabled", and
            // the connected flag is not shown.
            SimObjectLinkStatus = "Sim object router: " + mode switch
            {
                SimObjectRouterMode.Publish => "publishing",
                SimObjectRouterMode.Subscribe => "subscribing, " + ConnectedText(connected),
                _ => "disabled"
            };
        }

        private static string ConnectedText(bool connected)
        {
            return connected ? "connected" : "not connected";
        }

        /// <summary>
        /// Raises PropertyChanged on every set, even when the text is the same, so each call to a
        /// link method shows as one change. CallerMemberName supplies the calling property's name.
        /// </summary>
        private void SetField(ref string field, string value, [CallerMemberName] string propertyName = null)
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
