/*
 * Tests login, tokens and user management against the shared live server. Users created here
 * persist in the one database for the whole collection, so each test uses logins no other test
 * creates on the server. One test instead points a client at a bare TCP listener to see the raw
 * request it sends.
 */
using ZenteRa.Lib;
using ZenteRa.Lib.Client;
using ZenteRa.Lib.Providers;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace ZenteRa.Tests
{
    [Collection("server")]
    public class UserTests
    {
        private readonly ServerFixture _server;

        public UserTests(ServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public void TokenGivesItsLogin()
        {
            // ApiManager calls take the plain password. GetLogin returns the login that the token
            // was issued for.
            var token = ApiManager.GetToken(_server.Server, _server.Domain, "admin", "admin");

            Assert.Equal("admin", ApiManager.GetLogin(_server.Server, token));
        }

        [Fact]
        public void WrongPasswordOrBadTokenFails()
        {
            var token = ApiManager.GetToken(_server.Server, _server.Domain, "admin", "admin");
            // The provider is built directly with a negative lifetime, so the token it issues is
            // already expired. The provider takes the MD5 hash, not the plain password.
            var expired = new ApiDataProvider(ServerFixture.ConnectionString, ServerFixture.Secret, TimeSpan.FromMinutes(-1), _server.Storage)
                .GetToken(_server.Domain, "admin", ApiManager.CalculateMD5Hash("admin"));

            Assert.Equal("Неверный логин или пароль!", Assert.Throws<Exception>(() => ApiManager.GetToken(_server.Server, _server.Domain, "admin", "wrong")).Message);
            // Cutting off the last two characters corrupts the token, and the server must reject
            // it.
            Assert.Throws<Exception>(() => ApiManager.GetLogin(_server.Server, token.Substring(0, token.Length - 2)));
            Assert.Contains("expired", Assert.Throws<Exception>(() => ApiManager.GetLogin(_server.Server, expired)).Message);

            // The user is inserted straight into the database. Logging in with the same Cyrillic
            // password requires the client's MD5 to equal the database's MD5 of that text.
            ServerFixture.Sql("INSERT INTO " + _server.Domain + ".system_user VALUES ('ольга', MD5('пароль'), 1, 1, NULL)");

            Assert.Equal("ольга", ApiManager.GetLogin(_server.Server, ApiManager.GetToken(_server.Server, _server.Domain, "ольга", "пароль")));
            Assert.Throws<Exception>(() => ApiManager.GetToken(_server.Server, _server.Domain, "ольга", "секрет"));
        }

        [Fact]
        public void UsersAreAddedChangedListedAndDeleted()
        {
            _server.Client.InsertUser("ivan", "pass", Permissions.ReadWrite, Permissions.Read, "127.0.0.1");
            var ivan = _server.Client.SelectUsers().Single(u => u.Value<string>("login") == "ivan");

            // The stored password equals the client-side MD5 of "pass", so the server stores the
            // hash it receives unchanged.
            Assert.Equal(ApiManager.CalculateMD5Hash("pass"), ivan.Value<string>("password"));
            Assert.Equal("127.0.0.1", ivan.Value<string>("allowed_ip"));

            // The stored hash is passed back as the password. The later login with "pass" shows
            // that the update keeps the old password instead of hashing it again.
            _server.Client.UpdateUser("ivan", "petr", ivan.Value<string>("password"), Permissions.Read, Permissions.ReadWriteDelete, null);
            var petr = _server.Client.SelectUsers().Single(u => u.Value<string>("login") == "petr");

            Assert.Equal((int)Permissions.ReadWriteDelete, petr.Value<int>("permissions_config"));
            Assert.Equal("petr", ApiManager.GetLogin(_server.Server, ApiManager.GetToken(_server.Server, _server.Domain, "petr", "pass")));

            _server.Client.DeleteUser("petr");

            Assert.DoesNotContain(_server.Client.SelectUsers(), u => u.Value<string>("login") == "petr");
        }

        [Fact]
        public void NewPasswordLeavesTheClientAsItsMD5()
        {
            // No server answers on this port. The test only reads what the client sends.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var client = new BaseDataClient("127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port, "token");

            // The call is not awaited: it blocks waiting for a reply, while the test reads its
            // request.
            Task.Run(() => client.InsertUser("ivan", "pass", Permissions.Read, Permissions.Read, null));

            using (var connection = listener.AcceptTcpClient())
                Assert.Contains("&password=" + ApiManager.CalculateMD5Hash("pass") + "&", new StreamReader(connection.GetStream()).ReadLine());
            listener.Stop();
        }

        [Fact]
        public void ReaderListsUsersButCannotAddOne()
        {
            _server.Client.InsertUser("reader", "reader", Permissions.Read, Permissions.Read, null);
            var reader = _server.ClientOf("reader", "reader");

            Assert.Contains(reader.SelectUsers(), u => u.Value<string>("login") == "reader");
            // The reader is allowed to list users, but inserting one is refused with this exact
            // message.
            Assert.Equal("Недостаточно прав!", Assert.Throws<Exception>(() => reader.InsertUser("other", "other", Permissions.Read, Permissions.Read, null)).Message);
        }
    }
}
