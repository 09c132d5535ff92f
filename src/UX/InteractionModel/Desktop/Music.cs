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
            // The figures are read again each time the panel is shown, as uploads go on meanwhile.
            VisibleChanged += (s, e) => { if (Visible && _db != null) SetStats(); };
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
                lblStats.Text = new MusicStatistics(_db).Stats;
            }

            catch (Exception)
            {

            }

        }
    }
}
