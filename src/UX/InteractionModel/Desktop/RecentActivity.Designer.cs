namespace UX.InteractionModel.Desktop
{
	partial class RecentActivity
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.panel1 = new System.Windows.Forms.Panel();
			this.itemCount = new System.Windows.Forms.Label();
			this.clearList = new System.Windows.Forms.Button();
			this.itemList = new System.Windows.Forms.Panel();
			this.panel1.SuspendLayout();
			this.SuspendLayout();
			// 
			// panel1
			// 
			this.panel1.Controls.Add(this.itemCount);
			this.panel1.Controls.Add(this.clearList);
			this.panel1.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panel1.Location = new System.Drawing.Point(0, 241);
			this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(284, 21);
			this.panel1.TabIndex = 0;
			// 
			// itemCount
			// 
			this.itemCount.Dock = System.Windows.Forms.DockStyle.Fill;
			this.itemCount.Location = new System.Drawing.Point(0, 0);
			this.itemCount.Name = "itemCount";
            this.itemCount.Size = new System.Drawing.Size(222, 21);
			this.itemCount.TabIndex = 2;
			this.itemCount.Text = "{0} item{1}";
			this.itemCount.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// clearList
			// 
			this.clearList.Dock = System.Windows.Forms.DockStyle.Right;
            this.clearList.Location = new System.Drawing.Point(222, 0);
			this.clearList.Name = "clearList";
            this.clearList.Size = new System.Drawing.Size(62, 21);
			this.clearList.TabIndex = 1;
			this.clearList.Text = "Clear";
			this.clearList.UseVisualStyleBackColor = true;
			this.clearList.Click += new System.EventHandler(this.clearList_Click);
			// 
			// itemList
			// 
			this.itemList.AutoScroll = true;
			this.itemList.BackColor = System.Drawing.SystemColors.ControlLightLight;
			this.itemList.Dock = System.Windows.Forms.DockStyle.Fill;
			this.itemList.Location = new System.Drawing.Point(0, 0);
			this.itemList.Name = "itemList";
            this.itemList.Size = new System.Drawing.Size(284, 241);
			this.itemList.TabIndex = 1;
			// 
			// RecentActivity
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(284, 262);
			this.Controls.Add(this.itemList);
			this.Controls.Add(this.panel1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
			this.MinimizeBox = false;
			this.Name = "RecentActivity";
			this.ShowInTaskbar = false;
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "{0} Recent Activity";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.RecentActivity_FormClosing);
			this.panel1.ResumeLayout(false);
			this.ResumeLayout(false);

		}

		#endregion

		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.Panel itemList;
		private System.Windows.Forms.Button clearList;
		private System.Windows.Forms.Label itemCount;
	}
}
