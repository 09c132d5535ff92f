/*
 * Reacts to USB modem feature events by pausing or resuming network communications and showing
 * tray notifications. OnNext sends each event, by its runtime type, to one of three handlers.
 * State updates choose between DisableComms and EnsureCommsEnabled from the registry settings for
 * mobile broadband and roaming, while error events always re-enable comms. Two flags kept across
 * calls make each warning show only once, until an error event clears them. Both comms helpers
 * check IsCommsEnabled before calling ToggleCommsEnabled, so repeated events do not flip the state
 * back.
 */
using System;
using System.Globalization;
using System.Threading;
using JalvaRia.Common;
using JalvaRia.SyncDrive.Application.TaskModel;
using static JalvaRia.SyncDrive.Application.TaskModel.USBModemManager;
using JalvaRia.SyncDrive.Domain.DomainModel;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel.USBModem;
using JalvaRia.SyncDrive.UX.InteractionModel.Desktop;

namespace SyncDrive
{
    public class SysTrayUSBModemObserver : IObserver<IFeatureEvent>
    {
        /// <summary>
        /// Set after the first mobile-broadband pause warning so later state updates don't repeat
        /// it; only HandleError clears it.
        /// </summary>
        private bool _warnedMobileBroadband;
        private bool _warnedRoaming;

        public void OnCompleted()
        {
        }

        public void OnError(Exception error)
        {
        }

        /// <summary>
        /// Null events and any other event type are ignored; each match returns at once, so only
        /// one handler runs per event.
        /// </summary>
        public void OnNext(IFeatureEvent t)
        {
            if (t != null)
            {
                if (t is USBModemStateUpdateEvent)
                {
                    HandleEvent((USBModemStateUpdateEvent)t);
                    return;
                }

                if (t is USBModemErrorEvent)
                {
                    HandleError((USBModemErrorEvent)t);
                    return;
                }

                if (t is USBModemFireSystraytNotificationEvent)
                {
                    HandleFireNotificationEvent((USBModemFireSystraytNotificationEvent)t);
                }
            }
        }

        private void HandleEvent(USBModemStateUpdateEvent theEvent)
        {
            // When the modem is not in use, or it is connected with no matching pause setting,
            // control falls through to EnsureCommsEnabled at the end.
            if (DomainDirector.NetworkAccessManager.UsingModem)
            {
                // Applies the stored UI culture to this thread so notification text matches the
                // user's language; a null or empty setting leaves the thread culture unchanged.
                var curCulture = InfrastructureDirector.PersistenceManager.Registry.Culture;
                if (!string.IsNullOrEmpty(curCulture))
                {
                    Thread.CurrentThread.CurrentUICulture = new CultureInfo(curCulture);
                }

                if (theEvent.State.Connected)
                {
                    // The mobile-broadband setting is checked before roaming, so when both apply
                    // only the broadband warning is shown and the roaming flag stays unset.
                    if (InfrastructureDirector.PersistenceManager.Registry.PauseSyncOnUsingUSBModem)
                    {
                        if (_warnedMobileBroadband == false)
                        {
                            if (ApplicationDirector.USBModemManager.ShowNotification)
                            {
                                NotificationProvider.NotificationForPausedOnMobileBroadband();
                            }

                            _warnedMobileBroadband = true;
                        }
                        // The settings form may not exist, so its menu item is updated only when
                        // an instance is present.
                        if (Program.SettingsFormInstance != null)
                        {
                            Program.SettingsFormInstance.TogglePauseSyncingMenuItem(false);
                        }

                        DisableComms();
                        return;
                    }

                    // Roaming without PauseSyncWhenRoaming set does not pause, and falls through
                    // to re-enable comms.
                    if (theEvent.State.Roaming)
                    {
                        if (InfrastructureDirector.PersistenceManager.Registry.PauseSyncWhenRoaming)
                        {
                            if (InfrastructureDirector.PersistenceManager.Registry.PauseSyncWhenRoaming && _warnedRoaming == false)
                            {
                                if (ApplicationDirector.USBModemManager.ShowNotification)
                                {
                                    NotificationProvider.NotificationForPausedWhileRoaming();
                                }
                                // The flag is set even when ShowNotification is off, so a warning
                                // that was suppressed is not replayed later while the flag holds.
                                _warnedRoaming = true;
                            }

                            if (Program.SettingsFormInstance != null)
                            {
                                Program.SettingsFormInstance.TogglePauseSyncingMenuItem(false);
                            }
                            DisableComms();
                            return;
                        }
                    }
                }
            }
            EnsureCommsEnabled();
        }

        private void HandleError(USBModemErrorEvent theError)
        {
            switch (theError.Code)
            {
                case USBModemHandler.ErrorCode.NoDevice:
                    Log.LogInformation("No USB modem attached to the PC.");
                    break;
                case USBModemHandler.ErrorCode.NoSimCard:
                    Log.LogInformation("No SIM card installed in the USB modem.");
                    break;
                case USBModemHandler.ErrorCode.Disconnecting:
                    Log.LogInformation("USB modem disconnecting...");
                    break;
                default:
                    Log.LogInformation("The service monitoring the USB modem is not running.");
                    break;
            }

            // Clearing both flags lets each warning show again on the next connected state update
            // after an error such as a disconnect.
            _warnedMobileBroadband = false;
            _warnedRoaming = false;
            EnsureCommsEnabled();
        }

        private void EnsureCommsEnabled()
        {
            // ToggleCommsEnabled flips the current state, so toggling only when comms are disabled
            // keeps repeated calls from pausing sync again; the menu item is then synced to
            // IsNotPaused.
            if (DomainDirector.NetworkAccessManager != null &&
                DomainDirector.NetworkAccessManager.IsCommsEnabled == false)
            {
                DomainDirector.NetworkAccessManager.ToggleCommsEnabled();
                Log.LogDebug0("COMMS re-enabled...");
                if (Program.SettingsFormInstance != null)
                {
                    Program.SettingsFormInstance.TogglePauseSyncingMenuItem(DomainDirector.NetworkAccessManager.IsNotPaused);
                }
            }
        }

        private void DisableComms()
        {
            // Same guard as in EnsureCommsEnabled: toggles only when comms are currently enabled,
            // so repeated pause events leave them disabled.
            if (DomainDirector.NetworkAccessManager != null &&
                DomainDirector.NetworkAccessManager.IsCommsEnabled)
            {
                DomainDirector.NetworkAccessManager.ToggleCommsEnabled();
                Log.LogDebug0("COMMS disabled...");
            }
        }

        private void HandleFireNotificationEvent(USBModemFireSystraytNotificationEvent theEvent)
        {
            // Unlike HandleEvent, this ignores ShowNotification and the warning flags, and shows a
            // notice whenever the modem is in use.
            if (DomainDirector.NetworkAccessManager.UsingModem)
            {
                if (theEvent.Roaming)
                {
                    NotificationProvider.NotificationForPausedWhileRoaming();
                }
                else
                {
                    NotificationProvider.NotificationForPausedOnMobileBroadband();
                }
            }
        }
    }
}
