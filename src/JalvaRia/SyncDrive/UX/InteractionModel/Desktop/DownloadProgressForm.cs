using System;
using System.Drawing;
using System.Net;
using System.Windows.Forms;
using LocalisedStringTable = global::Infrastructure.SubstrateModel.LocalisedStringTable;

namespace JalvaRia.SyncDrive.UX.InteractionModel.Desktop
{
    /// <summary>
    /// Shows the progress of the update download; Cancel (or closing) raises OnDownloadCancelled.
    /// </summary>
    public class DownloadProgressForm : Form
    {
        public delegate void DownloadCancelled();
        public event DownloadCancelled OnDownloadCancelled;

        private readonly Label _description = new Label();
        private readonly ProgressBar _progress = new ProgressBar();
        private bool _cancelRaised;

        public DownloadProgressForm()
        {
            Text = LocalisedStringTable.DownloadAndInstall;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(360, 110);
            _description.SetBounds(10, 10, 340, 30);
            _progress.SetBounds(10, 45, 340, 20);
            Button cancel = new Button { Text = LocalisedStringTable.CancelBtn };
            cancel.SetBounds(270, 75, 80, 25);
            cancel.Click += (s, e) => Cancel();
            Controls.AddRange(new Control[] { _description, _progress, cancel });
            FormClosing += (s, e) => { if (e.CloseReason == CloseReason.UserClosing) Cancel(); };
        }

        public void SetDescription(string description)
        {
            _description.Text = description;
        }

        public void UpdateDownloadProgress(object sender, DownloadProgressChangedEventArgs e)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => UpdateDownloadProgress(sender, e)));
                return;
            }
            _progress.Value = Math.Max(0, Math.Min(100, e.ProgressPercentage));
        }

        private void Cancel()
        {
            if (_cancelRaised)
                return;
            _cancelRaised = true;
            if (OnDownloadCancelled != null)
                OnDownloadCancelled();
        }
    }
}
