/*
 * Callback signature for handlers told about a changed FileEntity.
 */
using JalvaRia.Common;

namespace JalvaRia.SyncDrive.Domain.DataModel
{
    public delegate void FileModifiedHandler(FileEntity file);

}
