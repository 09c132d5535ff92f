using System;
using System.Windows.Forms;
using JalvaRia.SyncDrive.Domain.DomainModel;
using JalvaRia.SyncDrive.Domain.DataModel;

namespace UX.InteractionModel.Desktop
{
    public partial class Music : UserControl
    {
        private IDBProvider _db;

        public Music()
        {
            InitializeComponent();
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
                var stats = new MusicStatistics(_db).Stats;
            }

            catch (Exception)
            {

            }

        }
    }
}
