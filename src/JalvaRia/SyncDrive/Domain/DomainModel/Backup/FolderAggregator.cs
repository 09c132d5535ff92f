/*
 * Groups directories by shared parent. The list is sorted by full path with ordinal comparison,
 * and each run of consecutive entries with the same parent becomes one AggregatedFolder whose Root
 * is that parent. The caller's list is sorted in place, and an empty list yields no groups.
 */
namespace JalvaRia.SyncDrive.Domain.DomainModel.Backup
{
    using System.Collections.Generic;
    using System.IO;

    public class FolderAggregator
    {
        public class AggregatedFolder
        {
            private DirectoryInfo _Root;
            public HashSet<DirectoryInfo> Children
            {
                get { return _Children; }
            }
            private HashSet<DirectoryInfo> _Children = new HashSet<DirectoryInfo>();

            public DirectoryInfo Root
            {
                get { return _Root; }
            }

            public AggregatedFolder(DirectoryInfo root)
            {
                _Root = root;
            }
        }

        public List<AggregatedFolder> Folders
        {
            get{return _Folders;}
        }
        private List<AggregatedFolder> _Folders = new List<AggregatedFolder>();

        public FolderAggregator(List<DirectoryInfo> folders)
        {
            Aggregate(folders);
        }

        internal void Aggregate(List<DirectoryInfo> folders)
        {
            folders.Sort(delegate(DirectoryInfo lhs, DirectoryInfo rhs) { return string.CompareOrdinal(lhs.FullName, rhs.FullName); });

            AggregatedFolder current = null;
            foreach(DirectoryInfo folder in folders)
            {
                if (current == null)
                {
                    current = new AggregatedFolder(folder.Parent);
                    current.Children.Add(folder);
                    continue;
                }

                // Only the current group is compared, so one parent can end up with several
                // groups. For C:\A\X, C:\A\X\Y and C:\A\Z the groups are A{X}, then X{Y}, then
                // A{Z}.
                if (current.Root.FullName == folder.Parent.FullName)
                {
                    current.Children.Add(folder);
                    continue;
                }

                _Folders.Add(current);
                current = new AggregatedFolder(folder.Parent);
                current.Children.Add(folder);
            }

            if (current != null)
                _Folders.Add(current);
        }
    }
}
