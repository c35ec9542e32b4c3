using System;
using onprem_runner;

namespace DalteLio.Views
{
    /// <summary>
    /// The app's handle on the local (on-premises) family services, written from MainWindowVM's
    /// calls over 024's ServiceRunner, which starts and checks them. When the services' files are
    /// not installed beside the app there is no runner, and nothing is started.
    /// </summary>
    public class OnPremServiceHelper
    {
        private readonly ServiceRunner runner;
        private readonly Action<bool> statusChanged;

        public OnPremServiceHelper(Action<bool> statusChanged)
        {
            this.statusChanged = statusChanged;
            try
            {
                runner = new ServiceRunner();
            }
            catch (System.IO.FileNotFoundException)
            {
                runner = null;
            }
        }

        public ServiceRunner GetRunner() => runner;

        public string GetUrl() => runner?.GetUrl() ?? "";

        public bool IsServiceRunning()
        {
            bool running = runner != null && runner.ServiceStatus();
            statusChanged?.Invoke(running);
            return running;
        }

        public bool Start()
        {
            bool running = runner != null && runner.Start();
            statusChanged?.Invoke(running);
            return running;
        }

        public void CloseFamilyService()
        {
            runner?.Stop();
            statusChanged?.Invoke(false);
        }
    }
}
