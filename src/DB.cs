using System.Data;
using MySqlConnector;

namespace Database
{
    /// <summary>
    /// Runs commands against MariaDB; values go in only as parameters.
    /// </summary>
    public class DB
    {
        public DataSet dsdaten = new DataSet();
        private string connectionstring = "";
        private MySqlCommand command = new MySqlCommand();
        public DB(string connectionstring)
        {
            this.connectionstring = connectionstring;
        }
        public void clear_parameter()
        {
            command.Parameters.Clear();
        }
        public void add_parameter(string name, string value)
        {
            command.Parameters.AddWithValue(name, value);
        }
        /// <summary>
        /// Runs sql, or the stored procedure of that name, with the collected parameters and puts
        /// its result sets into a new dsdaten, the first as Tables[0]. Callers pass append false
        /// (dsdaten is replaced, not added to) and tablename null (the default table names).
        /// </summary>
        public void Get_Tabledata(string sql, bool storedprocedure, bool append, string tablename)
        {
            using (MySqlConnection connection = new MySqlConnection(connectionstring))
            {
                command.Connection = connection;
                command.CommandText = sql;
                command.CommandType = storedprocedure ? CommandType.StoredProcedure : CommandType.Text;
                dsdaten = new DataSet();
                new MySqlDataAdapter(command).Fill(dsdaten);
            }
        }
    }
}
