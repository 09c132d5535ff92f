using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using JalvaRia.SyncDrive.Domain.RESTModel;

namespace UX.InteractionModel.Desktop
{
    /// <summary>
    /// Hosts the iTunes wizard: the user picks the music to upload to the cloud.
    /// </summary>
    public class iTunesManager : Form
    {
        private readonly Usage _usage;
        private readonly iTunesWizard _wizard = new iTunesWizard();

        public iTunesManager(Usage usage)
        {
            _usage = usage;
            Text = Application.ProductName;
            ClientSize = new Size(480, 360);
            StartPosition = FormStartPosition.CenterScreen;
            _wizard.Artists = new Dictionary<string, iTunesWizard.Artist>();
            _wizard.Dock = DockStyle.Fill;
            Controls.Add(_wizard);
            Load += (s, e) => _wizard.LoadITunes();
        }
    }
}
