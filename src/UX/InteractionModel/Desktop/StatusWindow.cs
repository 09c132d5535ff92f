using System.Windows.Forms;
using JalvaRia.SyncDrive.Domain.DataModel;

namespace UX.InteractionModel.Desktop
{
    /// <summary>
    /// Rows of the recent activity list.
    /// </summary>
    public class StatusWindow
    {
        /// <summary>
        /// One file: its path, and a progress bar while it is transferred (status 2).
        /// </summary>
        public class StatusItem : UserControl
        {
            private readonly Label _path = new Label();
            private long _status;
            public ProgressBar progressBar1 = new ProgressBar();

            public StatusItem()
            {
                Height = 24;
                _path.SetBounds(4, 4, 300, 16);
                _path.AutoEllipsis = true;
                _path.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
                progressBar1.SetBounds(310, 4, 80, 16);
                progressBar1.Anchor = AnchorStyles.Right | AnchorStyles.Top;
                Controls.Add(_path);
                Controls.Add(progressBar1);
            }

            public string Path
            {
                set { _path.Text = value; }
            }

            public long Status
            {
                get { return _status; }
                set
                {
                    _status = value;
                    progressBar1.Visible = value == DBConstants.SQLDB_STATUS_PROGRESS;
                }
            }
        }
    }
}
