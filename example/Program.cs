/*
 * Uploads the file named by the first argument to a GridFS bucket, which is the second argument or
 * "files" by default. It then downloads the file and compares its bytes with the file on disk,
 * renames it, reads the new name back by id, and deletes it. The exit code is 1 when no file is
 * given and 0 otherwise.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CustomerShopMongoConnection;
using MongoDB.Bson;

namespace Example
{
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- FILE [BUCKET]");
                return 1;
            }

            var handler = new GridFsHandler(args.Length > 1 ? args[1] : "files");
            GridFsFile file;
            using (FileStream source = File.OpenRead(args[0]))
            {
                file = handler.UploadStream(Path.GetFileName(args[0]), source);
            }
            Console.WriteLine($"uploaded {file.Filename}: {file.Length} bytes, id {file.BsonId}");

            // The file is read from disk again here rather than kept from the upload, so a change
            // on disk after the upload shows up as a difference.
            bool match = handler.DownloadBytes(file).SequenceEqual(File.ReadAllBytes(args[0]));
            Console.WriteLine(match ? "downloaded bytes match the file" : "downloaded bytes DIFFER from the file");

            await handler.Rename(file, "renamed-" + file.Filename);
            // GetFile takes an ObjectId, so the snapshot's string id is parsed back into one.
            Console.WriteLine($"renamed to {handler.GetFile(ObjectId.Parse(file.BsonId)).Filename}");

            await handler.Delete(file);
            Console.WriteLine("deleted");
            return 0;
        }
    }
}
