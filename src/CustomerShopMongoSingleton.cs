using System.Configuration;
using MongoDB.Driver;

namespace CustomerShopMongoConnection
{
    public class CustomerShopMongoSingleton
    {
        /// <summary>
        /// Volatile so that a thread skipping the lock sees a fully built client, not a
        /// half-assigned reference.
        /// </summary>
        private static volatile MongoClient _instance;
        private static volatile MongoUrl _murl;
        private static readonly object syncRoot = new object();
        public static string ConnectionStringName = "connection-mongo";

        private CustomerShopMongoSingleton() { }

        /// <summary>
        /// Overwrites database connection URL
        /// </summary>
        /// <param name="newConnectionString">MongoDb URL connection string</param>
        public static void ChangeConnection(string newConnectionString)
        {
            // Parsing comes before the lock, so a malformed string throws without touching the
            // current connection.
            MongoUrl newUrl = new MongoUrl(newConnectionString);
            // do nothing if connection is identical
            if (_murl?.ToString() == newUrl.ToString()) return;
            
            lock (syncRoot)
            {
                // Checked again inside the lock because another thread may have set the same URL
                // between the first check and acquiring the lock.
                if (_murl?.ToString() == newUrl.ToString()) return;
                _murl = newUrl;
                // A new client replaces the old one. Handlers built earlier keep the database
                // taken from the old client.
                _instance = new MongoClient(_murl);
            }
        }

        /// <summary>
        /// Gets the current connection string, reading the configuration first if no client exists yet
        /// </summary>
        public static string CurrentConnectionString { get { _ = Instance; return _murl.ToString(); } }

        public static MongoClient Instance
        {
            get
            {
                // Double-checked locking: the lock is only taken until the first client exists.
                if (_instance != null) return _instance;
                lock (syncRoot)
                {
                    if (_instance != null) return _instance;
                    // The configuration is read only if no client exists yet. Calling
                    // ChangeConnection first means this entry is never consulted.
                    _murl = new MongoUrl(ConfigurationManager.ConnectionStrings[ConnectionStringName].ConnectionString);
                    _instance = new MongoClient(_murl);
                }

                return _instance;
            }
        }

        /// <summary>
        /// The database name comes from the path of the current URL. Taken under the lock, so the
        /// client and the name come from the same ChangeConnection.
        /// </summary>
        public static IMongoDatabase Database { get { lock (syncRoot) return Instance.GetDatabase(_murl.DatabaseName); } }
    }
}
