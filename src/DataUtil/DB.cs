using System.Configuration;
using System.Data;
using System.Data.SqlClient;

namespace MinoTia.Security.Authorization.DataUtil
{
    public class DB
    {
        public int ExecuteNonQuery(string procedureName, params SqlParameter[] parameters)
        {
            string connectionString = ConfigurationManager.ConnectionStrings["Authorization"].ConnectionString;
            using (SqlConnection connection = new SqlConnection(connectionString))
            using (SqlCommand command = new SqlCommand(procedureName, connection))
            {
                command.CommandType = CommandType.StoredProcedure;
                if (parameters != null)
                    command.Parameters.AddRange(parameters);
                try
                {
                    connection.Open();
                    return command.ExecuteNonQuery();
                }
                finally
                {
                    // the storages reuse their parameters in the next call
                    command.Parameters.Clear();
                }
            }
        }
    }
}
