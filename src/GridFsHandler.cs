/*
 * Wraps a GridFS bucket, named by the caller, on the database taken from the shared connection at
 * construction. Files are addressed by ObjectId, and methods that take a GridFsFile parse its
 * BsonId back and refuse a disposed file. Delete and Rename await the server call before they
 * update the passed file.
 */
using MongoDB.Driver;
using System.Threading.Tasks;
using System.IO;
using System.Linq;
using MongoDB.Bson;
using System;
using MongoDB.Driver.GridFS;

namespace CustomerShopMongoConnection
{
    public class GridFsHandler
    {
        private readonly IGridFSBucket _bucket;

        public GridFsHandler(string bucketName)
        {
            // The database is read once, so a later ChangeConnection does not move an existing
            // handler.
            IMongoDatabase db = CustomerShopMongoSingleton.Database;
            GridFSBucketOptions bOptions = new GridFSBucketOptions { BucketName = bucketName };
            _bucket = new GridFSBucket(db, bOptions);
        }

        /// <summary>
        /// Converts a Guid to Bson ObjectId by simple conversion, using the first 12 bytes of the Guid
        /// </summary>
        /// <param name="gid">Guid to convert</param>
        /// <returns>MongoDb Objectid</returns>
        public static ObjectId AsGuid(Guid gid)
        {
            // Guid.ToByteArray puts its first three groups in little-endian order, and the last
            // four bytes are dropped, so different Guids can give the same ObjectId.
            return new ObjectId(gid.ToByteArray().Take(12).ToArray());
        }

        /// <summary>
        /// Gets the stored file information for the given ObjectId
        /// </summary>
        /// <param name="id">ObjectId of the stored file</param>
        /// <returns>File information</returns>
        public GridFsFile GetFile(ObjectId id)
        {
            // Single throws if no file matches the id.
            return new GridFsFile(_bucket.Find(Builders<GridFSFileInfo>.Filter.Eq("_id", id)).Single());
        }

        /// <summary>
        /// Gets byte array from given File
        /// </summary>
        /// <param name="file">File to download</param>
        /// <returns>Bytes array</returns>
        /// <exception cref="ObjectDisposedException"/>
        public byte[] DownloadBytes(GridFsFile file)
        {
            if (file.IsDisposed) throw new ObjectDisposedException(nameof(file));

            return _bucket.DownloadAsBytes(ObjectId.Parse(file.BsonId));
        }


        public byte[] DownloadBytes(string bsonId)
        {
            // A malformed string is reported as an ArgumentException naming the parameter.
            if (!ObjectId.TryParse(bsonId, out ObjectId bid))
            {
                throw new ArgumentException("Cannot parse the supplied string to an ObjectId", nameof(bsonId));
            }

            return _bucket.DownloadAsBytes(bid);
        }


        public void DownloadStream(GridFsFile file, Stream destination)
        {
            if (file.IsDisposed) throw new ObjectDisposedException(nameof(file));
            _bucket.DownloadToStream(ObjectId.Parse(file.BsonId), destination);
        }

        public ObjectId UploadBytes(string filename, byte[] bytes)
        {
            // Stores an empty metadata document, while UploadStream stores none.
            var options = new GridFSUploadOptions { Metadata = new BsonDocument() };

            return _bucket.UploadFromBytes(filename, bytes, options);
        }

        public GridFsFile UploadStream(string filename, Stream source)
        {
            var id = _bucket.UploadFromStream(filename, source, new GridFSUploadOptions());

            // A second round trip reads back the stored length and chunk size.
            return GetFile(id);
        }

        public async Task Delete(GridFsFile file)
        {
            if (file.IsDisposed) throw new ObjectDisposedException(nameof(file));

            await _bucket.DeleteAsync(ObjectId.Parse(file.BsonId));
            // Runs only after the delete succeeds, so if DeleteAsync throws, the file object stays
            // usable.
            file.Dispose();
        }

        public async Task Rename(GridFsFile file, string newName)
        {
            if (file.IsDisposed) throw new ObjectDisposedException(nameof(file));

            await _bucket.RenameAsync(ObjectId.Parse(file.BsonId), newName);
            file.Filename = newName;
        }
    }
}
