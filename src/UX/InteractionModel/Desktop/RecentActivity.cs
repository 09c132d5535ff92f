/*
 * Shows recent upload and download activity from the domain layer's database in a tool window. The
 * constructor finds the DomainDirector, passes 10 to GetLastModified to seed the list, then
 * subscribes to file-modified events. Each entity, seeded or live, is filtered by ShouldProcess
 * and handed to HandleFile, which moves to the UI thread, updates or adds a StatusItem matched by
 * RowId, and refreshes the count. A user close only hides the window.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using JalvaRia.Common;
using JalvaRia.SyncDrive.Application.TaskModel;
using JalvaRia.SyncDrive.Domain.DataModel;
using JalvaRia.SyncDrive.Domain.DomainModel;
using JalvaRia.SyncDrive.Infrastructure.SubstrateModel;

namespace UX.InteractionModel.Desktop
{
	public partial class RecentActivity : Form
	{
		private IDBProvider _db;
		public RecentActivity()
		{
			InfrastructureDirector.ThreadingManager.SetCulture(InfrastructureDirector.PersistenceManager.Registry.Culture);
			InitializeComponent();
			// Get a handle to domain layers DB provider
			foreach (ILayerDirector layerDirector in JalvaRia.SyncDrive.Application.TaskModel.Exec.Current.LayerDirectors)
				if (layerDirector is DomainDirector)
				{
					DomainDirector domainDirector = (DomainDirector)layerDirector;
					_db = domainDirector.SyncDriveEngineInstance.DB;
					// Seeded files go through the same handler as live events, so they are
					// filtered the same way.
					foreach (FileEntity file in _db.GetLastModified(10))
						DB_OnFileModified(file);
					// Subscribing comes after seeding, and the break stops at the first
					// DomainDirector found.
					domainDirector.SyncDriveEngineInstance.DB.OnFileModified += new FileModifiedHandler(DB_OnFileModified);
					break;
				}
		}
		public long Maximum { get; set; }

		void DB_OnFileModified(FileEntity file)
		{
			if (ShouldProcess(file))
			{
				HandleFile(file);
			}
		}
		delegate void HandleFileDelegate(FileEntity file);

		/// <summary>
		/// True only for upload or download operations whose status is in progress or synced; any
		/// other operation returns false.
		/// </summary>
		private bool ShouldProcess(FileEntity file)
		{
			switch (file.Operation)
			{
                case DBConstants.SQLDB_OPERATION_UPLOAD:
                    return (file.Status == DBConstants.SQLDB_STATUS_PROGRESS || file.Status == DBConstants.SQLDB_STATUS_SYNCED);
                case DBConstants.SQLDB_OPERATION_DOWNLOAD:
                    return (file.Status == DBConstants.SQLDB_STATUS_PROGRESS || file.Status == DBConstants.SQLDB_STATUS_SYNCED);
			}
			return false;
		}

		/// <summary>
		/// Truncates toward zero: progress 512 of size 2048 gives 25, and a zero progress or size
		/// gives 0.
		/// </summary>
		private int CalculatePercentage(long progress, long size)
		{
			if (progress != 0 && size != 0)
				return (int)(((double)progress / size) * 100);
			else
				return 0;
		}

		private void HandleFile(FileEntity file)
		{
			// Database events may arrive off the UI thread; Invoke reruns this method on the UI
			// thread and waits.
			if (InvokeRequired)
			{
				Invoke(new HandleFileDelegate(HandleFile), file);
				return;
			}
			StatusWindow.StatusItem item = Find(file);
			// A file already listed keeps its control; only new ones are created and docked at the
			// top.
			bool needToAdd = item == null;
			if (needToAdd)
			{
				FileInfo _file = new FileInfo(Path.Combine(file.Parent.LocalPath, file.Local));
				item = new StatusWindow.StatusItem();
				item.Path = _file.FullName;
				item.Dock = DockStyle.Top;
			}
			item.Status = file.Status;
			if (item.Status == DBConstants.SQLDB_STATUS_PROGRESS)
			{
				int percentage = item.progressBar1.Value = CalculatePercentage(file.Progress, file.Length);
				// At exactly 100 the bar switches to marquee instead of showing a full block bar.
				if (percentage == 100)
					item.progressBar1.Style = ProgressBarStyle.Marquee;
				else
				{
					item.progressBar1.Style = ProgressBarStyle.Blocks;
					item.progressBar1.Value = percentage;
				}
			}
			// Find casts every control's Tag to FileEntity, so each control in itemList must carry
			// one.
			item.Tag = file;
			if (needToAdd)
				itemList.Controls.Add(item);
			UpdateItemCount();
		}

		private StatusWindow.StatusItem Find(FileEntity file)
		{
			foreach (Control control in itemList.Controls)
				if (file.RowId == ((FileEntity)control.Tag).RowId)
					return (StatusWindow.StatusItem)control;
			return null;
		}

		private void RecentActivity_FormClosing(object sender, FormClosingEventArgs e)
		{
			// Cancelling the user's close keeps the form alive and still subscribed, so it keeps
			// updating while hidden; an application exit or shutdown closes it.
			if (e.CloseReason == CloseReason.UserClosing)
			{
				e.Cancel = true;
				Hide();
			}
		}

		private void clearList_Click(object sender, EventArgs e)
		{
			// The controls are copied first so they can still be disposed after being removed from
			// the panel.
			Control[] items = itemList.Controls.Cast<Control>().ToArray();
			itemList.Controls.Clear();
			foreach (Control item in items)
				item.Dispose();
			UpdateItemCount();
		}

		private void UpdateItemCount()
		{
			itemCount.Text = string.Format("{0} item{1}", itemList.Controls.Count, itemList.Controls.Count == 1 ? "" : "s");
			int _uploadingCounts = 0;
			int _downloadingCounts = 0;
			_db.GetCountOfFilesPending(ref _uploadingCounts, ref _downloadingCounts);
			// One control gives "1 item", three give "3 items", followed by the pending counts
			// filled in by the database call.
			itemCount.Text = string.Format("{0} item{1} [Pending uploads:{2}, Pending downloads:{3}]", itemList.Controls.Count, itemList.Controls.Count == 1 ? "" : "s", _uploadingCounts, _downloadingCounts);
		}
	}
}
