/*
 * Exercises GridFsHandler against the "tests" bucket: uploads from bytes and streams, file
 * snapshots, downloads to arrays and streams, renames, deletes, and Guid-to-ObjectId conversion.
 * Stored reads the bucket's raw collections directly, so a test can check what was written without
 * going through the handler. The rename and delete tests each keep two snapshots of one file.
 * After a delete, using the snapshot that was passed to Delete throws ObjectDisposedException,
 * while the untouched snapshot reaches the server and gets GridFSFileNotFoundException.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.GridFS;
using Xunit;

namespace CustomerShopMongoConnection.Tests
{
    [Collection("mongo")]
    public class GridFsHandlerTests
    {
        private readonly GridFsHandler _handler = new GridFsHandler("tests");

        /// <summary>
        /// GridFS keeps a bucket named X in the collections X.files and X.chunks.
        /// </summary>
        private static IMongoCollection<BsonDocument> Stored(string suffix) =>
            CustomerShopMongoSingleton.Database.GetCollection<BsonDocument>("tests." + suffix);

        [Fact]
        public void UploadBytesStoresTheFileWithEmptyMetadata()
        {
            ObjectId id = _handler.UploadBytes("bytes.bin", new byte[10]);
            BsonDocument stored = Stored("files").Find(new BsonDocument("_id", id)).Single();
            Assert.Equal("bytes.bin", stored["filename"]);
            // Metadata is stored as an empty document rather than being left out.
            Assert.Equal(new BsonDocument(), stored["metadata"]);
        }

        [Fact]
        public void UploadStreamReturnsTheStoredFilesSnapshot()
        {
            byte[] bytes = RandomNumberGenerator.GetBytes(10);
            GridFsFile file = _handler.UploadStream("stream.bin", new MemoryStream(bytes));
            // 255 * 1024 = 261120 bytes is the GridFS default chunk size.
            Assert.Equal(("stream.bin", 10L, 255 * 1024), (file.Filename, file.Length, file.ChunkSizeBytes));
            Assert.Equal(bytes, _handler.DownloadBytes(file.BsonId));
        }

        [Fact]
        public void GetFileReturnsTheSnapshotAndThrowsForAMissingId()
        {
            ObjectId id = _handler.UploadBytes("get.bin", new byte[5]);
            GridFsFile file = _handler.GetFile(id);
            Assert.Equal((id.ToString(), "get.bin", 5L), (file.BsonId, file.Filename, file.Length));
            Assert.Throws<InvalidOperationException>(() => _handler.GetFile(ObjectId.GenerateNewId()));
        }

        [Fact]
        public void DownloadBytesReturnsTheChunksInOrderAndRefusesAStringThatIsNoObjectId()
        {
            // At 261120 bytes per chunk, 600000 bytes span three chunks (261120 + 261120 + 77760),
            // so the comparison also checks that the chunks are joined in order.
            byte[] bytes = RandomNumberGenerator.GetBytes(600000);
            ObjectId id = _handler.UploadBytes("big.bin", bytes);
            Assert.Equal(bytes, _handler.DownloadBytes(_handler.GetFile(id)));
            Assert.Equal(bytes, _handler.DownloadBytes(id.ToString()));
            // A string that is not a 24-digit hex ObjectId is refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => _handler.DownloadBytes("not-an-id"));
        }

        [Fact]
        public void DownloadStreamWritesTheStoredBytes()
        {
            byte[] bytes = RandomNumberGenerator.GetBytes(20);
            var destination = new MemoryStream();
            _handler.DownloadStream(_handler.UploadStream("copy.bin", new MemoryStream(bytes)), destination);
            Assert.Equal(bytes, destination.ToArray());
        }

        [Fact]
        public async Task RenameChangesTheStoredFileAndTheSnapshotAndThrowsWhenTheFileIsGone()
        {
            ObjectId id = _handler.UploadBytes("old.txt", new byte[3]);
            // There are two snapshots of one file: Rename updates only the one it is given.
            GridFsFile file = _handler.GetFile(id), stale = _handler.GetFile(id);
            await _handler.Rename(file, "new.txt");
            Assert.Equal("new.txt", file.Filename);
            Assert.Equal("new.txt", _handler.GetFile(id).Filename);

            await _handler.Delete(file);
            await Assert.ThrowsAsync<GridFSFileNotFoundException>(() => _handler.Rename(stale, "newer.txt"));
            // The failed rename leaves the stale snapshot's name unchanged.
            Assert.Equal("old.txt", stale.Filename);
        }

        [Fact]
        public async Task DeleteRemovesTheFileAndItsChunksAndThrowsWhenTheFileIsGone()
        {
            // 300000 bytes fill two chunks, so the chunk check below covers more than one.
            ObjectId id = _handler.UploadBytes("gone.txt", new byte[300000]);
            GridFsFile file = _handler.GetFile(id), stale = _handler.GetFile(id);
            await _handler.Delete(file);
            Assert.Throws<InvalidOperationException>(() => _handler.GetFile(id));
            Assert.Empty(Stored("chunks").Find(new BsonDocument("files_id", id)).ToList());
            // The snapshot handed to Delete is disposed, so later calls with it fail locally.
            Assert.Throws<ObjectDisposedException>(() => _handler.DownloadBytes(file));
            await Assert.ThrowsAsync<ObjectDisposedException>(() => _handler.Rename(file, "x"));

            await Assert.ThrowsAsync<GridFSFileNotFoundException>(() => _handler.Delete(stale));
            Assert.Equal("gone.txt", stale.Filename);
        }

        /// <summary>
        /// Guid.ToByteArray stores the first three fields little-endian, so 00112233-4455-6677
        /// becomes 33 22 11 00 55 44 77 66. With 88 99 aa bb that makes the twelve ObjectId bytes,
        /// and cc dd ee ff are dropped.
        /// </summary>
        [Fact]
        public void AsGuidTakesTheFirstTwelveBytesOfTheGuid() =>
            Assert.Equal(ObjectId.Parse("33221100554477668899aabb"),
                GridFsHandler.AsGuid(Guid.Parse("00112233-4455-6677-8899-aabbccddeeff")));
    }
}
