/*
 * The debug log that the tray icon's menu switches on and off: an NLog file target (all loggers,
 * level Debug and up) writing to a file in the program's application data folder.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Common.Models;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace AuthenticationClient.Utils
{
    public static class DebugUtils
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The target and the rule share this name, so IsDebugLogEnabled and StopDebugLog find and
        /// remove them by it.
        /// </summary>
        private const string DebugLogName = "debuglog";

        public static readonly string DebugLogFile = Path.Combine(Constants.AppDataFolder, "debug.log");

        public static bool IsDebugLogEnabled()
        {
            // The log counts as on exactly when a rule with this name exists; with no NLog
            // configuration at all it counts as off.
            return LogManager.Configuration?.FindRuleByName(DebugLogName) != null;
        }

        public static bool StartDebugLog()
        {
            try
            {
                // The target is added to the existing configuration so that other targets keep
                // logging. A new configuration is made only when NLog has none.
                LoggingConfiguration configuration = LogManager.Configuration ?? new LoggingConfiguration();
                // With KeepFileOpen off, the file is closed between writes, which lets
                // ClearDebugLog empty it and SaveDebugLog copy it while logging continues.
                var target = new FileTarget(DebugLogName)
                {
                    FileName = DebugLogFile,
                    KeepFileOpen = false,
                    Layout = "${longdate} ${level:uppercase=true} ${logger} ${message} ${exception:format=tostring}"
                };
                configuration.AddTarget(target);
                // "*" matches every logger, and any entry at Debug level or above goes to the
                // file.
                configuration.LoggingRules.Add(new LoggingRule("*", LogLevel.Debug, target) { RuleName = DebugLogName });
                LogManager.Configuration = configuration;
                // Loggers that already exist, such as the static Log fields, only pick up the
                // changed rules after this call.
                LogManager.ReconfigExistingLoggers();
                return true;
            }
            catch (Exception e)
            {
                Log.Error("Could not start the debug log: {0}", e.Message);
                return false;
            }
        }

        public static bool StopDebugLog()
        {
            try
            {
                LoggingConfiguration configuration = LogManager.Configuration;
                if (configuration != null)
                {
                    // Flushing before removal writes buffered entries to the file instead of
                    // losing them with the target.
                    LogManager.Flush();
                    configuration.RemoveRuleByName(DebugLogName);
                    configuration.RemoveTarget(DebugLogName);
                    LogManager.ReconfigExistingLoggers();
                }
                // Also returns true without a configuration, since there is then no debug rule to
                // remove.
                return true;
            }
            catch (Exception e)
            {
                Log.Error("Could not stop the debug log: {0}", e.Message);
                return false;
            }
        }

        public static bool ClearDebugLog()
        {
            try
            {
                // Pending entries are flushed first, so they cannot be written after the
                // truncation.
                LogManager.Flush();
                if (File.Exists(DebugLogFile))
                {
                    // The file is emptied rather than deleted, so the file target keeps writing to
                    // the same path.
                    File.WriteAllText(DebugLogFile, string.Empty);
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Error("Could not clear the debug log: {0}", e.Message);
                return false;
            }
        }

        /// <summary>
        /// Copies the debug log to a file that the user chooses; false when cancelled or failed.
        /// </summary>
        public static bool SaveDebugLog()
        {
            try
            {
                LogManager.Flush();
                using (var dialog = new SaveFileDialog() { FileName = Path.GetFileName(DebugLogFile), Filter = "Log (*.log)|*.log" })
                {
                    // Returns false without showing the dialog when no log file exists, and also
                    // when the user cancels.
                    if (!File.Exists(DebugLogFile) || dialog.ShowDialog() != DialogResult.OK)
                    {
                        return false;
                    }
                    // Passing true overwrites a file the user chose that already exists.
                    File.Copy(DebugLogFile, dialog.FileName, true);
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Error("Could not save the debug log: {0}", e.Message);
                return false;
            }
        }
    }
}
