/*
 * Owns the application's single tray icon and its context menu, reached through Instance. The
 * private constructor builds the menu from local settings, the registry and the current debug-log
 * state. The WPF side later supplies ParentWindow, ChangeConfigurationHandler and the two portal
 * links. Menu clicks show the parent window, launch URLs through the shell, switch configuration
 * by name or drive DebugUtils, and the debug items' Enabled states are kept in step.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Forms;

using NLog;

using Common.Models;

using AuthenticationClient.Properties;
using AuthenticationClient.Utils;

namespace AuthenticationClient.Views
{
    public sealed class NotificationIcon : IDisposable
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private NotificationIcon()
        {
            // Starts empty so the menu sections below can be appended in order with AddMenuItems.
            MenuItem[] menuItems = new MenuItem[0];

            string configurationName = ApplicationManager.LocalSettings.GetConfigurationName();

            Icon = new NotifyIcon();

            // Tray icon
            Stream iconStream =
                System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Resources/Icons/NotifyIcon.ico")).Stream;
            Icon.Icon = new System.Drawing.Icon(iconStream);

            // Both links open LocalSettings.ExternalResourceMissingUrl until SetMySiteLink or
            // SetJalvetorPortalLink supplies another target.
            mySiteUrl = ApplicationManager.LocalSettings.ExternalResourceMissingUrl;
            jalvetorPortalUrl = ApplicationManager.LocalSettings.ExternalResourceMissingUrl;

            mySiteMenuItem = new MenuItem(Resources.Menu_MySite, OnMenuItemMySite);
            jalvetorPortalMenuItem = new MenuItem(Resources.Menu_JalvetorPortal, OnMenuItemJalvetorPortal);

            // Debugging
            activateDebugMenuItem = new MenuItem(Resources.NotificationIcon_ActivateDebug, OnMenuItemActivateDebugMode);
            // Each debug item is kept in a field because the toggle handlers and the startup check
            // flip their Enabled states as a group.
            deactivateDebugMenuItem = new MenuItem(Resources.NotificationIcon_DeactivateDebug, OnMenuItemDeactivateDebugMode);
            clearDebugLogMenuItem = new MenuItem(Resources.NotificationIcon_ClearDebugLog, OnMenuItemClearLogFile);
            saveDebugLogMenuItem = new MenuItem(Resources.NotificationIcon_SaveDebugLog, OnMenuItemSaveLogfile);
            viewLogFilesMenuItem = new MenuItem(Resources.NotificationIcon_ShowLogFiles, OnMenuViewLogFiles);

            // Configurations
            MenuItem[] configurationItems = null;
            // The configuration submenu appears only when three conditions hold: settings do not
            // come from a configuration file, the registry flag allows changes, and at least one
            // named configuration exists. Otherwise configurationItems stays null.
            if (!ApplicationManager.LocalSettings.UseConfigurationFile)
            {
                bool allowConfigurationChange =
                    RegistryUtils.GetLocalMachineValueAsBoolean(Constants.LocalConfigurationSubKey,
                                                                Constants.AllowConfigurationChangeRegistryValue, false);

                if (allowConfigurationChange)
                {
                    string[] configurations = RegistryUtils.GetLocalConfigurationNames();

                    if ((configurations != null) && (configurations.Length > 0))
                    {
                        configurationItems = new MenuItem[configurations.Length];

                        for (int i = 0; i < configurations.Length; i++)
                        {
                            // Each item's text is the configuration name itself, which
                            // OnMenuItemChangeEnvironment passes on when the item is clicked.
                            configurationItems[i] = new MenuItem(configurations[i], OnMenuItemChangeEnvironment);
                        }
                    }
                }
            }

            // Common
            MenuItem[] commonMenu = new MenuItem[]
            {
                jalvetorPortalMenuItem,
                mySiteMenuItem,

                new MenuItem("-"),

                new MenuItem(Resources.General_Open, OnMenuItemOpen),
                new MenuItem(Resources.General_Exit, OnMenuItemExit)
            };

            // Debug commands sit in one submenu, and a MenuItem captioned "-" renders as a
            // separator line.
            MenuItem[] debugMenu = new MenuItem[]
            {
                new MenuItem(Resources.General_Debugging, new MenuItem[]
                {
                    activateDebugMenuItem,
                    viewLogFilesMenuItem,
                    new MenuItem("-"),
                    deactivateDebugMenuItem,
                    clearDebugLogMenuItem,
                    saveDebugLogMenuItem
                }),

                new MenuItem("-")
            };

            // Sections are appended top to bottom: debugging, then configurations if any, then the
            // common items. With two configurations the top-level menu has nine entries:
            // Debugging, separator, Configuration, separator, the two portal links, separator,
            // Open and Exit. With no configurations it has seven.
            menuItems = AddMenuItems(menuItems, debugMenu);

            if (configurationItems != null)
            {
                MenuItem[] configurationMenu = new MenuItem[]
                {
                    new MenuItem(Resources.General_Configuration, configurationItems),
                    new MenuItem("-")
                };

                menuItems = AddMenuItems(menuItems, configurationMenu);
            }

            menuItems = AddMenuItems(menuItems, commonMenu);

            Icon.ContextMenu = new ContextMenu(menuItems);
            // Double-clicking the tray icon does the same as the Open menu item.
            Icon.DoubleClick += Icon_DoubleClick;

            this.Icon.Text = Resources.General_ApplicationName;

            // Initial Enabled states follow the debug log's current state, so only activate is
            // offered when logging is off and only the other three when it is on. Viewing log
            // files stays enabled either way.
            if (DebugUtils.IsDebugLogEnabled())
            {
                this.activateDebugMenuItem.Enabled = false;
                this.deactivateDebugMenuItem.Enabled = true;
                this.clearDebugLogMenuItem.Enabled = true;
                this.saveDebugLogMenuItem.Enabled = true;
            }
            else
            {
                this.activateDebugMenuItem.Enabled = true;
                this.deactivateDebugMenuItem.Enabled = false;
                this.clearDebugLogMenuItem.Enabled = false;
                this.saveDebugLogMenuItem.Enabled = false;
            }

            // A non-empty configuration name becomes a second tooltip line; for example, the name
            // "Test" gives the application name, a line break, then "Test".
            if ((configurationName != null) && (configurationName.Length > 0))
            {
                Icon.Text += $"\r\n{configurationName}";
            }
        }

        private void Icon_DoubleClick(object sender, EventArgs e)
        {
            this.OnMenuItemOpen(sender, e);
        }

        /// <summary>
        /// Rebuilds the tooltip from the application name each time, so a former configuration name
        /// is replaced rather than appended to. The menu itself is not rebuilt.
        /// </summary>
        public void Reload()
        {
            string configurationName = ApplicationManager.LocalSettings.GetConfigurationName();

            this.Icon.Text = Resources.General_ApplicationName;

            if ((configurationName != null) && (configurationName.Length > 0))
            {
                Icon.Text += $"\r\n{configurationName}";
            }
        }

        /// <summary>
        /// Changes the menu label and the target together; the URL is only checked, as an absolute
        /// URI, when the item is clicked.
        /// </summary>
        public void SetMySiteLink(string displayText, string url)
        {
            mySiteMenuItem.Text = displayText;
            mySiteUrl = url;
        }

        public void SetJalvetorPortalLink(string displayText, string url)
        {
            jalvetorPortalMenuItem.Text = displayText;
            jalvetorPortalUrl = url;
        }

        /// <summary>
        /// The first access runs the constructor, which reads settings and the registry at that
        /// point; later calls return the same object.
        /// </summary>
        public static NotificationIcon Instance
        {
            get
            {
                if (instance == null)
                    instance = new NotificationIcon();
                return instance;
            }
        }

        #region Public variables

        public NotifyIcon Icon { get; }

        /// <summary>
        /// Open and double-click do nothing while this is null.
        /// </summary>
        public Window ParentWindow { get; set; }

        /// <summary>
        /// Called with the configuration name picked from the Configuration submenu.
        /// </summary>
        public Action<string> ChangeConfigurationHandler { get; set; }

        #endregion

        #region Event handlers

        private void OnMenuItemChangeEnvironment(object sender, EventArgs e)
        {
            if (sender is MenuItem menuItem)
            {
                this.ChangeConfigurationHandler(menuItem.Text);
            }
        }

        private void OnMenuItemOpen(object sender, EventArgs e)
        {
            if (ParentWindow != null)
            {
                // Show comes first so a hidden window becomes visible, and a minimized one is
                // restored before it is activated.
                ParentWindow.Show();

                if (ParentWindow.WindowState == WindowState.Minimized)
                    ParentWindow.WindowState = WindowState.Normal;

                ParentWindow.Activate();

                // *** NOTE ***
                // The next 3 lines are a hack to force the Window to the top.
                ParentWindow.Topmost = true;
                // Setting Topmost on and straight back off moves the window above the others
                // without leaving it pinned there.
                ParentWindow.Topmost = false;

                ParentWindow.Focus();
            }
        }

        private void OnMenuItemJalvetorPortal(object sender, EventArgs e)
        {
            // TryCreate with UriKind.Absolute makes a blank or relative link do nothing on click.
            if (Uri.TryCreate(jalvetorPortalUrl, UriKind.Absolute, out Uri uri))
            {
                this.OpenExternalUri(uri?.AbsoluteUri);
            }
        }

        private void OnMenuItemMySite(object sender, EventArgs e)
        {
            if (Uri.TryCreate(mySiteUrl, UriKind.Absolute, out Uri uri))
            {
                this.OpenExternalUri(uri?.AbsoluteUri);
            }
        }

        /// <summary>
        /// Process.Start with a URL string hands it to the shell, which opens the default browser.
        /// Empty strings are skipped, and launch errors are only logged.
        /// </summary>
        private void OpenExternalUri(string uri)
        {
            try
            {
                if (!string.IsNullOrEmpty(uri))
                {
                    // Open the URL in the default web browser
                    Process.Start(uri);
                }
            }
            catch (Exception exception)
            {
                Log.Error("Failed to open URL ({0}): {1}", uri, exception.Message);
            }
        }

        /// <summary>
        /// Enabled states are switched before StartDebugLog runs and are kept whatever it returns,
        /// which only decides the log message.
        /// </summary>
        private void OnMenuItemActivateDebugMode(object sender, EventArgs e)
        {
            this.activateDebugMenuItem.Enabled = false;
            this.deactivateDebugMenuItem.Enabled = true;
            this.clearDebugLogMenuItem.Enabled = true;
            this.saveDebugLogMenuItem.Enabled = true;

            bool success = DebugUtils.StartDebugLog();

            if (success)
            {
                Log.Info("Debug log activated successfully!");
            }
            else
            {
                Log.Error("Failed to activate debuglog.");
            }
        }

        /// <summary>
        /// Mirror of activation: it offers activate again, disables the rest, then stops logging
        /// through DebugUtils.
        /// </summary>
        private void OnMenuItemDeactivateDebugMode(object sender, EventArgs e)
        {
            this.activateDebugMenuItem.Enabled = true;
            this.deactivateDebugMenuItem.Enabled = false;
            this.clearDebugLogMenuItem.Enabled = false;
            this.saveDebugLogMenuItem.Enabled = false;

            bool success = DebugUtils.StopDebugLog();

            if (success)
            {
                Log.Info("Debug log deactivated successfully!");
            }
            else
            {
                Log.Error("Failed to deactivate debuglog.");
            }
        }

        /// <summary>
        /// Clear and save act through DebugUtils and report only through a log message; the menu
        /// states stay as they are.
        /// </summary>
        private void OnMenuItemClearLogFile(object sender, EventArgs e)
        {
            bool success = DebugUtils.ClearDebugLog();

            if (success)
            {
                Log.Info("Debug log cleared successfully!");
            }
            else
            {
                Log.Error("Failed to clear debuglog.");
            }
        }

        private void OnMenuItemSaveLogfile(object sender, EventArgs e)
        {
            bool success = DebugUtils.SaveDebugLog();

            if (success)
            {
                Log.Info("Debug log saved successfully!");
            }
            else
            {
                Log.Error("Failed to save debuglog.");
            }
        }

        private void OnMenuViewLogFiles(object sender, EventArgs e)
        {
            // Opens Constants.AppDataFolder in the shell's file browser; if the folder does not
            // exist, the click does nothing.
            if (Directory.Exists(Constants.AppDataFolder))
            {
                // UseShellExecute lets a folder path, rather than an executable, be opened with
                // the "open" verb.
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = Constants.AppDataFolder,
                    UseShellExecute = true,
                    Verb = "open"
                };

                Process.Start(startInfo);
            }
        }

        private void OnMenuItemExit(object sender, EventArgs e)
        {
            // The icon is disposed before shutdown so it leaves the tray at once instead of
            // lingering until the mouse passes over it.
            Icon.Dispose();
            System.Windows.Application.Current.Shutdown();
        }

        /// <summary>
        /// Releases the NotifyIcon; the Exit menu path disposes it as well.
        /// </summary>
        public void Dispose()
        {
            Icon.Dispose();
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Returns a new array holding items followed by itemsToAdd, and neither input changes. For
        /// example, 2 items plus 5 gives 7, with the additions at indexes 2 to 6.
        /// </summary>
        private MenuItem[] AddMenuItems(MenuItem[] items, MenuItem[] itemsToAdd)
        {
            MenuItem[] newItems = new MenuItem[items.Length + itemsToAdd.Length];

            items.CopyTo(newItems, 0);
            itemsToAdd.CopyTo(newItems, items.Length);

            return newItems;
        }

        #endregion

        #region Private fields

        /// <summary>
        /// Backing field for Instance; it stays null until the first access.
        /// </summary>
        private static NotificationIcon instance = null;

        private readonly MenuItem activateDebugMenuItem;
        private readonly MenuItem deactivateDebugMenuItem;
        private readonly MenuItem clearDebugLogMenuItem;
        private readonly MenuItem saveDebugLogMenuItem;
        private readonly MenuItem viewLogFilesMenuItem;

        private string mySiteUrl;
        private string jalvetorPortalUrl;
        private readonly MenuItem mySiteMenuItem;
        private readonly MenuItem jalvetorPortalMenuItem;

        #endregion
    }
}
