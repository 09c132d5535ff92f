/*
 * Handles feature events for application updates and connectivity, deciding whether to show update
 * dialogs, record a declined version, restart periodic checks or pass the outcome to Program.
 * Events raised by ApplicationUpdateManager are run synchronously on the UI thread through
 * Program.UIContext, and all other events are handled on the thread that raised them. Dispatch
 * chooses a handler by the event's runtime type. The _updateData field is shared: the new-update
 * and manual-update handlers set it, and HandleNewUpdate and HandleSkippedUpdate read it, so those
 * helpers depend on it being set first. Most outcomes end by setting UpdateCompleteOrCancelled,
 * which releases code waiting on the update.
 */
namespace SyncDrive
{
    using JalvaRia.Common;
    using JalvaRia.SyncDrive.Application.TaskModel;
    using JalvaRia.SyncDrive.Domain.DomainModel;
    using JalvaRia.SyncDrive.Infrastructure.SubstrateModel;
    using JalvaRia.SyncDrive.UX.InteractionModel.Desktop;
    using System;
    using System.Windows.Forms;
    using LocalisedStringTable = global::Infrastructure.SubstrateModel.LocalisedStringTable;

    internal class ApplicationUpdateObserver : IObserver<IFeatureEvent>
    {
        /// <summary>
        /// Data for the most recent new or manual update event. It is null until one of those
        /// events arrives.
        /// </summary>
        private ApplicationUpdateData _updateData;

        #region Public Methods

        /// <summary>
        /// Notifies the observer that the provider has finished sending notifications.
        /// </summary>
        public void OnCompleted()
        {
        }

        /// <summary>
        /// Notifies the observer that the provider has experienced an error condition.
        /// </summary>
        public void OnError(Exception error)
        {
        }

        /// <summary>
        /// Provides the observer with new data. The update manager raises its events on the
        /// update, timer and download threads; their dialogs and the tray icon belong to the UI
        /// thread (under Mono, hiding the tray icon from another thread hangs), so those events
        /// are handled there.
        /// </summary>
        /// <param name="t">The current notification information.</param>
        public void OnNext(IFeatureEvent t)
        {
            FeatureEventBase e = t as FeatureEventBase;
            if (e != null && e.Manager is ApplicationUpdateManager)
            {
                // Send blocks the raising thread until Dispatch has finished on the UI thread,
                // including any modal dialog it shows.
                Program.UIContext.Send(state => Dispatch(t), null);
            }
            else
            {
                Dispatch(t);
            }
        }

        private void Dispatch(IFeatureEvent t)
        {
            // Event types not matched below are ignored.
            if (t == null)
            {
                return;
            }
            else if (t is ApplicationUpdateManager.NewUpdateAvailableEvent)
            {
                HandleNewUpdateAvailableEvent((ApplicationUpdateManager.NewUpdateAvailableEvent)t);
                return;
            }
            else if (t is ApplicationUpdateManager.UpdateDownloadedEvent)
            {
                HandleUpdateDownloadedEvent((ApplicationUpdateManager.UpdateDownloadedEvent)t);
                return;
            }
            else if (t is ApplicationUpdateManager.UpdateDownTimeoutEvent)
            {
                HandleUpdateDownLoadTimeoutEvent((ApplicationUpdateManager.UpdateDownTimeoutEvent)t);
                return;
            }
            else if (t is ApplicationUpdateManager.ManualUpdateEvent)
            {
                HandleManualUpdateEvent((ApplicationUpdateManager.ManualUpdateEvent)t);
                return;
            }
            else if (t is ApplicationUpdateManager.DownloadErrorEvent)
            {
                HandleDownloadErrorEvent((ApplicationUpdateManager.DownloadErrorEvent)t);
                return;
            }
            else if (t is NetworkAccessManager.CommsChangedFeatureEvent)
            {
                HandleCommsChangedFeatureEvent((NetworkAccessManager.CommsChangedFeatureEvent)t);
                return;
            }
        }

        #endregion Public Methods

        #region Private Methods

