// Stand-in for Microsoft.Phone.Shell (the Windows Phone application lifecycle), which MonoGame does
// not ship. There is no phone here: Activated and Deactivated are raised when the caller says so
// (RaiseActivated / RaiseDeactivated), and State lives in this process's memory.
using System;
using System.Collections.Generic;

namespace Microsoft.Phone.Shell
{
    public enum StartupMode
    {
        Launch,
        Activate,
    }

    public class ActivatedEventArgs : EventArgs
    {
        public ActivatedEventArgs(bool isApplicationInstancePreserved)
        {
            IsApplicationInstancePreserved = isApplicationInstancePreserved;
        }

        public bool IsApplicationInstancePreserved { get; private set; }
    }

    public class DeactivatedEventArgs : EventArgs
    {
    }

    public class PhoneApplicationService
    {
        static readonly PhoneApplicationService s_current = new PhoneApplicationService();

        public static PhoneApplicationService Current
        {
            get { return s_current; }
        }

        public event EventHandler<ActivatedEventArgs> Activated;
        public event EventHandler<DeactivatedEventArgs> Deactivated;

        PhoneApplicationService()
        {
            StartupMode = StartupMode.Launch;
            State = new Dictionary<string, object>();
        }

        public StartupMode StartupMode { get; private set; }

        public IDictionary<string, object> State { get; private set; }

        /// <summary>The application comes back to the foreground.</summary>
        public void RaiseActivated(bool isApplicationInstancePreserved)
        {
            StartupMode = StartupMode.Activate;
            if (Activated != null)
            {
                Activated(this, new ActivatedEventArgs(isApplicationInstancePreserved));
            }
        }

        /// <summary>The application leaves the foreground.</summary>
        public void RaiseDeactivated()
        {
            if (Deactivated != null)
            {
                Deactivated(this, new DeactivatedEventArgs());
            }
        }
    }
}
