/*
 * Wraps a single SqlConnection that is opened when the object is constructed and then reused for
 * every command. Connect closes any earlier connection before opening a new one, and
 * ChangeDatabase switches the current database on that same connection. Execute and
 * ExecuteNonQuery run SQL text against it, and Execute turns each result row into a dictionary of
 * column name to string. Most failures are handled in place by showing a message box and ending
 * the process with exit code -1, not passed to the caller.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;
using System.Data;
using System.Windows.Forms;


namespace DimInsHelper
{
    class SqlManagerLite
    {

        #region 'Properties'

        /// <summary>
        /// Set only by Connect, which the constructor calls.
        /// </summary>
        private SqlConnection myConnection;

        public ConnectionState State
        {
            get { return myConnection.State; }
        }

        #endregion

        public SqlManagerLite(string user, string password, string server, string database)
        {
            // If opening fails the process exits, so a constructed instance starts with an open
            // connection.
            this.Connect(user, password, server, database);
        }

        /// <summary>
        /// DB kapcsolat létesítése
        /// </summary>
        /// <param name="user">Felhasználó</param>
        /// <param name="password">jelszó</param>
        /// <param name="server">Az adatbázis szerver</param>
        /// <param name="database">Az adabázis amihez csatlakoznánk</param>
        public void Connect(string user, string password, string server, string database)
        {
            // Closes a connection from an earlier call before the field is replaced. On the first
            // call the field is still null and nothing happens.
            Close();
            // Values are inserted without quoting, so none of them may contain ';'. The connection
            // timeout is 20 seconds.
            this.myConnection = new SqlConnection(
                                "user id=" + user + ";" +
                                "password=" + password + ";" +
                                 "server=" + server + ";" +
                                 "Trusted_Connection=yes;" +
                                 "integrated security=False;" +
                                 "database=" + database + ";" +
                                 "Connection timeout=20");
            try
            {
                myConnection.Open();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message,
                    "Nem sikerült csatlakozni az adatbázishoz",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Hand,
                    MessageBoxDefaultButton.Button1);
                Environment.Exit(-1);
            }
        }

        /// <summary>
        /// DB kapcsolat lezárása
        /// </summary>
        public void Close()
        {
            try
            {
                // Closing is skipped before the first connection. Only SqlException is caught
                // here, and other exceptions reach the caller.
                if(myConnection != null)
                    myConnection.Close();
            }
            catch (SqlException e)
            {
                MessageBox.Show(e.Message,
                    "Nem sikerült az adatbázis kapcsolat bezárása",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Hand,
                    MessageBoxDefaultButton.Button1);

                Environment.Exit(-1);
            }
        }

        /// <summary>
        /// Adatbázis váltás
        /// </summary>
        /// <param name="database">Az DB neve amire váltunk</param>
        public void ChangeDatabase(string database)
        {
            try
            {
                // Switches the current database of the open connection. A missing database or
                // missing permission shows the server's message and exits with -1.
                this.myConnection.ChangeDatabase(database);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message,
                    "Nem sikerült az adatbázis váltása",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Hand,
                    MessageBoxDefaultButton.Button1);
                Environment.Exit(-1);
            }
        }

        #region 'SQL Comands'

        /// <summary>
        /// SQL parancs végrehajtása visszatérési értékkel
        /// !! ODAIRÁNYÚ, tehát csak riportból jóni!!
        /// </summary>
        /// <param name="sql">String formájú SQL parancs</param>
        /// <returns>Visszatérési értékek, ha nem sikerül, akkor null-al tér vissza</returns>
        public List<Dictionary<string, string>> Execute(string sql)
        {
            // With no open connection the result is null, not an empty list.
            if (this.myConnection == null || this.myConnection.State == ConnectionState.Closed)
                return null;

            SqlCommand sqlCommand = new SqlCommand(sql, this.myConnection);
            List<Dictionary<string, string>> returnValue = new List<Dictionary<string, string>>();

            try
            {
                SqlDataReader sdr = sqlCommand.ExecuteReader();
                try
                {
                    while (sdr.Read())
                    {
                        Dictionary<string, string> myDictionary = new Dictionary<string, string>();
                        for (int i = 0; i < sdr.FieldCount; i++)
                        {
                            // Column types are matched by their full .NET type name. A bigint
                            // column, for example, maps to System.Int64 and falls to the default
                            // case.
                            string castType = sdr.GetFieldType(i).ToString();
                            switch (castType)
                            {
                                case "System.String":
                                    // Dictionary.Add throws on a repeated column name, such as two
                                    // equally aliased or unnamed columns. The general catch below
                                    // turns that into a message and exit.
                                    myDictionary.Add(sdr.GetName(i), sdr.IsDBNull(i) ? null : sdr.GetString(i));
                                    break;

                                case "System.Int32":
                                    myDictionary.Add(sdr.GetName(i), sdr.IsDBNull(i) ? null : sdr.GetInt32(i).ToString());
                                    break;

                                case "System.DateTime":
                                    // DateTime values are formatted with the current culture's
                                    // default format.
                                    myDictionary.Add(sdr.GetName(i), sdr.IsDBNull(i) ? null : sdr.GetDateTime(i).ToString());
                                    break;

                                default:
                                    // A DBNull value in a string, int or DateTime column is
                                    // stored as null by its case above. Any other column type
                                    // ends here, NULL or not.
                                    throw new InvalidCastException("Nem kezelt típus az SQL eredményben.") { Data = { { "type", castType } } };
                            }
                        }
                        returnValue.Add(myDictionary);
                    }
                    sdr.Close();
                    return returnValue;
                }
                catch (InvalidCastException invCastEx)
                {
                    // Shows the unsupported type name taken from the exception's Data.
                    MessageBox.Show(invCastEx.Message + "\nÉrintett típus: " + (invCastEx.Data["type"] as string),
                        "SQL parancs végrehajtási hiba",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Hand,
                        MessageBoxDefaultButton.Button1);
                    Environment.Exit(-1);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message,
                        "SQL parancs végrehajtási hiba",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Hand,
                        MessageBoxDefaultButton.Button1);
                    Environment.Exit(-1);
                }
                finally
                {
                    sdr.Close();
                }
            }
            catch (Exception ex)
            {
                // Reached when ExecuteReader itself fails, for example on a syntax error in the
                // SQL text, because errors while reading rows are handled by the inner handlers.
                MessageBox.Show(ex.Message,
                    "SQL parancs végrehajtási hiba",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Hand,
                    MessageBoxDefaultButton.Button1);
                Environment.Exit(-1);
            }

            return null;
        }

        /// <summary>
        /// SQL parancs végrehajtása és visszatérési értékben a visszatérő rekordok számával
        /// </summary>
        /// <param name="sql">String formájú SQL parancs</param>
        public int ExecuteNonQuery(string sql)
        {
            // Returns -1 without running anything when there is no open connection.
            if (this.myConnection == null || this.myConnection.State == ConnectionState.Closed)
                return -1;

            SqlCommand sqlCommand = new SqlCommand(sql, this.myConnection);
            try
            {
                // Returns the affected row count, or -1 for statements such as CREATE DATABASE
                // that report none.
                return sqlCommand.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message,
                    "SQL parancs végrehajtási hiba",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Hand,
                    MessageBoxDefaultButton.Button1);
                Environment.Exit(-1);
            }
            return -1;
        }

        #endregion #'SQL Commands'

        #region 'SELECT Commands'

        /// <summary>
        /// Az aktuális aktív kapcsolat szerinti user nevét adja vissza
        /// </summary>
        public string CurrentDatabaseUser()
        {
            // The query returns one row whose value column holds the current user's name in the
            // current database, and the first row's value is returned.
            List<Dictionary<string, string>> resultDictionary = Execute("select user_name() as 'value'");
            return resultDictionary[0]["value"];
        }


        #endregion #'SELECT Commands'

    }
}
