/*
 * Tests the shared Mongo client holder. The first test checks that once its static state is
 * cleared, the next access rebuilds the client from the configured connection string. The second
 * checks that switching connections replaces the client only for a valid, different URL, while a
 * handler built earlier keeps its database. Both tests leave the holder on the configured
 * connection, because its static state is shared by every test in the "mongo" collection.
 */
using System;
using System.Configuration;
using System.Reflection;
using MongoDB.Bson;
using MongoDB.Driver;
using Xunit;
using static CustomerShopMongoConnection.CustomerShopMongoSingleton;

namespace CustomerShopMongoConnection.Tests
{
    [Collection("mongo")]
    public class CustomerShopMongoSingletonTests
    {
        /// <summary>
        /// This is read under the same name the singleton uses, so assertions compare against what
        /// the singleton would load for itself.
        /// </summary>
        private static readonly string Configured = ConfigurationManager.ConnectionStrings[ConnectionStringName].ConnectionString;
        /// <summary>
        /// Port 27018 is the port StubServer listens on.
        /// </summary>
        private const string OtherUrl = "mongodb://127.0.0.1:27018/customershop-other";

        [Fact]
        public void InstanceReadsTheCallersConfigurationWhenNoClientExists()
        {
            ChangeConnection(OtherUrl);
            // Pointing at OtherUrl first means that a pass proves the configuration is read again,
            // rather than the last changed URL being kept.
            foreach (string field in new[] { "_instance", "_murl" })
                typeof(CustomerShopMongoSingleton).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);

            Assert.Equal(Configured, CurrentConnectionString);
            Assert.Equal(1, Database.RunCommand<BsonDocument>("{ping: 1}")["ok"].ToInt32());
            // The expected name differs from the customershop-other database in OtherUrl, so this
            // tells the two connections apart.
            Assert.Equal("customershop-tests", Database.DatabaseNamespace.DatabaseName);
        }

        [Fact]
        public void ChangeConnectionReplacesTheClientButNotAnEarlierHandlersDatabase()
        {
            var handler = new GridFsHandler("change");
            ObjectId id = handler.UploadBytes("kept.txt", new byte[1]);
            MongoClient configured = Instance;
            // An unparsable URL throws, and the client that was already in place stays.
            Assert.Throws<MongoConfigurationException>(() => ChangeConnection("not a url"));
            Assert.Same(configured, Instance);
            try
            {
                ChangeConnection(OtherUrl);
                MongoClient changed = Instance;
                Assert.NotSame(configured, changed);
                Assert.Equal(OtherUrl, CurrentConnectionString);
                // Passing the URL that is already current keeps the same client instead of
                // building a new one.
                ChangeConnection(OtherUrl);
                Assert.Same(changed, Instance);

                // The handler made before the switch still reads its own database. A new handler
                // on the same bucket name uses the other database, where the id is absent.
                Assert.Equal("kept.txt", handler.GetFile(id).Filename);
                Assert.Throws<InvalidOperationException>(() => new GridFsHandler("change").GetFile(id));
            }
            finally
            {
                // This restores the configured connection even when an assertion fails, so later
                // tests in the collection do not run against OtherUrl.
                ChangeConnection(Configured);
            }
        }
    }
}
