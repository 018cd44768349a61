/*
 * Starts the client: it checks the launch arguments, tries to become the session's primary
 * instance and, if another instance already holds that role, hands the arguments to it.
 */
using Common.Models;
using NLog;
using System;

namespace AuthenticationClient
{
    /// <summary>
    /// Entry point class for the application.
    /// </summary>
    public static class EntryPoint
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Main entry point for the application.
        /// </summary>
        /// <param name="args">Launch arguments for the application.</param>
        [STAThread]
        public static void Main(string[] args)
        {
            // Only smart-card and card-reader exceptions are caught here; any other exception
            // leaves Main unhandled.
            try
            {
                // Invalid arguments end the process after logging, without starting or contacting
                // any instance.
                if (ApplicationManager.VerifyArguments(args))
                {
                    Log.Debug("Starting application");
                    // Run returns true only after the primary instance's window loop has ended, so
                    // false here means another process holds the mutex.
                    if (!ApplicationManager.Run(args))
                    {
                        Log.Debug("Application already started. Re-using existing instance.");
                        ApplicationManager.RunExisting(args);
                    }
                }
                else
                {
                    Log.Error($"Application started with invalid arguments");
                }
            }
            catch (Net.Pkcs11Interop.Common.Pkcs11Exception error)
            {
                Log.Error("Unexpected card error occurred. The application needs to be closed: {0}", error.Message);
            }
            catch (PCSC.Exceptions.PCSCException error)
            {
                Log.Error("Unexpected card reader error occurred. The application needs to be closed: {0}", error.Message);
            }
        }
    }
}
