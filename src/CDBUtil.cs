using System.Data;
using System.Web.Configuration;
using MySql.Data.MySqlClient;

namespace POSMySQL.POSControl
{
    // The project's data access class: opens the POS database named in Web.config and runs the page's SQL.
    public class CDBUtil
    {
        public MySqlConnection EstablishConnection()
        {
            MySqlConnection conn = new MySqlConnection(WebConfigurationManager.ConnectionStrings["POSConnection"].ConnectionString);
            conn.Open();
            return conn;
        }

        public DataTable List(string sql, MySqlConnection conn)
        {
            DataTable dt = new DataTable();
            new MySqlDataAdapter(sql, conn).Fill(dt);
            return dt;
        }

        public void sqlExecute(string sql, MySqlConnection conn)
        {
            new MySqlCommand(sql, conn).ExecuteNonQuery();
        }
    }
}
