/*
 * Round-trips files through the server's file actions, then fills a template through Print and
 * through the URL returned by GetPrintUrl. Every file is written via a temporary copy whose stored
 * name the server returns.
 */
using ZenteRa.Lib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace ZenteRa.Tests
{
    [Collection("server")]
    public class FileTests
    {
        private readonly ServerFixture _server;

        public FileTests(ServerFixture server)
        {
            _server = server;
        }

        private string Write(string extension, byte[] content)
        {
            // A fresh subdirectory lets every call use the same local name "файл" plus the
            // extension.
            var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "файл" + extension);
            File.WriteAllBytes(path, content);
            return _server.Client.WriteFile(path);
        }

        [Fact]
        public void FileIsWrittenReadAndDeleted()
        {
            // The bytes include 0, 255 and CR LF, so any text conversion on the way would show up
            // as a mismatch.
            var content = new byte[] { 0, 1, 2, 255, 13, 10, 45, 45 };
            var name = Write(".bin", content);

            Assert.EndsWith(".bin", name);
            Assert.Equal(content, _server.Client.ReadFile(name));

            _server.Client.DeleteFile(name);

            // Once deleted, the file can no longer be read, and the server's message says so.
            Assert.Contains("Файл не найден", Assert.Throws<Exception>(() => _server.Client.ReadFile(name)).Message);
        }

        [Fact]
        public async Task TemplateIsPrintedAndSigned()
        {
            // Prepends the stubs folder, four levels above the working directory, to PATH using
            // the Unix ':' separator before Print runs.
            Environment.SetEnvironmentVariable("PATH", Path.GetFullPath("../../../../stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
            var name = Write(".txt", Encoding.UTF8.GetBytes("Счёт № {Номер} от {Дата}"));
            // Print is expected to leave its result in Downloads as "report_" plus the stored
            // name, and the test deletes that file afterwards.
            var report = Path.Combine(KnownFolders.GetPath(KnownFolder.Downloads), "report_" + name);

            _server.Client.Print(name, new Dictionary<string, object> { { "Номер", 7 }, { "Дата", "16.12.2026" } });

            Assert.Equal("Счёт № 7 от 16.12.2026", File.ReadAllText(report));
            File.Delete(report);

            var url = _server.Client.GetPrintUrl(name, new Dictionary<string, object> { { "Номер", 8 }, { "Дата", "17.12.2026" } });

            using (var http = new HttpClient())
            {
                Assert.Equal("Счёт № 8 от 17.12.2026", await http.GetStringAsync(url));
                // Changing the last three characters of the URL must make the request fail, so the
                // sign is checked on every request.
                Assert.False((await http.GetAsync(url.Substring(0, url.Length - 3) + "abc")).IsSuccessStatusCode);
            }
        }
    }
}
