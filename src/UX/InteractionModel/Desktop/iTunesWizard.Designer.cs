namespace UX.InteractionModel.Desktop
{
    partial class iTunesWizard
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

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.lstArtist = new System.Windows.Forms.CheckedListBox();
            this.lstAlbum = new System.Windows.Forms.CheckedListBox();
            this.lstTracks = new System.Windows.Forms.CheckedListBox();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.tableLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 3;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 40F));
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 30F));
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 30F));
            this.tableLayoutPanel1.Controls.Add(this.lstArtist, 0, 1);
            this.tableLayoutPanel1.Controls.Add(this.lstAlbum, 1, 1);
            this.tableLayoutPanel1.Controls.Add(this.lstTracks, 2, 1);
            this.tableLayoutPanel1.Controls.Add(this.label1, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.label2, 1, 0);
            this.tableLayoutPanel1.Controls.Add(this.label3, 2, 0);
            this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel1.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 2;
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 22F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.Size = new System.Drawing.Size(320, 253);
            this.tableLayoutPanel1.TabIndex = 0;
            // 
            // lstArtist
            // 
            this.lstArtist.CheckOnClick = true;
            this.lstArtist.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lstArtist.FormattingEnabled = true;
            this.lstArtist.Location = new System.Drawing.Point(3, 25);
            this.lstArtist.Name = "lstArtist";
            this.lstArtist.Size = new System.Drawing.Size(122, 225);
            this.lstArtist.Sorted = true;
            this.lstArtist.TabIndex = 0;
            this.lstArtist.ItemCheck += new System.Windows.Forms.ItemCheckEventHandler(this.lstArtist_ItemCheck);
            this.lstArtist.SelectedIndexChanged += new System.EventHandler(this.lstArtist_SelectedIndexChanged);
            // 
            // lstAlbum
            // 
            this.lstAlbum.CheckOnClick = true;
            this.lstAlbum.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lstAlbum.FormattingEnabled = true;
            this.lstAlbum.Location = new System.Drawing.Point(131, 25);
            this.lstAlbum.Name = "lstAlbum";
            this.lstAlbum.Size = new System.Drawing.Size(90, 225);
            this.lstAlbum.TabIndex = 1;
            this.lstAlbum.ItemCheck += new System.Windows.Forms.ItemCheckEventHandler(this.lstAlbum_ItemCheck);
            this.lstAlbum.SelectedIndexChanged += new System.EventHandler(this.lstAlbum_SelectedIndexChanged);
            // 
            // lstTracks
            // 
            this.lstTracks.CheckOnClick = true;
            this.lstTracks.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lstTracks.FormattingEnabled = true;
            this.lstTracks.Location = new System.Drawing.Point(227, 25);
            this.lstTracks.Name = "lstTracks";
            this.lstTracks.Size = new System.Drawing.Size(90, 225);
            this.lstTracks.TabIndex = 2;
            this.lstTracks.ItemCheck += new System.Windows.Forms.ItemCheckEventHandler(this.lstTracks_ItemCheck);
            // 
            // label1
            // 
            this.label1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.label1.Location = new System.Drawing.Point(3, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(122, 22);
            this.label1.TabIndex = 3;
            this.label1.Text = "Artist";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // label2
            // 
            this.label2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.label2.Location = new System.Drawing.Point(131, 0);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(90, 22);
            this.label2.TabIndex = 4;
            this.label2.Text = "Album";
            this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // label3
            // 
            this.label3.Dock = System.Windows.Forms.DockStyle.Fill;
            this.label3.Location = new System.Drawing.Point(227, 0);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(90, 22);
            this.label3.TabIndex = 5;
            this.label3.Text = "Track";
            this.label3.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // iTunesWizard
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.tableLayoutPanel1);
            this.Name = "iTunesWizard";
            this.Size = new System.Drawing.Size(320, 253);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
        private System.Windows.Forms.CheckedListBox lstArtist;
        private System.Windows.Forms.CheckedListBox lstAlbum;
        private System.Windows.Forms.CheckedListBox lstTracks;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label3;
    }
}
