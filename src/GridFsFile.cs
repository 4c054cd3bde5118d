/*
 * Holds a snapshot of one stored GridFS file's metadata, copied when built, with the id kept as an
 * ObjectId string. Dispose clears the fields and sets IsDisposed, which GridFsHandler checks
 * before it will use the file.
 */
using System;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.GridFS;

namespace CustomerShopMongoConnection
{
    public class GridFsFile : IDisposable
    {
        internal GridFsFile(GridFSFileInfo fsi)
        {
            ChunkSizeBytes = fsi.ChunkSizeBytes;
            Filename = fsi.Filename;
            BsonId = fsi.Id.ToString();
            Length = fsi.Length;
        }
        public int ChunkSizeBytes { get; set; }
        public string Filename { get; set; }
        public string BsonId { get; set; }
        public long Length { get; set; }
        internal bool IsDisposed { get; set; }

        public void Dispose()
        {
            ChunkSizeBytes = 0;
            Filename = null;
            // The empty ObjectId string still parses, so only IsDisposed marks the file as gone.
            BsonId = ObjectId.Empty.ToString();
            Length = 0;
            IsDisposed = true;
        }
    }
}
