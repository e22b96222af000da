/*
 * Keeps the Solvano entries in the plugins menu in step with the user's rights and the plugin's
 * active flag. Each entry is a static field holding the handle returned when it was added. A null
 * field means the entry is absent; disposing the handle and nulling the field lets a later pass
 * add it again. AddButtonsToPluginMenu rebuilds from SolvanoPlugin.IsActive, and the Activate and
 * Deactivate entries call the same rebuild with the opposite state. PS_ADM users get the full
 * admin set when active and only Activate when inactive; other users get at most the connection
 * check.
 */
using Resto.Front.Api.EvvaTor.Resources;
using System;

namespace Resto.Front.Api.EvvaTor.Helpers
{
    internal static class MenuButtonsHelper
    {
        /// <summary>
        /// The Guid half is always default(Guid) here; only the IDisposable handle is used, and it
        /// is disposed when the entry is taken away.
        /// </summary>
        private static (Guid BtnGuid, IDisposable Button)? DeactivateButton;
        private static (Guid BtnGuid, IDisposable Button)? ActivateButton;
        private static (Guid BtnGuid, IDisposable Button)? RebootButton;
        private static (Guid BtnGuid, IDisposable Button)? PowerOffButton;
        private static (Guid BtnGuid, IDisposable Button)? SettingsButton;
        private static (Guid BtnGuid, IDisposable Button)? ConnectionButton;


        /// <summary>
        /// Reapplies the stored SolvanoPlugin.IsActive for this user without changing it, so only a
        /// change in the user's rights alters the menu.
        /// </summary>
        internal static void AddButtonsToPluginMenu(Data.Security.IUser user)
        {
            AddButtonsWithPermissions(user, SolvanoPlugin.IsActive);
        }

        /// <summary>
        /// Rebuilds the menu for the user's rights and then stores the requested state in
        /// SolvanoPlugin.IsActive, so the flag follows the last call even for users without
        /// PS_ADM.
        /// </summary>
        private static void AddButtonsWithPermissions(Data.Security.IUser user, bool activate)
        {
            // Rights are checked on every rebuild, so a user who loses PS_ADM loses the admin
            // entries on the next pass.
            if (!PluginContext.Operations.CheckPermission(user, "PS_ADM"))
            {
                AddNonAdmButtons(activate);
            }
            else
            {
                if (activate == true)
                {
                    AddAdmButtons(user, activate);
                }
                else
                {
                    // For an inactive admin, Activate is added first and the other admin entries
                    // are then disposed, which leaves Activate alone in the menu.
                    if (ActivateButton == null & activate == false)
                        ActivateButton = (default(Guid), PluginContext.Operations.AddButtonToPluginsMenu("Solvano - " + Resource.ActivateText,
                        x =>
                        {
                            ActivateDeactivate(user, true);
                        }));
                    DeactivateAllButtons();
                }
            }
            SolvanoPlugin.IsActive = activate;
            PluginContext.Log.Info(SolvanoPlugin.IsActive ? "Solvano has been activated" : "Solvano has been deactivated");
        }

        /// <summary>
        /// Each Activate or Deactivate click runs a full rebuild for the user captured when that
        /// entry was created. An existing entry is never recreated, so it keeps that user until it
        /// is disposed.
        /// </summary>
        private static void ActivateDeactivate(Data.Security.IUser user, bool activate)
        {
            AddButtonsWithPermissions(user, activate);
        }

        private static void AddAdmButtons(Data.Security.IUser user, bool activate)
        {
            // Each entry is created only when its field is null, so calling this again while
            // active adds no duplicates.
            if (PowerOffButton == null)
                PowerOffButton = (default(Guid), PluginContext.Operations.AddButtonToPluginsMenu("Solvano - " + Resource.PoweroffText,
                x =>
                {
                    SolvanoPlugin.Poweroff(x.Item1);
                }));
            if (RebootButton == null)
                RebootButton = (default(Guid), PluginContext.Operations.AddButtonToPluginsMenu("Solvano - " + Resource.RebootText,
                x =>
                {
                    SolvanoPlugin.Reboot(x.Item1);
                }));

            // Activate and Deactivate exclude each other. With activate true, as
            // AddButtonsWithPermissions passes it, Deactivate is added here and the else branch
            // below disposes any Activate entry.
            if (DeactivateButton == null & activate == true)
                DeactivateButton = (default(Guid), PluginContext.Operations.AddButtonToPluginsMenu("Solvano - " + Resource.DeactivateText,
                x =>
                {
                    ActivateDeactivate(user, false);
                }));
            if (ActivateButton == null & activate == false)
                ActivateButton = (default(Guid), PluginContext.Operations.AddButtonToPluginsMenu("Solvano - " + Resource.ActivateText,
                x =>
                {
                    ActivateDeactivate(user, true);
                }));
            else
            {
                ActivateButton?.Button.Dispose();
                ActivateButton = null;
            }
            if (SettingsButton == null)
                SettingsButton = (default(Guid), PluginContext.Operations.AddButtonToPluginsMenu("Solvano - " + Resource.SettingsText,
                x =>
                {
                    SolvanoPlugin.ShowSolvanoSettings();
                }));
            if (ConnectionButton == null)
                ConnectionButton = (default(Guid), PluginContext.Operations.AddButtonToPluginsMenu("Solvano - " + Resource.CheckConnectionText,
                x =>
                {
                    SolvanoPlugin.CheckConnection(x.Item1);
                }));
        }

        /// <summary>
        /// Clears every admin entry except Activate, which the inactive admin path has just made
        /// sure exists.
        /// </summary>
        private static void DeactivateAllButtons()
        {
            DeactivateButton?.Button.Dispose();
            DeactivateButton = null;
            PowerOffButton?.Button.Dispose();
            PowerOffButton = null;
            RebootButton?.Button.Dispose();
            RebootButton = null;
            SettingsButton?.Button.Dispose();
            SettingsButton = null;
            ConnectionButton?.Button.Dispose();
            ConnectionButton = null;
        }

        /// <summary>
        /// Non-admins lose all admin entries, Activate and Deactivate included. The connection
        /// check is added only when activating, and an existing one stays in place when
        /// deactivating.
        /// </summary>
        private static void AddNonAdmButtons(bool activate)
        {
            PowerOffButton?.Button.Dispose();
            PowerOffButton = null;
            RebootButton?.Button.Dispose();
            RebootButton = null;
            DeactivateButton?.Button.Dispose();
            DeactivateButton = null;
            ActivateButton?.Button.Dispose();
            ActivateButton = null;
            SettingsButton?.Button.Dispose();
            SettingsButton = null;
            if (activate == true & ConnectionButton == null)
            {
                ConnectionButton = (default(Guid), PluginContext.Operations.AddButtonToPluginsMenu("Solvano - " + Resource.CheckConnectionText,
                x =>
                {
                    SolvanoPlugin.CheckConnection(x.Item1);
                }));
            }
        }
    }
}
