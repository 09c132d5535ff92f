using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Domain.DataModel.Media;
using JalvaRia.Common;
using JalvaRia.Common.Media;
using JalvaRia.SyncDrive.Domain.DomainModel;
using JalvaRia.SyncDrive.Domain.DomainModel.Media;
using JalvaRia.SyncDrive.Domain.RESTModel;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel;

namespace UX.InteractionModel.Desktop
{
    /// <summary>
    /// Hosts the iTunes wizard: the user picks the music to upload, within the media upload limit
    /// and the free space; Finish writes the choice to the database and uploads it with its
    /// playlist.
    /// </summary>
    public class iTunesManager : Form, IMediaDiscoveryProgress, IMediaCloudProgress
    {
        private readonly long _limit;
        private readonly iTunesWizard _wizard = new iTunesWizard();
        private readonly Label _status = new Label();
        private readonly Button _finish = new Button();
        private readonly Button _cancel = new Button();
        private volatile bool _cancelled;

        public iTunesManager(Usage usage)
        {
            _limit = InfrastructureDirector.PersistenceManager.Configuration.MediaUploadLimit;
            if (usage != null)
                _limit = Math.Min(_limit, usage.freespace);

            Text = Application.ProductName;
            ClientSize = new Size(480, 360);
            StartPosition = FormStartPosition.CenterScreen;
            _wizard.SetBounds(0, 0, 480, 310);
            _wizard.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _status.SetBounds(10, 322, 290, 30);
            _status.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _finish.Text = "Finish";
            _finish.SetBounds(310, 325, 75, 25);
            _finish.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            _finish.Enabled = false;
            _finish.Click += (s, e) => Store();
            _cancel.Text = "Cancel";
            _cancel.SetBounds(395, 325, 75, 25);
            _cancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            _cancel.Click += (s, e) => Close();
            Controls.AddRange(new Control[] { _wizard, _status, _finish, _cancel });

            _wizard.OnStage += (stage, data) => BeginInvoke((MethodInvoker)delegate { ShowStage(stage, data); });
            _wizard.OnSize += ShowTally;
            FormClosing += (s, e) => _cancelled = true;
            Load += (s, e) => _wizard.LoadITunes();
        }

        public bool Cancel
        {
            get { return _cancelled; }
        }

        public int TrackLimit
        {
            get { return -1; }
        }

        public void PlaylistCreated(IPlaylist playlist)
        {
            Log.LogInformation("Playlist " + playlist.Name + " created in the cloud");
        }

        private void ShowStage(iTunesWizard.Stage stage, object data)
        {
            switch (stage)
            {
                case iTunesWizard.Stage.ConnectingToITunes:
                    _status.Text = "Connecting to iTunes...";
                    break;
                case iTunesWizard.Stage.Loading:
                    _status.Text = "Loading " + data + " tracks...";
                    break;
                case iTunesWizard.Stage.Ready:
                    _wizard.EnableListEvents = true;
                    _wizard.Tally();
                    ShowTally(_wizard.RequiredSize, _wizard.TrackCount);
                    break;
                case iTunesWizard.Stage.Storing:
                    _status.Text = "Uploading " + _wizard.TrackCount + " tracks...";
                    break;
            }
        }

        /// <summary>
        /// The wizard's tally of the checked tracks; Finish is refused above the limit.
        /// </summary>
        private void ShowTally(ulong size, long tracks)
        {
            bool fits = size <= (ulong)Math.Max(0, _limit);
            _status.Text = tracks + " tracks, " + iTunesWizard.FormatSize(size)
                + (fits ? " of " : ", over the upload limit of ") + iTunesWizard.FormatSize((ulong)Math.Max(0, _limit));
            _finish.Enabled = fits && tracks > 0;
        }

        /// <summary>
        /// Off the UI thread: the chosen tracks go to the database (discovery), then to the
        /// machine's repository with their playlist; the form closes when done.
        /// </summary>
        private void Store()
        {
            _finish.Enabled = false;
            _wizard.Enabled = false;
            ShowStage(iTunesWizard.Stage.Storing, null);
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += (s, e) =>
            {
                MusicDBHelper db = new MusicDBHelper(DomainDirector.ProviderManager.DB, Log.Logging);
                MediaDiscoveryEngine discovery = new MediaDiscoveryEngine(db, Log.Logging,
                    new IMediaDiscovery[] { new iTunesMediaDiscovery(_wizard.Artists) });
                IMediaDiscoveryProgress progress = this;
                discovery.Discover(ref progress);
                discovery.WriteContent();
                lock (SyncDriveEngine.MediaUploadLock)
                {
                    new MediaCloud(DomainDirector.ProviderManager.Vault, DomainDirector.ProviderManager.VaultExtensions,
                        DomainDirector.ProviderManager.UserAuth, db, DomainDirector.WatchedFoldersCollection.BackupRepository.name,
                        Log.Logging).Go(this);
                }
            };
            worker.RunWorkerCompleted += (s, e) =>
            {
                if (e.Error != null)
                    Log.LogError("Storing the iTunes selection failed", e.Error);
                Close();
            };
            worker.RunWorkerAsync();
        }
    }
}
