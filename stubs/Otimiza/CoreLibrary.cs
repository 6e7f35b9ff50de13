// Stand-in for the maker's CoreLibrary (not served): a SqlConnection and SqlCommand wrapper.
using System;
using System.Data;
using System.Data.SqlClient;

namespace CoreLibrary
{
    public class OtmSqlConnection : IDisposable
    {
        public OtmSqlConnection(string connectionString)
        {
            ConnectionString = connectionString;
            SqlConnection = new SqlConnection(connectionString);
        }

        public string ConnectionString { get; }

        public SqlConnection SqlConnection { get; }

        public void Open()
        {
            SqlConnection.Open();
        }

        public OtmSqlCommand CreateCommand()
        {
            return new OtmSqlCommand(SqlConnection.CreateCommand());
        }

        public void Dispose()
        {
            SqlConnection.Dispose();
        }
    }

    public class OtmSqlCommand : IDisposable
    {
        private readonly SqlCommand _command;

        internal OtmSqlCommand(SqlCommand command)
        {
            _command = command;
        }

        public CommandType CommandType
        {
            get { return _command.CommandType; }
            set { _command.CommandType = value; }
        }

        public string CommandText
        {
            get { return _command.CommandText; }
            set { _command.CommandText = value; }
        }

        public SqlParameterCollection Parameters
        {
            get { return _command.Parameters; }
        }

        public SqlDataReader ExecuteReader()
        {
            return _command.ExecuteReader();
        }

        public int ExecuteNonQuery()
        {
            return _command.ExecuteNonQuery();
        }

        public void Dispose()
        {
            _command.Dispose();
        }
    }
}
