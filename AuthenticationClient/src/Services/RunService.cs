using System.Windows;
using NLog;

namespace AuthenticationClient.Services
{
    /// <summary>
    /// Hands the arguments of a later launch to every execute handler of the running instance, on
    /// the UI thread.
    /// </summary>
    public class RunService : IRunService
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        public void RunExisting(string[] args)
        {
            Log.Debug("Received arguments from another instance");
            Application.Current.Dispatcher.Invoke(() =>
            {
                foreach (var handler in ApplicationManager.GetExecuteHandlers())
                {
                    handler(args);
                }
            });
        }
    }
}
