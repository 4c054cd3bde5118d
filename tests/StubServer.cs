/*
 * Starts the Python stub on port 27018 when the xUnit collection fixture is created, waits until
 * the port accepts TCP connections, and kills the process on disposal. Test classes in the "mongo"
 * collection share this one process.
 */
using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace CustomerShopMongoConnection.Tests
{
    /// <summary>
    /// Runs stubs/mongo_stub.py on the port of the tests' App.config while the tests run.
    /// </summary>
    public sealed class StubServer : IDisposable
    {
        private readonly Process _process = Process.Start("/usr/bin/python3", $"{AppContext.BaseDirectory}mongo_stub.py 27018");

        public StubServer()
        {
            // Retries every 100 ms. After 100 failed tries, roughly ten seconds, or once the
            // process has exited, the SocketException is no longer caught and construction fails.
            for (int tries = 0; ; tries++)
            {
                try { using (new TcpClient("127.0.0.1", 27018)) return; }
                catch (SocketException) when (tries < 100 && !_process.HasExited) { Thread.Sleep(100); }
            }
        }

        public void Dispose() => _process.Kill();
    }

    [CollectionDefinition("mongo")]
    public class MongoCollection : ICollectionFixture<StubServer> { }
}
