/*
 * Acts as the callback for one file's upload. Error and response data are only logged. Each
 * progress report is logged and written to the file's database record. Stored IO operation
 * records, keyed by the file's row id and operation, can be added or cleared.
 */
using JalvaRia.Common;
using JalvaRia.SyncDrive.Domain.DataModel;
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Xml.Schema;


namespace JalvaRia.SyncDrive.Domain.DomainModel
{
    public class AsyncUpload : IAsyncCallBack
    {
        private IDBProvider _db;
        private FileEntity _file;
        private List<IIoOperationEntity> _operations;

        public AsyncUpload(IDBProvider db, FileEntity file)
        {
            _db = db;
            _file = file;
            // The operations are read once, here. The Operations property returns this same list,
            // and Persist and ClearIoOperations change only the database, not this field.
            _operations = _db.GetIOs(_file.RowId, _file.Operation);
            Log.LogDebug0("AsyncUpload.AsyncUpload(" + file.Local + "), operations :" + _operations.Count);
        }

        public void Error(object data)
        {
            Log.LogDebug0("AsyncUpload.Error" + _file.Local + " : " + data);
        }

        public void Response(object data)
        {
            Log.LogDebug0("AsyncUpload.Response" + _file.Local + " : " + data);
        }

        public void Progress(long progress, long size)
        {
            Log.LogDebug0("AsyncUpload.Progress" + _file.Local + " : " + progress + "/" + size);
            // Progress is written on every callback, so each report costs one database update.
            _db.UpdateFileProgress(_file, progress, size);
        }

        public void Persist(long size, string token, string checksum)
        {
            _db.AddIO(_file.RowId, _file.Operation, size, token, checksum);
        }

        public List<IIoOperationEntity> Operations
        {
            get { return _operations; }
        }

        public void ClearIoOperations()
        {
            _db.RemoveIOs(_file.RowId, _file.Operation);
        }
    }
}
