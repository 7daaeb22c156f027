/*
 * Sets up one live test environment: a new database holding schema.sql and an admin user, plus the
 * real server started in-process on a free loopback port. It also provides a token-holding client
 * and a helper for raw SQL. xUnit shares one instance across the "server" collection. Dispose
 * stops the server and drops the database.
 */
using Microsoft.AspNetCore.Builder;
using MySqlConnector;
using ZenteRa.Lib;
using ZenteRa.Lib.Client;
using ZenteRa.Server;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace ZenteRa.Tests
{
    /// <summary>
    /// A fresh domain on the local MariaDB, with the user admin (password admin), and the real
    /// server started by its own code on a free loopback port.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        public const string ConnectionString = "Server=127.0.0.1;User ID=zentera;Password=zentera";
        public const string Secret = "test-secret";

        /// <summary>
        /// Twelve hex characters from a new Guid keep parallel runs apart. The name is joined
        /// unquoted into SQL, and hex digits keep it a valid identifier.
        /// </summary>
        public readonly string Domain = "zentera_test_" + Guid.NewGuid().ToString("N").Substring(0, 12);
        public readonly string Storage = Directory.CreateTempSubdirectory().FullName;
        public readonly string Server;
        public readonly BaseDataClient Client;
        private readonly WebApplication _app;

        public ServerFixture()
        {
            // One command creates the database, switches to it, runs the schema and inserts admin,
            // so statements must be separated by semicolons. schema.sql is read from the working
            // directory.
            Sql("CREATE DATABASE " + Domain + " CHARACTER SET utf8mb4; USE " + Domain + ";\n" + File.ReadAllText("schema.sql")
                + "\nINSERT INTO system_user VALUES ('admin', MD5('admin'), 3, 3, NULL);");

            // Port 0 lets the OS choose a free port. The listener is stopped at once so the server
            // can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Server = "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            // Settings are passed as command-line arguments to the server's own Build, so the
            // tests use the same configuration path as production.
            _app = Program.Build(new[] { "--Urls=http://" + Server, "--ConnectionString=" + ConnectionString, "--Secret=" + Secret, "--TokenLifetimeMinutes=60", "--Storage=" + Storage });
            // The constructor cannot await, so it blocks until the server is listening. Only then
            // can a token be requested.
            _app.StartAsync().GetAwaiter().GetResult();

            Client = new BaseDataClient(Server, ApiManager.GetToken(Server, Domain, "admin", "admin"));
        }

        public BaseDataClient ClientOf(string login, string password)
        {
            return new BaseDataClient(Server, ApiManager.GetToken(Server, Domain, login, password));
        }

        public static void Sql(string sql)
        {
            using (var connection = new MySqlConnection(ConnectionString))
            {
                connection.Open();
                new MySqlCommand(sql, connection).ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
            _app.StopAsync().GetAwaiter().GetResult();
            // The server stops first so that no request is still using the database when it is
            // dropped.
            Sql("DROP DATABASE " + Domain);
        }
    }

    /// <summary>
    /// Classes marked [Collection("server")] share the single fixture and run one after another,
    /// not in parallel.
    /// </summary>
    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }
}
