using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Data.Sqlite;
using Xunit;

namespace DimInsHelper.Tests
{
    /// <summary>
    /// Runs the built DimInsHelper.exe with mono against the SQL Server stand-in, under the X
    /// display that the test command provides, and answers its dialogs with xdotool.
    /// </summary>
    public class JobTests
    {
        static readonly string Exe = FindExe();
        static readonly string Connection = StartStandIn();

        #region 'Helpers'

        static string FindExe()
        {
            string folder = AppContext.BaseDirectory;
            // Walks up from the test output folder until a folder holds src/DimInsHelper.csproj.
            // Past the root, GetDirectoryName gives null and Path.Combine throws
            // ArgumentNullException.
            while (!File.Exists(Path.Combine(folder, "src", "DimInsHelper.csproj")))
                folder = Path.GetDirectoryName(folder);
            return Path.Combine(folder, "src", "bin", "Debug", "net48", "DimInsHelper.exe");
        }

        static string StartStandIn()
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            new Thread(() => SqlServerStandIn.Program.Main(new[] { port.ToString(), "sa", "Passw0rd!" })) { IsBackground = true }.Start();
            // Polls up to 100 times, 100 ms apart, which is about 10 seconds, until a connection
            // succeeds. If none does, the loop ends and the string is returned anyway.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                        break;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            return "/CONNECTION=sa;Passw0rd!;localhost," + port + ";master";
        }

        static string Xdotool(params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("xdotool") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (string arg in args)
                start.ArgumentList.Add(arg);
            using (Process process = Process.Start(start))
            {
                // Standard output is read to its end before WaitForExit, so the child cannot stall
                // on a full output pipe.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output.Trim();
            }
        }

        /// <summary>
        /// Runs the program and returns its exit code. With a title, a dialog of that title must
        /// show within 20 seconds, and is answered with Return.
        /// </summary>
        static int Run(string dialogTitle, params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono");
            start.ArgumentList.Add(Exe);
            foreach (string arg in args)
                start.ArgumentList.Add(arg);
            using (Process process = Process.Start(start))
            {
                try
                {
                    if (dialogTitle != null)
                        Xdotool("key", "--window", FindWindow(process, dialogTitle), "Return");
                    Assert.True(process.WaitForExit(20000), "The program did not end.");
                    return process.ExitCode;
                }
                finally
                {
                    // Reached as well when an assertion or FindWindow throws, so a program still
                    // waiting on its dialog is not left running.
                    if (!process.HasExited)
                        process.Kill();
                }
            }
        }

        static string FindWindow(Process process, string title)
        {
            // Polls every 250 ms for up to 20 seconds, and stops early if the program has exited.
            // Searching by the name "." lists every window with a non-empty name, and each name
            // must equal the title exactly.
            for (DateTime end = DateTime.Now.AddSeconds(20); DateTime.Now < end && !process.HasExited; Thread.Sleep(250))
            {
                foreach (string window in Xdotool("search", "--name", ".").Split('\n', StringSplitOptions.RemoveEmptyEntries))
                {
                    if (Xdotool("getwindowname", window) == title)
                        return window;
                }
            }
            throw new Xunit.Sdk.XunitException("No dialog titled '" + title + "' was shown.");
        }

        static string NewFolder()
        {
            return Directory.CreateTempSubdirectory().FullName;
        }

        #endregion

        [Fact]
        public void CheckDatabaseAnswersWhetherTheServerHasTheDatabase()
        {
            Assert.Equal(1, Run(null, Connection, "/ACTION=CHECKDATABASE", "/DATABASE=master"));
            Assert.Equal(0, Run(null, Connection, "/ACTION=CHECKDATABASE", "/DATABASE=Missing" + Guid.NewGuid().ToString("N")));
        }