        private void HandleNewUpdate()
        {
            // The form receives the field by ref, so it can replace _updateData, and the Version
            // reads that follow see that replacement. On OK the completion event is not set here;
            // the later download outcome handlers set it.
            var dlg = new UpdateAvailableForm(ref _updateData);
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                Program.StartApplicationUpdateDownload(_updateData.Version);
            }
            else
            {
                if (_updateData.Type == UpdateType.Voluntary)
                {
                    var dlgTitle = String.Format(LocalisedStringTable.UpdateMessageTitle, ApplicationUtilities.AssemblyProduct);
                    MessageBox.Show(LocalisedStringTable.InformUserUpdateMenuItem, dlgTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                // The declined version is recorded, so when the same version is offered again,
                // HandleNewUpdateAvailableEvent takes the skipped path and shows no dialog.
                InfrastructureDirector.PersistenceManager.Registry.UpdateVersion = _updateData.Version;
                ApplicationDirector.AppUpdateManager.StartPeriodicUpdateChecks();
                ApplicationDirector.AppUpdateManager.UpdateCompleteOrCancelled.Set();
            }
        }

        private void HandleSkippedUpdate()
        {
            // For an already declined version, only a notification is raised instead of a dialog.
            // Periodic checks then resume and waiters are released.
            InfrastructureDirector.PersistenceManager.Registry.UpdateVersion = _updateData.Version;
            NotificationProvider.NotificationForApplicationUpdateAvailable();
            ApplicationDirector.AppUpdateManager.StartPeriodicUpdateChecks();
            ApplicationDirector.AppUpdateManager.UpdateCompleteOrCancelled.Set();
        }

        private void HandleNewUpdateAvailableEvent(ApplicationUpdateManager.NewUpdateAvailableEvent theEvent)
        {
            Log.LogDebug0(theEvent.Summary);
            Log.LogDebug0(theEvent.Detail);

            _updateData = theEvent.UpdateData;

            // When network access is not allowed, nothing is done and the completion event is not
            // set.
            if (DomainDirector.NetworkAccessManager.AllowNetworkAccess)
            {
                switch (_updateData.Type)
                {
                    case UpdateType.Mandatory:

                        // The network pause is toggled before the mandatory dialog appears.
                        DomainDirector.NetworkAccessManager.TogglePause();
                        var dlg = new UpdateAvailableForm(ref _updateData);
                        if (dlg.ShowDialog() == DialogResult.OK)
                        {
                            Program.StartApplicationUpdateDownload(_updateData.Version);
                        }
                        else
                        {
                            // Cancelling a mandatory update is not stored as a skip, unlike a
                            // voluntary one. The interruption is reported through Program, which
                            // then ends the program.
                            Program.OnMandatoryUpdateInterrupted(LocalisedStringTable.WarningCancelledMandatoryUpdate);
                            Program.ExitForDeclinedMandatoryUpdate();
                            ApplicationDirector.AppUpdateManager.UpdateCompleteOrCancelled.Set();
                        }
                        break;
                    case UpdateType.Voluntary:
                        // For example, if the registry holds version "2.1" and the update is
                        // "2.1", the skipped path runs. If the update is "2.2", the dialog
                        // appears. Update types other than these two match no case and are
                        // ignored.
                        if (InfrastructureDirector.PersistenceManager.Registry.UpdateVersion != _updateData.Version)
                        {
                            HandleNewUpdate();
                        }
                        else
                        {
                            HandleSkippedUpdate();
                        }
                        break;
                }
            }
        }

        private void HandleUpdateDownloadedEvent(ApplicationUpdateManager.UpdateDownloadedEvent theEvent)
        {
            Log.LogDebug0(theEvent.Summary);
            Log.LogDebug0(theEvent.Detail);
            // The flag is cleared and waiters are released before Program receives the installer.
            ApplicationDirector.AppUpdateManager.MandatoryUpdateInProgress = false;
            ApplicationDirector.AppUpdateManager.UpdateCompleteOrCancelled.Set();

            Program.OnApplicationUpdateDownloaded(theEvent.Installer, theEvent.Version);
        }

        private void HandleUpdateDownLoadTimeoutEvent(ApplicationUpdateManager.UpdateDownTimeoutEvent theEvent)
        {
            Log.LogDebug0("Downloading of application update timeout");
            var dlgTitle = String.Format(LocalisedStringTable.UpdateMessageTitle, ApplicationUtilities.AssemblyProduct);
            // A voluntary failure shows an error and makes the application visible again, while a
            // mandatory failure goes to Program's interruption handling. Both set the completion
            // event afterwards.
            switch (theEvent.UpdateData.Type)
            {
                case UpdateType.Voluntary:
                    var dlgMessage = String.Format(LocalisedStringTable.UpdateFailVoluntary, Application.ProductName);
                    MessageBox.Show(dlgMessage, dlgTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    Program.ApplicationVisible(true);
                    break;
                case UpdateType.Mandatory:
                    Program.OnMandatoryUpdateInterrupted(LocalisedStringTable.UpdateFailMandatory);
                    break;
            }
            ApplicationDirector.AppUpdateManager.UpdateCompleteOrCancelled.Set();
        }

        private void HandleManualUpdateEvent(ApplicationUpdateManager.ManualUpdateEvent theEvent)
        {
            Log.LogDebug0(theEvent.Summary);
            Log.LogDebug0(theEvent.Detail);

            // A manual update skips both the network-access check and the dialog, and starts the
            // download at once.
            _updateData = theEvent.UpdateData;
            Program.StartApplicationUpdateDownload(_updateData.Version);
        }

        private void HandleDownloadErrorEvent(ApplicationUpdateManager.DownloadErrorEvent theEvent)
        {
            Program.OnApplicationUpdateDownloadError(theEvent.Version, theEvent.DownloadException);
        }

        private void HandleCommsChangedFeatureEvent(NetworkAccessManager.CommsChangedFeatureEvent theEvent)
        {
            // On disconnect, the update manager is told first, and then Program is sent a download
            // error for the manager's current update version with no exception.
            if (!theEvent.Connected)
            {
                ApplicationDirector.AppUpdateManager.HandleNetworkDisconnect();
                Program.OnApplicationUpdateDownloadError(ApplicationDirector.AppUpdateManager.UpdateVersion, null);
            }
            else
            {
                Program.OnConnectionRestored();
            }
        }

        #endregion Private Methods
    }
}
