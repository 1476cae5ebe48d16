/*
 * Runs one database setup action chosen on the command line and reports the outcome mainly through
 * the process exit code. Main reads /NAME=value arguments through ArgsParserLite and checks that
 * ACTION and DATABASE are present. It may replace the built-in connection settings from
 * CONNECTION, then opens one SqlManagerLite connection and switches on ACTION. Check actions exit
 * with 0 or 1, and create and restore exit with 0 on success. Problems show a message box and exit
 * with -1.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Windows.Forms;


namespace DimInsHelper
{
    class Program
    {
        /// <summary>
        /// The args array is not read, because ArgsParserLite takes the arguments from
        /// Environment.GetCommandLineArgs itself.
        /// </summary>
        static void Main(string[] args)
        {
            // Built-in connection settings, used when /CONNECTION is absent or set to default.
            string dbUser = "sa";
            string dbPassword = "YOUR_PASSWORD";
            string dbServer = @".\DIMSQL2008";
            string dbDatabase = "master";

            // Exits with -1 after a message box if any argument is malformed, so argParser is not
            // null past this line.
            ArgsParserLite argParser = InitArgsParserLite();

            List<Dictionary<string, string>> sqlResult;
            string sql;
            string[] conn;


            #region // --- Parameter check and individual settings

            if (argParser.hasParameter("CONNECTION") && argParser.ParameterValue("CONNECTION") != "default")
            {
                // Exactly four ';'-separated parts are expected, so u;p;srv;db sets user u,
                // password p, server srv and database db. Any other count, such as a password that
                // itself contains ';', ends with a message and exit code -1.
                conn = argParser.ParameterValue("CONNECTION").Split(';');

                if (conn.Length == 4)
                {
                    dbUser = conn[0];
                    dbPassword = conn[1];
                    dbServer = conn[2];
                    dbDatabase = conn[3];
                }
                else
                {
                    MessageBox.Show("/CONNECTION paraméter formája a következő: \n user;password;server;database",
                        "Ismeretlen paraméter érték",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Hand,
                        MessageBoxDefaultButton.Button1);
                    Environment.Exit(-1);
                }
            }

            // Required arguments are checked before the connection is opened, so a missing one
            // exits with -1 without contacting the server.
            if (!argParser.hasParameter("ACTION"))
            {
                MessageBox.Show("/ACTION paraméter hiányzik.",
                        "Hiányzó paraméter",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Hand,
                        MessageBoxDefaultButton.Button1);
                Environment.Exit(-1);
            }

            if (!argParser.hasParameter("DATABASE") )
            {
                MessageBox.Show("/DATABASE paraméter hiányzik.",
                        "Hiányzó paraméter",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Hand,
                        MessageBoxDefaultButton.Button1);
                Environment.Exit(-1);
            }
            #endregion

            #region // --- MyConnection construction

            // The constructor opens the connection at once and exits the process with -1 if that
            // fails.
            SqlManagerLite myConnection = new SqlManagerLite(dbUser, dbPassword, dbServer, dbDatabase);

            #endregion

            try
            {
                // Matching is exact and case-sensitive. BACKUP and any unknown value do nothing,
                // so Main returns normally and the process exit code is 0.
                switch (argParser.ParameterValue("ACTION")) 
                {
                    #region // --- CHECKDATABASE

                    case "CHECKDATABASE":
                        // Switches to master, where sys.databases is queried. QuoteLiteral doubles
                        // quotes so that a name like O'Neil stays inside the literal, and COUNT
                        // comes back as an int, which Execute turns into the string compared
                        // below.
                        myConnection.ChangeDatabase("master");
                        sql = string.Format("SELECT COUNT(name) as 'value' FROM sys.databases WHERE name='{0}'",
                            QuoteLiteral(argParser.ParameterValue("DATABASE")));

                        sqlResult = myConnection.Execute(sql);
                        if (sqlResult[0]["value"] == "0")
                            Environment.Exit(0); // Database not exists
                        else
                            Environment.Exit(1); // Database exists
                        break;


                    #endregion

                    #region // --- CHECKTABLE

                    case "CHECKTABLE":
                        // Switching exits with -1 if the named database does not exist. The count
                        // covers every row of information_schema.tables in that database, so the
                        // exit code is 1 whenever it holds any table or view.
                        myConnection.ChangeDatabase(argParser.ParameterValue("DATABASE"));
                        sql = string.Format("SELECT COUNT(TABLE_NAME) as 'value' from information_schema.tables");

                        sqlResult = myConnection.Execute(sql);
                        if (sqlResult[0]["value"] == "0")
                            Environment.Exit(0); // Table not exists
                        else
                            Environment.Exit(1); // Table exists
                        break;
                    #endregion

                    #region // --- CREATEDATABASE

                    case "CREATEDATABASE":
                        if (!argParser.hasParameter("DEST"))
                        {
                            MessageBox.Show("/DEST paraméter hiányzik.",
                                    "Hiányzó paraméter",
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Hand,
                                    MessageBoxDefaultButton.Button1);
                            Environment.Exit(-1);
                        }

                        myConnection.ChangeDatabase("master");
                        // With DATABASE=Shop and DEST=D:\Data this creates [Shop] with data file
                        // D:\Data\Shop.mdf under logical name Shop and log file
                        // D:\Data\Shop_log.ldf under Shop_log. The name is escaped twice in
                        // different ways because it appears both as a bracketed identifier and
                        // inside string literals.
                        sql = string.Format("CREATE DATABASE {0} ON (NAME='{1}',FILENAME='{2}\\{1}.mdf') LOG ON (NAME='{1}_log', FILENAME='{2}\\{1}_log.ldf')",
                            QuoteIdentifier(argParser.ParameterValue("DATABASE")),
                            QuoteLiteral(argParser.ParameterValue("DATABASE")), 
                            QuoteLiteral(argParser.ParameterValue("DEST")));

                        int result = myConnection.ExecuteNonQuery(sql);
                        // SQL Server answers CREATE DATABASE without a row count, so ExecuteNonQuery
                        // reports -1 on success. Any other answer exits with -1.
                        if (result == -1)
                            Environment.Exit(0);
                        else
                            Environment.Exit(-1);
                        break;
                    #endregion

                    #region // --- RESTOREDATABASE

                    case "RESTOREDATABASE":
                        
                        if (!argParser.hasParameter("DEST"))
                        {
                            MessageBox.Show("/DEST paraméter hiányzik.",
                                    "Hiányzó paraméter",
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Hand,
                                    MessageBoxDefaultButton.Button1);
                            Environment.Exit(-1);
                        }

                        if (!argParser.hasParameter("SRC"))
                        {
                            MessageBox.Show("/SRC paraméter hiányzik.",
                                    "Hiányzó paraméter",
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Hand,
                                    MessageBoxDefaultButton.Button1);
                            Environment.Exit(-1);
                        }
                        myConnection.ChangeDatabase("master");
                        // With DATABASE=Shop, SRC=E:\Bak and DEST=D:\Data this reads
                        // E:\Bak\Shop.bak and moves logical files Shop and Shop_log to
                        // D:\Data\Shop.mdf and D:\Data\Shop.ldf. REPLACE overwrites an existing
                        // database of that name, and the backup's logical file names must match
                        // these.
                        sql = string.Format(
                           "RESTORE DATABASE {0} FROM  DISK = '{2}\\{1}.bak' WITH  FILE = 1,  NOUNLOAD,  REPLACE,  STATS = 10, MOVE '{1}' TO '{3}\\{1}.mdf', MOVE '{1}_log' TO '{3}\\{1}.ldf'",
                           QuoteIdentifier(argParser.ParameterValue("DATABASE")),
                           QuoteLiteral(argParser.ParameterValue("DATABASE")),
                           QuoteLiteral(argParser.ParameterValue("SRC")),
                           QuoteLiteral(argParser.ParameterValue("DEST")));

                        // The result is not checked, because SQL errors already end the process
                        // with -1 inside ExecuteNonQuery.
                        myConnection.ExecuteNonQuery(sql);
                        Environment.Exit(0);
                        break;
                    #endregion

                    case "BACKUP":
                        break;

                    case "SQL":
                        MessageBox.Show("A kért művelet nincs implementálva.",
                            "Hiányzó implementáció",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Hand,
                            MessageBoxDefaultButton.Button1);
                        Environment.Exit(-1);
                        break;

                    default:
                        break;
                }

            }
            catch (NotImplementedException notImplex)
            {
                MessageBox.Show(notImplex.Message,
                    "Hiányzó implementáció",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Hand,
                    MessageBoxDefaultButton.Button1);
                Environment.Exit(-1);
            }
            catch (Exception ex)
            {
                // Exceptions that the helpers do not handle themselves, for example a
                // KeyNotFoundException from ParameterValue, end here with their message shown and
                // exit code -1.
                MessageBox.Show(ex.Message,
                    "Hiba",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Hand,
                    MessageBoxDefaultButton.Button1);
                Environment.Exit(-1);
            }
        }

        static string QuoteIdentifier(string name)
        {
            // Wraps a name in brackets and doubles any closing bracket, so a]b becomes [a]]b].
            return "[" + name.Replace("]", "]]") + "]";
        }

        static string QuoteLiteral(string value)
        {
            // Doubles single quotes but adds no surrounding ones, which the SQL format strings
            // supply, so O'Neil becomes O''Neil.
            return value.Replace("'", "''");
        }

        /// <summary>
        /// Arg Parser inicializálása
        /// Ha bad format akkor kilép a programból
        /// </summary>
        static ArgsParserLite InitArgsParserLite()
        {
            try
            {
                return new ArgsParserLite(true);
            }

            catch (FormatException formatEx)
            {
                string badParameters = "";

                // ParseParameters attached this list. Each bad argument is appended on its own
                // line, so /ACTION=X foo bar reports foo and bar.
                List<string> relatedParameters = formatEx.Data["relatedParameters"] as List<string>;
                relatedParameters.ForEach(parameter =>
                        badParameters += "\n" + parameter
                    );

                MessageBox.Show(formatEx.Message + "\nÉrintett paraméterek:" + badParameters,
                    "Hibás paraméter(ek)",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Hand,
                    MessageBoxDefaultButton.Button1);
                
                Environment.Exit(-1);
            }

            return null;
        }
    }
}
