// Stand-in for Microsoft SQL Server. SQL Server can't be had on the machines that build and test
// DimInsHelper, and no package registry serves a server that speaks its protocol, so this small
// server speaks just enough TDS on 127.0.0.1 for System.Data.SqlClient to log in and run the
// statements that DimInsHelper sends. Each database's data file, and each backup (.bak), is a
// SQLite database file, handled through Microsoft.Data.Sqlite.
// Start: dotnet run --project stubs/SqlServerStandIn -- <port> <user> <password>

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>
    /// An error that the client receives as an ERROR token, as SQL Server would send it.
    /// </summary>
    class ServerErrorException : Exception
    {
        public int Number;
        public byte Class;

        public ServerErrorException(int number, string message, byte errorClass = 16)
            : base(message)
        {
            this.Number = number;
            this.Class = errorClass;
        }
    }

    public class Program
    {
        #region 'State'

        static string loginUser;
        static string loginPassword;

        // Database name -> data file; names compare case-insensitively, as under SQL Server's
        // default collation.
        static readonly Dictionary<string, string> databases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        static readonly object catalogLock = new object();

        const string Literal = "'((?:[^']|'')*)'";
        const string Identifier = @"\[((?:[^\]]|\]\])*)\]";

        #endregion

        public static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            loginUser = args[1];
            loginPassword = args[2];
            databases["master"] = Path.GetTempFileName();

            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        #region 'Packets'

        static void Serve(TcpClient client)
        {
            string current = null;
            using (client)
            {
                NetworkStream stream = client.GetStream();
                try
                {
                    while (true)
                    {
                        byte type;
                        byte[] request = ReadMessage(stream, out type);
                        MemoryStream answer = new MemoryStream();
                        BinaryWriter writer = new BinaryWriter(answer);
                        try
                        {
                            if (type == 0x12)
                                PreLogin(writer);
                            else if (type == 0x10)
                                current = Login(request, writer);
                            else if (type == 0x01)
                                current = Batch(request, current, writer);
                            else
                                return;
                        }
                        catch (ServerErrorException e)
                        {
                            Error(writer, e.Number, e.Class, e.Message);
                            Done(writer, 0x02, 0, 0);
                        }
                        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is SqliteException)
                        {
                            Error(writer, 50000, 16, e.Message);
                            Done(writer, 0x02, 0, 0);
                        }
                        Send(stream, answer.ToArray());
                    }
                }
                catch (Exception e) when (e is IOException || e is SocketException)
                {
                    // The client has gone.
                }
            }
        }

        /// <summary>
        /// Reads packets up to the one whose status has the last-packet bit, and returns their
        /// payloads joined.
        /// </summary>
        static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                type = header[0];
                byte[] payload = new byte[((header[2] << 8) | header[3]) - 8];
                stream.ReadExactly(payload);
                message.Write(payload);
            } while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        static void Send(Stream stream, byte[] payload)
        {
            // The whole answer goes out as one packet marked as the last, however long it is. SQL
            // Server instead splits a message into packets no longer than the packet size agreed
            // at login.
            int length = payload.Length + 8;
            stream.Write(new byte[] { 0x04, 0x01, (byte)(length >> 8), (byte)length, 0, 51, 1, 0 });
            stream.Write(payload);
        }

        #endregion

        #region 'Login'

        static void PreLogin(BinaryWriter writer)
        {
            // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS (off)
            byte[][] options = { new byte[] { 10, 50, 0, 0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                writer.Write(new byte[] { (byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length });
                offset += options[i].Length;
            }
            writer.Write((byte)0xFF);
            foreach (byte[] option in options)
                writer.Write(option);
        }

        /// <summary>
        /// The login packet's offset/length pairs start at byte 36; the password's bytes are
        /// undone by XOR 0xA5 and then swapping their nibbles.
        /// </summary>
        static string LoginField(byte[] request, int pair, bool password = false)
        {
            int offset = BitConverter.ToUInt16(request, 36 + pair * 4);
            int length = BitConverter.ToUInt16(request, 38 + pair * 4) * 2;
            byte[] text = new byte[length];
            Array.Copy(request, offset, text, 0, length);
            if (password)
            {
                for (int i = 0; i < length; i++)
                {
                    int b = text[i] ^ 0xA5;
                    text[i] = (byte)(((b << 4) & 0xF0) | (b >> 4));
                }
            }
            return Encoding.Unicode.GetString(text);
        }

        static string Login(byte[] request, BinaryWriter writer)
        {
            string user = LoginField(request, 1);
            string database = LoginField(request, 8);
            if (database == "")
                database = "master";

            if (user != loginUser || LoginField(request, 2, true) != loginPassword)
                throw new ServerErrorException(18456, "Login failed for user '" + user + "'.", 14);
            lock (catalogLock)
            {
                if (!databases.ContainsKey(database))
                    throw new ServerErrorException(4060, "Cannot open database \"" + database + "\" requested by the login. The login failed.", 14);
            }

            EnvChange(writer, 1, database, "master");
            Token(writer, 0xAD, body =>
            {
                body.Write((byte)1);
                body.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                BVarChar(body, "SQL Server stand-in");
                body.Write(new byte[] { 10, 50, 0, 0 });
            });
            EnvChange(writer, 4, "4096", "4096");
            Done(writer, 0, 0, 0);
            return database;
        }

        #endregion

        #region 'SQL batch'

        /// <summary>
        /// Runs the statement of a SQL batch and returns the current database after it.
        /// </summary>
        static string Batch(byte[] request, string current, BinaryWriter writer)
        {
            int headers = BitConverter.ToInt32(request, 0);
            string sql = Encoding.Unicode.GetString(request, headers, request.Length - headers).Trim();
            Match m;

            lock (catalogLock)
            {
                if ((m = Regex.Match(sql, "^use " + Identifier + "$", RegexOptions.IgnoreCase)).Success)
                {
                    string name = Unquote(m.Groups[1].Value, "]");
                    DataFile(name);
                    EnvChange(writer, 1, name, current);
                    Done(writer, 0, 0, 0);
                    return name;
                }

                if ((m = Regex.Match(sql, "^SELECT COUNT\\(name\\) as 'value' FROM sys\\.databases WHERE name=" + Literal + "$", RegexOptions.IgnoreCase)).Success)
                {
                    IntResult(writer, databases.ContainsKey(Unquote(m.Groups[1].Value, "'")) ? 1 : 0);
                    return current;
                }

                if (Regex.IsMatch(sql, "^SELECT COUNT\\(TABLE_NAME\\) as 'value' from information_schema\\.tables$", RegexOptions.IgnoreCase))
                {
                    // Counts SQLite's own entries of type table, so views are not counted. SQL
                    // Server's INFORMATION_SCHEMA.TABLES lists views as well as tables.
                    using (SqliteConnection connection = OpenFile(DataFile(current), SqliteOpenMode.ReadOnly))
                    {
                        SqliteCommand command = connection.CreateCommand();
                        command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = $type";
                        command.Parameters.AddWithValue("$type", "table");
                        IntResult(writer, Convert.ToInt32(command.ExecuteScalar()));
                    }
                    return current;
                }

                if ((m = Regex.Match(sql, "^CREATE DATABASE " + Identifier + " ON \\(NAME=" + Literal + ",\\s*FILENAME=" + Literal + "\\) LOG ON \\(NAME=" + Literal + ",\\s*FILENAME=" + Literal + "\\)$", RegexOptions.IgnoreCase)).Success)
                {
                    CreateDatabase(Unquote(m.Groups[1].Value, "]"), FilePath(m.Groups[3].Value), FilePath(m.Groups[5].Value));
                    Done(writer, 0, 0, 0);
                    return current;
                }

                if ((m = Regex.Match(sql, "^RESTORE DATABASE " + Identifier + " FROM\\s+DISK\\s*=\\s*" + Literal + "\\s+WITH [^']*REPLACE[^']*MOVE " + Literal + " TO " + Literal + ",\\s*MOVE " + Literal + " TO " + Literal + "$", RegexOptions.IgnoreCase)).Success)
                {
                    // The logical names after each MOVE are matched but not used. The first target
                    // is always taken as the data file and the second as the log file. SQL Server
                    // instead moves each file of the backup by its logical name, and refuses a
                    // logical name that the backup does not hold.
                    RestoreDatabase(Unquote(m.Groups[1].Value, "]"), m.Groups[2].Value, FilePath(m.Groups[4].Value), FilePath(m.Groups[6].Value));
                    Done(writer, 0, 0, 0);
                    return current;
                }
            }

            throw new ServerErrorException(102, "The SQL Server stand-in does not run this statement: " + sql);
        }

        static void CreateDatabase(string name, string dataFile, string logFile)
        {
            if (databases.ContainsKey(name))
                throw new ServerErrorException(1801, "Database '" + name + "' already exists. Choose a different database name.");
            foreach (string file in new[] { dataFile, logFile })
            {
                if (File.Exists(file))
                    throw new ServerErrorException(5170, "Cannot create file '" + file + "' because it already exists. Change the file path or the file name, and retry the operation.");
                if (!Directory.Exists(Path.GetDirectoryName(file)))
                    throw new ServerErrorException(5123, "CREATE FILE encountered operating system error 3(The system cannot find the path specified.) while attempting to open or create the physical file '" + file + "'.");
            }

            using (SqliteConnection connection = OpenFile(dataFile, SqliteOpenMode.ReadWriteCreate))
            {
                SqliteCommand command = connection.CreateCommand();
                command.CommandText = "VACUUM";
                command.ExecuteNonQuery();
            }
            // The log file is only created empty, while SQL Server writes a transaction log into
            // it.
            File.WriteAllBytes(logFile, new byte[0]);
            databases[name] = dataFile;
        }

        static void RestoreDatabase(string name, string backupLiteral, string dataFile, string logFile)
        {
            string backup = FilePath(backupLiteral);
            if (!File.Exists(backup))
                throw new ServerErrorException(3201, "Cannot open backup device '" + Unquote(backupLiteral, "'") + "'. Operating system error 2(The system cannot find the file specified.).");

            using (SqliteConnection source = OpenFile(backup, SqliteOpenMode.ReadOnly))
            using (SqliteConnection destination = OpenFile(dataFile, SqliteOpenMode.ReadWriteCreate))
            {
                source.BackupDatabase(destination);
            }
            File.WriteAllBytes(logFile, new byte[0]);
            databases[name] = dataFile;
        }

        /// <summary>
        /// The data file of a database that exists; SQL Server's error 911 otherwise.
        /// </summary>
        static string DataFile(string name)
        {
            string file;
            if (!databases.TryGetValue(name, out file))
                throw new ServerErrorException(911, "Database '" + name + "' does not exist. Make sure that the name is entered correctly.");
            return file;
        }

        static SqliteConnection OpenFile(string file, SqliteOpenMode mode)
        {
            SqliteConnection connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Mode = mode, Pooling = false }.ToString());
            connection.Open();
            return connection;
        }

        static string Unquote(string text, string quote)
        {
            return text.Replace(quote + quote, quote);
        }

        static string FilePath(string literal)
        {
            return Unquote(literal, "'").Replace('\\', Path.DirectorySeparatorChar);
        }

        #endregion

        #region 'Tokens'

        static void BVarChar(BinaryWriter writer, string text)
        {
            writer.Write((byte)text.Length);
            writer.Write(Encoding.Unicode.GetBytes(text));
        }

        /// <summary>
        /// A token whose body follows its 2-byte length.
        /// </summary>
        static void Token(BinaryWriter writer, byte token, Action<BinaryWriter> write)
        {
            MemoryStream body = new MemoryStream();
            write(new BinaryWriter(body));
            writer.Write(token);
            writer.Write((ushort)body.Length);
            writer.Write(body.ToArray());
        }

        static void EnvChange(BinaryWriter writer, byte type, string newValue, string oldValue)
        {
            Token(writer, 0xE3, body =>
            {
                body.Write(type);
                BVarChar(body, newValue);
                BVarChar(body, oldValue ?? "");
            });
        }

        static void Error(BinaryWriter writer, int number, byte errorClass, string message)
        {
            Token(writer, 0xAA, body =>
            {
                body.Write(number);
                body.Write((byte)1);
                body.Write(errorClass);
                body.Write((ushort)message.Length);
                body.Write(Encoding.Unicode.GetBytes(message));
                BVarChar(body, "SQL Server stand-in");
                BVarChar(body, "");
                body.Write(1);
            });
        }

        /// <summary>
        /// DONE; status 0x10 says that rows holds a count, 0x02 that an error came before.
        /// </summary>
        static void Done(BinaryWriter writer, ushort status, ushort command, long rows)
        {
            writer.Write((byte)0xFD);
            writer.Write(status);
            writer.Write(command);
            writer.Write(rows);
        }

        /// <summary>
        /// One row of one INT4 column named value.
        /// </summary>
        static void IntResult(BinaryWriter writer, int value)
        {
            writer.Write((byte)0x81);
            writer.Write((ushort)1);
            writer.Write(0);
            writer.Write((ushort)0);
            writer.Write((byte)0x38);
            BVarChar(writer, "value");
            writer.Write((byte)0xD1);
            writer.Write(value);
            Done(writer, 0x10, 0xC1, 1);
        }

        #endregion
    }
}
