/*
 * Copies job rows into the Test database by passing them to the stored procedure dbo.InsertJobs as
 * one table-valued parameter of type dbo.JobsTable. Main runs two variants in turn: one streams
 * existing rows from the Pubs database through an open data reader, and the other builds two new
 * rows in an in-memory table whose columns come from the Pubs jobs table.
 */
using System.Data;
using System.Data.SqlClient;
using System.Configuration;

namespace TVPParmsJobs
{
    class Program
    {
        /// <summary>
        /// Both strings are read once, when the class is first used, so a missing "Pubs" or "Test"
        /// entry fails before Main runs.
        /// </summary>
        static string connStringPubs = ConfigurationManager.ConnectionStrings["Pubs"].ConnectionString;
        static string connStringTest = ConfigurationManager.ConnectionStrings["Test"].ConnectionString;

        static void Main(string[] args)
        {
            TVPWithDataReader();
            TVPWithDataTable();
        }

        public static void TVPWithDataTable()
        {
            // load datatable
            using SqlConnection conn = new SqlConnection(connStringTest);
            using SqlDataAdapter adap = new SqlDataAdapter("select top(0) * from dbo.jobs", connStringPubs);

            // Because "top(0)" returns no rows, Fill only gives the table the jobs columns, which
            // NewRow needs.
            DataTable dt = new DataTable();
            adap.Fill(dt);

            DataRow dtrow = dt.NewRow();

            dtrow["job_desc"] = "new job 1";
            dtrow["min_lvl"] = 10;
            dtrow["max_lvl"] = 10;
            dt.Rows.Add(dtrow);

            dtrow = dt.NewRow();
            dtrow["job_desc"] = "new job 2";
            dtrow["min_lvl"] = 20;
            dtrow["max_lvl"] = 20;
            dt.Rows.Add(dtrow);

            // GetChanges(Added) keeps just the rows added since Fill, here the two new ones.
            DataTable dtInsert = dt.GetChanges(DataRowState.Added);

            // update with TVP
            adap.InsertCommand = new SqlCommand();
            adap.InsertCommand.Connection = conn;
            adap.InsertCommand.CommandText = "dbo.InsertJobs";
            adap.InsertCommand.CommandType = CommandType.StoredProcedure;

            adap.InsertCommand.Parameters.AddWithValue("@tvp1", dtInsert);

            // Structured plus TypeName sends the whole table as a single table-valued argument.
            adap.InsertCommand.Parameters[0].SqlDbType = SqlDbType.Structured;
            adap.InsertCommand.Parameters[0].TypeName = "dbo.JobsTable";



            conn.Open();
            adap.InsertCommand.ExecuteNonQuery();
        }

        
        public static void TVPWithDataReader()
        {
            using SqlConnection conn1 = new SqlConnection(connStringPubs);
            using SqlConnection conn2 = new SqlConnection(connStringTest); 
            conn1.Open();
            conn2.Open();

            // populate a sql server datareader
            SqlCommand cmd1 = new SqlCommand(
              // need to return just columns to be inserted
              // could cause primary key issues on jobs table
            "Select job_id, job_desc, max_lvl, min_lvl FROM dbo.Jobs WHERE job_id < 4;", conn1);
            using SqlDataReader rdr = cmd1.ExecuteReader(CommandBehavior.CloseConnection);

            // update with TVP
            SqlCommand cmd2 = new SqlCommand("dbo.InsertJobs", conn2);
            cmd2.CommandType = CommandType.StoredProcedure;
            // The open reader is passed directly, so rows flow from the Pubs connection into the
            // insert on the second connection.
            SqlParameter param = cmd2.Parameters.AddWithValue("@tvp1", rdr);
            param.SqlDbType = SqlDbType.Structured;
            param.TypeName = "dbo.JobsTable";
            cmd2.ExecuteNonQuery();

            conn2.Dispose();
        }
    }
}