        [Fact]
        public void CreateDatabaseMakesItsFilesAndRefusesAnExistingName()
        {
            string name = "O'Dim]" + Guid.NewGuid().ToString("N");
            string dest = NewFolder();

            Assert.Equal(0, Run(null, Connection, "/ACTION=CREATEDATABASE", "/DATABASE=" + name, "/DEST=" + dest));
            Assert.True(File.Exists(Path.Combine(dest, name + ".mdf")));
            Assert.True(File.Exists(Path.Combine(dest, name + "_log.ldf")));
            Assert.Equal(1, Run(null, Connection, "/ACTION=CHECKDATABASE", "/DATABASE=" + name));
            Assert.Equal(0, Run(null, Connection, "/ACTION=CHECKTABLE", "/DATABASE=" + name));

            Assert.Equal(255, Run("SQL parancs végrehajtási hiba", Connection, "/ACTION=CREATEDATABASE", "/DATABASE=" + name, "/DEST=" + dest));
        }

        [Fact]
        public void RestoreDatabaseRestoresTheBackupAndRefusesAMissingOne()
        {
            string name = "Restored" + Guid.NewGuid().ToString("N");
            string src = NewFolder();
            string dest = NewFolder();
            // The backup is a SQLite file holding one table, so CHECKTABLE on the restored copy is
            // expected to give 1.
            using (SqliteConnection backup = new SqliteConnection("Data Source=" + Path.Combine(src, name + ".bak") + ";Pooling=False"))
            {
                backup.Open();
                SqliteCommand command = backup.CreateCommand();
                command.CommandText = "CREATE TABLE Settings (Name TEXT)";
                command.ExecuteNonQuery();
            }

            Assert.Equal(0, Run(null, Connection, "/ACTION=RESTOREDATABASE", "/DATABASE=" + name, "/SRC=" + src, "/DEST=" + dest));
            Assert.True(File.Exists(Path.Combine(dest, name + ".mdf")));
            // After a restore the test expects the log file to be named name.ldf, whereas after a
            // create it expects name_log.ldf.
            Assert.True(File.Exists(Path.Combine(dest, name + ".ldf")));
            Assert.Equal(1, Run(null, Connection, "/ACTION=CHECKTABLE", "/DATABASE=" + name));

            Assert.Equal(255, Run("SQL parancs végrehajtási hiba", Connection, "/ACTION=RESTOREDATABASE", "/DATABASE=Missing" + name, "/SRC=" + src, "/DEST=" + dest));
        }

        [Fact]
        public void CheckTableOfAMissingDatabaseFailsToChangeDatabase()
        {
            Assert.Equal(255, Run("Nem sikerült az adatbázis váltása", Connection, "/ACTION=CHECKTABLE", "/DATABASE=Missing" + Guid.NewGuid().ToString("N")));
        }

        [Fact]
        public void MissingOrMalformedArgumentsAreRefused()
        {
            Assert.Equal(255, Run("Hiányzó paraméter", Connection, "/DATABASE=master"));
            Assert.Equal(255, Run("Hiányzó paraméter", Connection, "/ACTION=CHECKDATABASE"));
            Assert.Equal(255, Run("Hiányzó paraméter", Connection, "/ACTION=CREATEDATABASE", "/DATABASE=master"));
            Assert.Equal(255, Run("Hiányzó paraméter", Connection, "/ACTION=RESTOREDATABASE", "/DATABASE=master", "/DEST=" + NewFolder()));
            // The arguments lack the leading slash or the equals sign here.
            Assert.Equal(255, Run("Hibás paraméter(ek)", Connection, "ACTION=CHECKDATABASE", "/DATABASE"));
        }

        [Fact]
        public void ConnectionNeedsFourFieldsAndTheRightLogin()
        {
            Assert.Equal(255, Run("Ismeretlen paraméter érték", "/CONNECTION=sa;Passw0rd!;localhost", "/ACTION=CHECKDATABASE", "/DATABASE=master"));
            Assert.Equal(255, Run("Nem sikerült csatlakozni az adatbázishoz", Connection.Replace("Passw0rd!", "wrong"), "/ACTION=CHECKDATABASE", "/DATABASE=master"));
        }
    }
}
