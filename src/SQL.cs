/*
 * Wraps one SqlConnection built from host, database and credentials, runs text commands through
 * Query and result sets through GetTable, and keeps a connected flag that every call reads and
 * updates. Connect must succeed first, because Query and GetTable do nothing against the server
 * while the flag is false. When a command fails, the exception message decides whether the link
 * counts as lost; if so, the flag is cleared and ConnectionLostEvent is raised. The schema, id and
 * count helpers are built on GetTable and Query, so they share this lost-connection handling.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace SELLERO
{
    public class SQL
    {
        private const int num_of_reconnects = 2;
        public event ConnectionLostEventDelegate ConnectionLostEvent;

        private SqlConnection connection = null;
        private DebugBase debug = null;
        /// <summary>
        /// Cached state, not a live check: set by Connect and Disconnect, and rewritten by the
        /// outcome of every Query and GetTable call.
        /// </summary>
        private bool connected = false;
        private bool debug_enabled = false;
        private string lastError;
        private string connectionString = "";
        private string dbName = "";

        public SqlConnection Connection { get { return connection; } }

        public bool DebugEnabled { set { debug_enabled = value; } get { return debug_enabled; } }

        public string LastError { get { return lastError; } }

        /// <summary>
        /// Returns false at once when the flag is clear; otherwise it runs a probe query through
        /// TestConnection, so reading this property costs a server round trip and can raise
        /// ConnectionLostEvent.
        /// </summary>
        public bool Connected
        {
            get 
            {
                if (!connected)
                    return false;

                if (TestConnection())
                {
                    connected = true;
                    return true;
                }
                else
                {
                    // Query in TestConnection has already raised ConnectionLostEvent.
                    connected = false;
                    return false;
                }
            }
        }

        public string ConnectionString { get { return connectionString; } }

        public SQL(DebugBase debugObject, string host, string dbname, string login, string password, bool integratedSecurity)
        {
            dbName = dbname;
            debug = debugObject;
            debug_enabled = true;

            // With host "srv", database "shop" and integrated security this gives "Data
            // Source=srv;Initial Catalog=shop;Integrated Security=True"; otherwise User Id and
            // Password are appended instead.
            connectionString = "Data Source=" + host + ";Initial Catalog=" + dbname + ";";
            if (integratedSecurity == true)
            {
                connectionString += "Integrated Security=True";
            }
            else
            {
                connectionString += "User Id=" + login + ";Password=" + password + ";";
            }

            connection = new SqlConnection(connectionString);
            connected = false;
        }

        /// <summary>
        /// Opens only when the flag is clear, so repeated calls while connected return true without
        /// touching the connection; on failure the message is kept in LastError and false is
        /// returned.
        /// </summary>
        public bool Connect()
        {
            if (!connected)
            {

                try
                {
                    connection.Open();
                    connected = true;
                }
                catch (Exception e)
                {
                    connected = false;
                    if (debug_enabled)
                        debug.AddException("SQL.SQL(): Connect failed.\n" + e.Message);
                    lastError = e.Message;
                }
            }

            return connected;
        }

        public void Disconnect()
        {
            if (connected)
            {
                connection.Close();
                connected = false;
            }
        }

        /// <summary>
        /// Synchronized locks on this instance, so the marked methods run one at a time per object;
        /// the nested calls, such as TestConnection to Query, re-enter the same lock on the same
        /// thread.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public bool Query(string query)
        {
            bool connectionAlive = false;
            bool success = false;

            if (connected)
            {
                SqlCommand command = connection.CreateCommand();
                command.CommandText = query;

                try 
                { 
                    // The scalar result is discarded; only whether the command threw matters here.
                    command.ExecuteScalar();
                    success = true;
                    connectionAlive = true;
                }
                catch (Exception e)
                {     
                    if (debug_enabled)
                        debug.AddSQLException(e,query);
                    lastError = e.Message;
                    // Only these two message fragments mark the connection as lost; any other
                    // error, such as bad SQL, still leaves the connection counted as alive.
                    if (!e.Message.Contains("transport-level") && !e.Message.Contains("an open and available Connection"))
                    {
                        connectionAlive = true;
                    }
                }
            }
            else
            {
                debug.AddMessage("asdasdasdasda");
            }


            // Also reached when the flag was already false on entry, so calling Query while
            // disconnected raises ConnectionLostEvent again.
            if (connectionAlive == false)
            {
                if (debug_enabled)
                    debug.AddException("Error during SQL-query:\n" + query + "\n\nLost connection.\n");
                connected = false;
                if (ConnectionLostEvent != null)
                    ConnectionLostEvent();
            }
            else
                connected = true;

            return success;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public DataTable GetTable(string query)
        {
            bool connectionAlive = false;
            bool success = false;
            DataSet results = new DataSet();
            if (connected)
            {
                try
                {
                    SqlDataAdapter adapter = new SqlDataAdapter();
                    SqlCommand cmd = new SqlCommand(query, connection);
                    cmd.CommandType = CommandType.Text;
                    adapter.SelectCommand = cmd;
                    adapter.Fill(results);
                    success = true;
                    connectionAlive = true;

                    adapter.Dispose();
                }
                catch (Exception e)
                {
                    if (debug_enabled)
                        debug.AddSQLException(e,query);
             
                    // Unlike Query, LastError is updated here only for errors that do not mean a
                    // lost connection.
                    if ( !e.Message.Contains("transport-level") &&  !e.Message.Contains("an open and available Connection"))
                    {
                        connectionAlive = true;
                        lastError = e.Message;
                    }
                }
            }

            if (connectionAlive == false)
            {
                if (debug_enabled)
                    debug.AddException("Error during SQL-query:\n" + query + "\n\nLost connection during query.");
                if (ConnectionLostEvent != null)
                    ConnectionLostEvent();
                connected = false;
            }
            else
                connected = true;

            // Returns the first result set, or null after any failure or when disconnected, so
            // every caller must check for null.
            if (success)
            {
                DataTable tbl = results.Tables[0];
                results.Dispose();
                return tbl;
            }
            else
                return null;
        }

        /// <summary>
        /// Returns true without changes when the column is found; otherwise it runs ALTER TABLE and
        /// returns its success, and _dataType is inserted into the statement as given.
        /// </summary>
        public bool CheckAndAddColumn(string _tableName, string _columnName, string _dataType)
        {
            if (!FieldExists(_tableName, _columnName))
            {
                return Query("ALTER TABLE [dbo].[" + EscapeIdentifier(_tableName) + "] ADD [" + EscapeIdentifier(_columnName) + "] " + _dataType + "; ");
            }
            else
                return true;
        }

        /// <summary>
        /// Doubling ']' keeps the name inside its brackets: "a]b" becomes "a]]b". Null becomes an
        /// empty name.
        /// </summary>
        private static string EscapeIdentifier(string name)
        {
            return (name ?? "").Replace("]", "]]");
        }

        /// <summary>
        /// First confirms the table exists by name (single quotes doubled), then reads at most one
        /// row only for its column schema, so an empty table still reports its columns.
        /// </summary>
        private bool FieldExists(string _tableName,string _fieldName)
        {
            var table = GetTable("SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME='" + (_tableName ?? "").Replace("'", "''") + "'");
            if (table == null || table.Rows.Count == 0)
                return false;
            else
            {
                table = GetTable("SELECT TOP 1 * FROM [" + EscapeIdentifier(_tableName) + "]");
                return table != null && table.Columns[_fieldName] != null;
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        private bool TestConnection()
        {
            Query("SELECT COUNT(*) FROM dbo.Devices");
            return connected;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public int GetInsertId(string tableName)
        {
            if (connected)
            {
                int last_table_id;
                try
                {
                    last_table_id = (int)GetTable("SELECT MAX(id) AS maxx FROM " + tableName).Rows[0]["maxx"];
                }
                catch
                {
                    last_table_id = 0;
                }
                last_table_id ++;
                return last_table_id;
            }
            else
                return -1;
        }

        /// <summary>
        /// Parts are not zero-padded, so month 3 and minute 7 appear as "3" and "7" rather than
        /// "03" and "07".
        /// </summary>
        public string GetSqlDateFormatted(DateTime value)
        {
            return value.Year.ToString()+"-"+value.Month.ToString()+"-"+
                value.Day+" "+value.Hour+":"+value.Minute+":"+value.Second;
        }


        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public int GetNumOfRecords(string table_name, string where_condition)
        {
            if (connected)
            {
                string query = "SELECT COUNT(*) AS coun FROM " + table_name + " WHERE " + where_condition;
                DataTable table = GetTable(query);
                if (table != null)
                {
                    return (int)table.Rows[0]["coun"];
                }
                else
                {
                    return -1;
                }
            }
            else
            {
                return -1;
            }
        }

        ~SQL()
        {
        }
    }

}
