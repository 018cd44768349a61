/*
 * Keeps the client to one primary instance per user session and routes later launches to it. Run
 * takes a session-local mutex without waiting. The process that gets it opens a named-pipe WCF
 * host for IRunService at an address ending in the session id, then blocks in the WPF message
 * loop. A process that fails to get it calls RunExisting, which sends its arguments to that same
 * address. EntryPoint calls VerifyArguments before either of these, and the static settings and
 * handler list are shared by the whole process.
 */
using AuthenticationClient.Models;
using AuthenticationClient.Services;
using AuthenticationClient.Views;
using Common.Models;
using Common.Services;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using Constants = Common.Models.Constants;

namespace AuthenticationClient
{
    /// <summary>
    /// Static class containing application manager.
    /// </summary>
    public static class ApplicationManager
    {
        /// <summary>
        /// Logging class
        /// </summary>
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The arguments the application was first started with.
        /// </summary>
        public static string[] InitialArguments { get; private set; }
        /// <summary>
        /// Contains the application guid based on the assembly running.
        /// </summary>
        public static readonly string ApplicationGUID = typeof(ApplicationManager).GUID.ToString();
        /// <summary>
        /// Contains a list of handlers for the newly run application.
        /// </summary>
        private static readonly List<Action<string[]>> executeHandlers = new List<Action<string[]>>();
        /// <summary>
        /// The local settings of the client stored on this application instance.
        /// </summary>
        public static ILocalConfiguration LocalSettings { get; } = new LocalConfiguration();
        /// <summary>
        /// The runtime configuration of the client based on the current session.
        /// </summary>
        public static ClientConfiguration ClientConfiguration { get; set; } = null;
        /// <summary>
        /// The current session id.
        /// </summary>
        private static readonly int currentSessionId = Process.GetCurrentProcess().SessionId;
        /// <summary>
        /// The mutex used to control the one instance of the application.
        /// </summary>
        private static readonly Mutex applicationMutex = new Mutex(false, @"Local\" + ApplicationGUID);

        /// <summary>
        /// When the application was run.
        /// </summary>
        public static DateTime StartTime { get; private set; }

        /// <summary>
        /// Add a new run execution handler.
        /// </summary>
        /// <param name="action">The action to execute.</param>
        public static void AddExecuteHandler(Action<string[]> action)
        {
            // Handlers are kept in the order added and duplicates are not checked, so adding the
            // same action twice stores it twice.
            executeHandlers.Add(action);
        }
        /// <summary>
        /// Get a list of execute handlers.
        /// </summary>
        /// <returns>The list of execute handlers.</returns>
        public static List<Action<string[]>> GetExecuteHandlers()
        {
            // Returns the live list rather than a copy, so any change a caller makes to it alters
            // the handlers held here.
            return executeHandlers;
        }
        /// <summary>
        /// Run the local application with current arguments.
        /// </summary>
        /// <param name="args">Arguments for the run.</param>
        /// <returns>False if another instance is already running, otherwise true.</returns>
        public static bool Run(string[] args)
        {
            // A zero timeout makes this a non-blocking test that returns false at once when
            // another process holds the mutex; the Local\ prefix keeps the mutex name within the
            // current session's namespace.
            if (applicationMutex.WaitOne(TimeSpan.Zero, true))
            {
                StartTime = DateTime.Now;
                Log.Debug("Single instance mutex accuired successfully");
                // Set only by the primary instance; arguments forwarded later by other launches
                // never reach this property.
                InitialArguments = args;
                // Start the service
                Log.Debug("Initializing runservice for current session ({0})", currentSessionId);
                var serviceHost = new ServiceHost(typeof(RunService));
                // The address is the base endpoint plus the session id, so session 2 gives the
                // base followed by /2; RunExisting builds the same address, so both must keep this
                // format in step.
                serviceHost.AddServiceEndpoint(typeof(IRunService), new NetNamedPipeBinding(), $"{Constants.RunServiceBaseEndpoint}/{currentSessionId}");
                // Opened before the WPF loop starts, so a second launch can connect as soon as the
                // window loop is running.
                serviceHost.Open();

                Log.Debug("Running application");
                var application = new App();
                application.InitializeComponent();
                // Blocks until the WPF application shuts down; only then is the next line reached.
                application.Run();
                // A mutex must be released on the thread that owns it, which is this same thread
                // that acquired it in WaitOne.
                applicationMutex.ReleaseMutex();
            }
            else
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Run the application using the current argument list.
        /// </summary>
        /// <param name="args">List of arguments used for the run.</param>
        public static void RunExisting(string[] args)
        {
            Log.Debug("Initializing connection to existing instance");
            // Uses the same binding type and session-based address as the host opened in Run, so
            // it only reaches an instance running in the same session.
            var factory = new ChannelFactory<IRunService>(new NetNamedPipeBinding(), new EndpointAddress($"{Constants.RunServiceBaseEndpoint}/{currentSessionId}"));
            var runService = factory.CreateChannel();
            Log.Debug("Calling runservice");
            // The call goes over the named pipe; if nothing is listening at that address the WCF
            // channel throws, and the exception is not caught here.
            runService.RunExisting(args);
        }
        /// <summary>
        /// Verifies the argument list.
        /// </summary>
        /// <param name="args">The argument list to verify.</param>
        /// <returns>True on success otherwise false</returns>
        public static bool VerifyArguments(string[] args)
        {
            if (args == null)
            {
                // A null array is rejected before any other check.
                return false;
            }

            if (args.Length == 0)
            {
                Log.Debug("No application arguments.");
                // Starting with no arguments is a normal start and is accepted.
                return true;
            }
            if (args.Length == 1)
            {
                Log.Debug("Verifying application argument.");
                // TryCreate leaves parsedUri null when the text is not an absolute URI, such as a
                // bare flag, so the null check below covers that case.
                Uri.TryCreate(args[0], UriKind.Absolute, out var parsedUri);
                // Accepts a link whose scheme equals SithsUrl.SithsScheme; any other scheme falls
                // through to the flag check.
                if (parsedUri != null && parsedUri.Scheme == SithsUrl.SithsScheme)
                {
                    return true;
                }
                // Otherwise the only accepted single argument is the exact start-hidden flag,
                // compared case-sensitively.
                if(args[0] == Constants.StartFlagHide)
                {
                    return true;
                }
            }
            else
            {
                // Two or more arguments are always rejected, whatever their values.
                Log.Error("Too many application arguments.");
            }

            return false;
        }
    }
}
