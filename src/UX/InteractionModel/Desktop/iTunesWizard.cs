/*
 * Reads the iTunes library over COM on a BackgroundWorker into an Artist, Album and Track tree
 * kept in Artists, then lets the user check items in three linked lists and keeps check states
 * consistent up and down that tree. When iTunes signals that COM calls are enabled, LoadITunes
 * clears everything and starts the worker. The worker walks every library track through
 * ProcessTrack, GetArtist and GetAlbum, raising stage, artist, album and track events on the
 * worker thread. After loading, the host sets EnableListEvents, and ItemCheck handlers defer their
 * work with BeginInvoke. Each click ends in SizeChange, which re-tallies the checked tracks and
 * reports bytes and count.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Threading;
using iTunesLib;


namespace UX.InteractionModel.Desktop
{
    public partial class iTunesWizard : System.Windows.Forms.UserControl
    {
        public delegate void ArtistHandler(Artist artist);
        public event ArtistHandler OnArtist;

        public delegate void AlbumHandler(Album Album);
        public event AlbumHandler OnAlbum;

        /// <summary>
        /// The count is the 1-based number of tracks read so far, so a handler can compare it with
        /// the total sent with Stage.Loading.
        /// </summary>
        public delegate void TrackHandler(Track Track, int count);
        public event TrackHandler OnTrack;

        /// <summary>
        /// Reports the summed size in bytes and the number of checked tracks, both computed by
        /// Tally.
        /// </summary>
        public delegate void SizeChangedHandler(ulong size, long tracks);
        public event SizeChangedHandler OnSize;

        /// <summary>
        /// A load moves through ConnectingToITunes, then Loading, then Ready; on success Ready is
        /// raised twice, once by LoadTracks and once by worker_DoWork.
        /// </summary>
        public  enum Stage
        {
            Ready,
            ConnectingToITunes,
            Loading,
            Storing
        }
        /// <summary>
        /// The data argument is the library's track count for Loading and null for the other
        /// stages.
        /// </summary>
        public delegate void StageHandler(Stage stage, Object data);
        public event StageHandler OnStage;
        
        /// <summary>
        /// Keyed by artist name after an empty name is replaced with UnknownArtistText, so all
        /// nameless tracks share one Artist.
        /// </summary>
        public Dictionary<string, Artist> Artists = new Dictionary<string, Artist>();
        private BackgroundWorker worker;        // Thread to do iTunes read to allow background inialzation
        public string UnknownArtistText { get; set; }
        public string UnknownAlbumText { get; set; }
        public bool EnableListEvents { get; set; }

        /// <summary>
        /// _TrackCount and _lastSize change only inside Tally, so they stay stale until Tally or
        /// SizeChange runs.
        /// </summary>
        private long _TrackCount;
        public long TrackCount { get { return _TrackCount; }}

        private ulong _lastSize;
        public ulong RequiredSize { get { return _lastSize;} }
 
        /// <summary>
        /// Only track states are counted, not album or artist states, so the result depends on the
        /// cascades having pushed Checked down to the tracks. Example: checked tracks of 3,000,000
        /// and 5,000,000 bytes give TrackCount 2 and RequiredSize 8,000,000.
        /// </summary>
        public void Tally()
        {
            _TrackCount = 0;
	        _lastSize = 0;
            foreach(KeyValuePair<string, Artist> item in Artists)
            {
	            foreach(Album album in item.Value.Albums)
                {
		            foreach(Track track in album.Tracks)
    	            {
			            if(track.SelectionState == CheckState.Checked)
                        {
                            _TrackCount++;
                            _lastSize += (ulong)track.Size;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Creates the COM application object at once and subscribes to its event; no load starts
        /// here.
        /// </summary>
        public iTunesWizard()
        {
            InitializeComponent();
            UnknownArtistText   = "Unknown Artist";
            UnknownAlbumText    = "Unknown Album";
            EnableListEvents    = false;

            _iTunesApp          = new iTunesAppClass();

            // Register the iTunes APP event handlers
            // We can't call iTunes directly from the UI though than thread because sometimes iTunes
	        // hangs. So we register this event handler do the actual loading in a thread that it
	        // can't hang.
            _iTunesApp.OnCOMCallsEnabledEvent += new _IiTunesEvents_OnCOMCallsEnabledEventEventHandler(app_OnCOMCallsEnabledEvent);

            // The worker has no progress reporting; progress leaves through the OnTrack and
            // OnStage events instead.
            BackgroundWorker backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
            backgroundWorker1.DoWork += new System.ComponentModel.DoWorkEventHandler(this.worker_DoWork);
            backgroundWorker1.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.worker_RunWorkerCompleted);
            worker = backgroundWorker1;

        }

        private iTunesApp _iTunesApp;

        /// <summary>
        /// Every time iTunes re-enables COM calls a full reload is attempted, which LoadITunes
        /// skips while the worker is busy.
        /// </summary>
        private void app_OnCOMCallsEnabledEvent()
        {
	        LoadITunes();
        }

        /// <summary>
        /// Runs on the worker thread, so OnStage, OnArtist, OnAlbum and OnTrack handlers are called
        /// off the UI thread.
        /// </summary>
        private void worker_DoWork(object sender, DoWorkEventArgs e)
        {
 	        emitStage(Stage.ConnectingToITunes);
                LoadTracks(_iTunesApp.LibraryPlaylist.Tracks);
                emitStage(Stage.Ready);
        }

        /// <summary>
        /// A load that failed (an iTunes call threw) is logged and still ends in Ready, with the
        /// tracks read so far.
        /// </summary>
        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                JalvaRia.Common.Log.LogError("Loading the iTunes library failed", e.Error);
                emitStage(Stage.Ready);
            }
        }

       /// <summary>
       /// Enumerates the COM collection one track at a time; each track is added to the tree before
       /// OnTrack is raised for it.
       /// </summary>
       internal void LoadTracks(IITTrackCollection tracks)
       {
            System.Collections.IEnumerator trackEnumerator = tracks.GetEnumerator();
            int trackCount = 0;

	        emitStage(Stage.Loading, tracks.Count);

	        while(trackEnumerator.MoveNext())
	        {
		        Track   track = ProcessTrack((IITTrack)trackEnumerator.Current);
		        trackCount++;

		        if (OnTrack != null)
			        OnTrack(track, trackCount);

	        }
	        emitStage(Stage.Ready);
        }

        /// <summary>
        /// A new Track is appended on each call, even when an album already has a track of the same
        /// name. Because GetArtist runs before GetAlbum, every artist gets at least one album.
        /// </summary>
        internal Track ProcessTrack (IITTrack track)
        {
	        Track  result = null;

            Artist artist = GetArtist(track.Artist);
            Album album = GetAlbum(ref artist, track.Album);
            string path = "";
			// Only file tracks expose a Location; any other kind keeps an empty path.
			if (track.Kind == ITTrackKind.ITTrackKindFile)
			{
				path = ((IITFileOrCDTrack)track).Location;
			}
			result = new Track(track.Name, path, track.Size);
            album.Tracks.Add(result);

	        return result;
        }

        /// <summary>
        /// Album names are matched exactly within one artist, so the same album name under two
        /// artists yields two separate Album objects. OnAlbum fires only when a new album is
        /// created.
        /// </summary>
        internal Album GetAlbum(ref Artist artist, string album)
        {
            album = string.IsNullOrEmpty(album) ? UnknownAlbumText : album;
            Album Album = artist.Albums.Find(delegate(Album lhs) { return (lhs.Name == album); });

            if (Album == null)
            {
                Album = new Album(album);
                artist.Albums.Add(Album);

                if (OnAlbum != null)
                    OnAlbum(Album);
            }

            return Album;
        }

        private Artist GetArtist(string name)
        {
            Artist result = null;

			name = string.IsNullOrEmpty(name) ? UnknownArtistText : name;
            if(false == Artists.TryGetValue(name, out result))
            {
                result = new Artist(name);
                Artists.Add(result.Name, result);
                // Only artist names go into a list during loading; albums and tracks are listed
                // later, when an artist is selected.
                AddListItem(lstArtist, result.Name);

                if (OnArtist != null)
                    OnArtist(result);
            }

            return result;
        }

        /// <summary>
        /// Called off the UI thread, the method re-posts itself through BeginInvoke and returns at
        /// once, so the item shows up asynchronously; on the UI thread it adds directly.
        /// </summary>
        internal void AddListItem(CheckedListBox box, string text)
        {
	        if(this.InvokeRequired)
	        {
		        MethodInvoker method = delegate { AddListItem(box, text); };
		        BeginInvoke(method);
	        }
	        else
	        {
                box.Items.Add(text);
	        }
        }

        /// <summary>
        /// Creates and discards a fresh COM object on each read; any exception counts as
        /// unavailable.
        /// </summary>
        public static bool IsITunesAvailable
        {
            get
            {
                try {
                    new iTunesAppClass();
                    return true;
                }
                catch(Exception)
                {
                    return false;
                }
            }
        }

        public void LoadITunes()
        {
            // RunWorkerAsync throws InvalidOperationException while the worker is busy, so a
            // reload during a load is ignored. The lists stop reacting while the worker fills
            // Artists; the host turns them on again at Ready.
            if (this.worker.IsBusy != true && IsITunesAvailable == true)
            {
                this.EnableListEvents = false;
                this.Artists.Clear();
                this.lstAlbum.Items.Clear();
                this.lstArtist.Items.Clear();
                this.lstTracks.Items.Clear();
                this.worker.RunWorkerAsync();
            }
       }

        /// <summary>
        /// Handlers run on the caller's thread, which during a load is the worker thread.
        /// </summary>
        internal void emitStage(Stage stage, Object data = null)
	    {
		    if(OnStage != null)
			    OnStage(stage, data);
	    }

        private void lstArtist_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            // EnableListEvents starts false and LoadITunes turns it off, so the lists don't react
            // until the host turns it on.
            if (EnableListEvents ==false)
	            return;

            // Selecting an artist fills the albums list, and that selects its first album, which
            // also raises lstAlbum_SelectedIndexChanged; the tracks are then filled once more
            // here.
            Artist selected = Artists[lstArtist.SelectedItem.ToString()];
            PopulateAlbums(selected);
            String albumName = lstAlbum.SelectedItem.ToString();
            PopulateTracks(selected.Albums.Find(delegate(Album lhs) { return (lhs.Name == albumName); }));
        }

        private void lstAlbum_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            if(EnableListEvents == false)
		        return;

            String albumName = lstAlbum.SelectedItem.ToString();
            PopulateTracks(Artists[lstArtist.SelectedItem.ToString()].Albums.Find(delegate(Album lhs) { return (lhs.Name == albumName); }));
        }

        /// <summary>
        /// lstAlbum is unsorted, so its indexes match artist.Albums; ProcessArtistClick relies on
        /// this when it sets album boxes by index.
        /// </summary>
        internal void PopulateAlbums(Artist artist)
        {
            lstAlbum.Items.Clear();
            lstTracks.Items.Clear();
	        foreach(Album item in artist.Albums)
	        {
                lstAlbum.Items.Add(item.Name, item.SelectionState);
            }
            // Setting SelectedIndex raises SelectedIndexChanged, which fills the tracks list while
            // events are enabled.
            if (lstAlbum.Items.Count > 0)
                lstAlbum.SelectedIndex = 0;
        }

        /// <summary>
        /// lstTracks is unsorted, so item index i is album.Tracks[i]; ProcessTrackClick depends on
        /// this order.
        /// </summary>
        internal void PopulateTracks(Album album)
        {
	        lstTracks.Items.Clear();
            foreach (Track item in album.Tracks)
	        {
		        lstTracks.Items.Add(item.Name, item.SelectionState);
	        }
        }


        /// <summary>
        /// Reading summarizes the artist list's boxes; writing Indeterminate is ignored, while
        /// Checked or Unchecked is cascaded through each artist to its albums and tracks.
        /// </summary>
        public CheckState PrevailingState
        {
	        get
	        {
		        return GetPrevailingState(this.lstArtist);
	        }

	        set
	        {
		        if(value != CheckState.Indeterminate)
		        {
			        foreach(KeyValuePair<string, Artist> item in Artists)
			        {
				        item.Value.SelectionState = value;
				        // FindString returns the first item that starts with the text, or -1 when
				        // none does.
				        int index = lstArtist.FindString(item.Value.Name);
				        if(index >= 0)
                        {
                            lstArtist.SetItemCheckState(index, value);
                        }
			        }
		        }
	        }
        }

        /// <summary>
        /// Returns Checked if every item is checked, Unchecked if every item is unchecked or the
        /// list is empty, and otherwise Indeterminate. Example: Checked, Checked, Unchecked returns
        /// Indeterminate at the third item, because any is already true.
        /// </summary>
        private CheckState GetPrevailingState(CheckedListBox box)
        {
	        bool any = false;
	        bool none = false;

	        for(int index = 0, count = box.Items.Count; index < count; index++)
	        {
		        switch(box.GetItemCheckState(index))
		        {
		        case CheckState.Checked:
			        if(none)
				        return CheckState.Indeterminate;
			        any = true;
			        break;
		        case CheckState.Indeterminate:
                    return CheckState.Indeterminate;
                case CheckState.Unchecked:
			        if(any)
				        return CheckState.Indeterminate;
			        none = true;
			        break;
		        }
	        }

	        if(false == any)
	        {
		        return CheckState.Unchecked;
	        }

	        return CheckState.Checked;
        }

        /// <summary>
        /// ItemCheck fires before the list stores the new state, so the work is posted with
        /// BeginInvoke to read the updated state afterwards.
        /// </summary>
        private void lstTracks_ItemCheck(object sender, ItemCheckEventArgs e)
        {
            if (EnableListEvents == false )
	            return;

	        // Only changes made while the tracks list has focus are processed, so states set by
	        // code from the album or artist handlers are not handled again here.
	        if(this.lstTracks.Focused == true)
	        {
		        MethodInvoker method = delegate { ProcessTrackClick(e.Index); };
		        BeginInvoke(method);
	        }
        }

        /// <summary>
        /// Works up the tree: the track state sets the album's prevailing state, and that sets the
        /// artist's. Example: an album with two of three tracks checked becomes Checked when the
        /// third is checked.
        /// </summary>
        internal void ProcessTrackClick(int index)
        {
            String albumName = lstAlbum.SelectedItem.ToString();
	        Album album = Artists[lstArtist.SelectedItem.ToString()].Albums.Find(delegate(Album lhs) { return (lhs.Name == albumName); });

            album.Tracks[index].SelectionState = lstTracks.GetItemCheckState(index);
            CheckState albumState = GetPrevailingState(this.lstTracks);
            album.SelectionState = albumState;
            // SetItemCheckState raises ItemCheck on lstAlbum, which queues a ProcessAlbumClick
            // with the same value.
            lstAlbum.SetItemCheckState(lstAlbum.SelectedIndex, albumState);

            CheckState artistState = GetPrevailingState(this.lstAlbum);
            lstArtist.SetItemCheckState(lstArtist.SelectedIndex, artistState);

            // A Checked or Unchecked artist state also cascades to all its albums and tracks in
            // the tree.
            Artists[lstArtist.SelectedItem.ToString()].SelectionState = artistState;

	        SizeChange();
        }

        /// <summary>
        /// Tally runs only when OnSize has a subscriber.
        /// </summary>
        internal void SizeChange()
        {
	        if(OnSize != null)
	        {
		        Tally();
		        OnSize(this._lastSize, this._TrackCount);
	        }
        }

        /// <summary>
        /// The album index is looked up under the selected artist, because lstAlbum holds only that
        /// artist's albums.
        /// </summary>
        internal void ProcessAlbumClick(int albumIndex, CheckState value)
        {
            String albumName = lstAlbum.Items[albumIndex].ToString();
	        Album album = Artists[lstArtist.SelectedItem.ToString()].Albums.Find(delegate(Album lhs) { return (lhs.Name == albumName); });

	        album.SelectionState = value;
	        // An Indeterminate album keeps its tracks' individual states; the track list shows
	        // only the selected album's.
	        if(value != CheckState.Indeterminate && albumIndex == lstAlbum.SelectedIndex)
	        {
		        for(int index = 0, count = lstTracks.Items.Count; index < count; index++)
		        {
			        lstTracks.SetItemCheckState(index, value);
		        }
	        }

	        // The artist's state is set from the album list's prevailing state, so it becomes
	        // Indeterminate when its albums differ.
	        CheckState state = GetPrevailingState(lstAlbum);
            Artists[lstArtist.SelectedItem.ToString()].SelectionState = GetPrevailingState(lstAlbum);
            lstArtist.SetItemCheckState(lstArtist.SelectedIndex, state);
			SizeChange();
        }

        /// <summary>
        /// Posting the work lets the list finish storing e.NewValue before the tree and the other
        /// lists are changed.
        /// </summary>
        private void lstAlbum_ItemCheck(object sender, ItemCheckEventArgs e)
        {
            if (EnableListEvents == false)
	            return;

	        BeginInvoke(new MethodInvoker(delegate { ProcessAlbumClick(e.Index, e.NewValue); }));
        }

        private void lstArtist_ItemCheck(object sender, ItemCheckEventArgs e)
        {
            if (EnableListEvents == false)
	            return;

	        BeginInvoke(new MethodInvoker(delegate { ProcessArtistClick(e.Index, e.NewValue); }));
        }

        /// <summary>
        /// Windows shell function that writes a short human-readable byte size into the buffer.
        /// </summary>
        [DllImport("shlwapi.dll")]
        private static extern void StrFormatByteSize64(ulong qdw, StringBuilder builder, uint cchBuf);

        /// <summary>
        /// The artist is found by the item's text, because lstArtist is sorted and its indexes do
        /// not match the insertion order of Artists.
        /// </summary>
        internal void ProcessArtistClick(int artistIndex, CheckState value)
        {
	        Artist artist = Artists[lstArtist.Items[artistIndex].ToString()];

	        // Checked or Unchecked cascades through every album to its tracks; Indeterminate
	        // changes nothing below. The album list shows only the selected artist's albums.
	        if(value != CheckState.Indeterminate)
	        {
		        for(int index = 0, count = artist.Albums.Count; index < count; index++)
		        {
			        artist.Albums[index].SelectionState = value;
			        if(artistIndex == lstArtist.SelectedIndex)
				        lstAlbum.SetItemCheckState(index,  value);
		        }
	        }
	        SizeChange();
        }

        /// <summary>
        /// The 128-character buffer capacity is passed as the limit for the formatted string.
        /// </summary>
        public static string FormatSize(ulong size)
        {
            StringBuilder builder = new StringBuilder(128);
            StrFormatByteSize64(size, builder, (uint)builder.Capacity);
            return builder.ToString();
        }

        /// <summary>
        /// Album and Artist hide SelectionState and Size with new, so through a MusicItem reference
        /// the base properties apply and nothing cascades.
        /// </summary>
        public abstract class MusicItem
        {
	        protected MusicItem(string name)
            {
                Name = name;
                SelectionState = CheckState.Unchecked;
            }
	        public string Name { get; set; }
            public CheckState SelectionState { get; set; }
	        public long Size { get; set; }
	        public string File { get; set; }
        };

        public class Track : MusicItem
        {
	        public Track(string name, string file, long size) : base(name)
	        {
		        File = file;
		        Size = size;
	        }
        }

        /// <summary>
        /// Setting Checked or Unchecked overwrites every track's state; Indeterminate is stored
        /// only on the album.
        /// </summary>
        public class Album : MusicItem
        {
            public new CheckState SelectionState {
                get
                {
                    return base.SelectionState;
                }
                set
                {
                    if(value != CheckState.Indeterminate)
                    {
                        foreach (Track track in Tracks)
                        {
                            track.SelectionState = value;
                        }
                    }
                    base.SelectionState = value;
                }
            }

            private long _SelectedTracks;

            public long SelectedTracks { get { return _SelectedTracks; } }
            /// <summary>
            /// The getter sums only checked tracks and recomputes SelectedTracks as a side effect,
            /// so read Size before SelectedTracks. Example: a checked 4 MB track and an unchecked 6
            /// MB track give 4 MB and 1. The setter's value is never read back.
            /// </summary>
            public new long Size
            {
                get
                {
                    _SelectedTracks = 0;
                    long size = 0;
                    foreach (Track track in Tracks)
                    {
                        if (track.SelectionState == CheckState.Checked)
                        {
                            size += track.Size;
                            _SelectedTracks++;
                        }
                    }
                    return size;
                }
                set
                {
                    base.Size = value;
                }
            }
    	    public List<Track> Tracks = new List<Track>();
	        public Album(string name) : base(name)
	        {
	        }
        }

        /// <summary>
        /// Setting Checked or Unchecked pushes the state to each album, which in turn pushes it to
        /// the tracks.
        /// </summary>
        public class Artist : MusicItem
        {
            public new CheckState SelectionState
            {
                get
                {
                    return base.SelectionState;
                }
                set
                {
                    if (value != CheckState.Indeterminate)
                    {
                        foreach (Album album in Albums)
                        {
                            album.SelectionState = value;
                        }
                    }
                    base.SelectionState = value;
                }
            }

            public List<Album> Albums = new List<Album>();
            private long _SelectedTracks;

            public long SelectedTracks { get { return _SelectedTracks; } }

            /// <summary>
            /// Sums each album's checked size and refreshes SelectedTracks from the counts each
            /// album's Size getter has just computed.
            /// </summary>
            public new long Size
            {
                get
                {
                    long size = 0;
                    _SelectedTracks = 0;
                    foreach (Album album in Albums)
                    {
                        size += album.Size;
                        _SelectedTracks += album.SelectedTracks;
                    }
                    return size;
                }
                set
                {
                    base.Size = value;
                }
            }

    	    public Artist(string name) : base(name)
	        {
	        }
        }
    }
}
