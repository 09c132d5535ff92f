using System;
using System.Windows.Forms;
using JalvaRia.SyncDrive.Domain.DomainModel;
using JalvaRia.SyncDrive.Domain.DataModel;

namespace UX.InteractionModel.Desktop
{
    public partial class Music : UserControl
    {
        private IDBProvider _db;
        private readonly Label _stats = new Label { Dock = DockStyle.Fill };

        public Music()
        {
            InitializeComponent();
            Controls.Add(_stats);
        }

        public void Activate(IDBProvider db)
        {
            _db = db;
            SetStats();
        }
        /// <summary>
        /// Any failure while reading statistics is caught here, so activating the panel doesn't
        /// throw.
        /// </summary>
        private void SetStats()
        {
            try
            {
                _stats.Text = new MusicStatistics(_db).Stats;
            }

            catch (Exception)
            {

            }

        }
    }
}
