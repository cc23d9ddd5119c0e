/*
 * Base for per-business transactions. It keeps the resource directory, business id and event
 * viewer set at construction and exposes the id read-only. Subclasses can run SQL through a data
 * adapter whose Fill loads every result set into a new DataSet.
 */
using System.Data;
using System.Web;
using System.Web.Caching;

using Npgsql;


namespace BusinessService
{
    public class Transaction
    {
        protected string m_businessResourceDir;
        protected int m_businessId;
        protected EventViewer m_eventViewer;

        public Transaction(string i_businessResourceDir, int i_businessId, EventViewer i_eventViewer)
        {
            m_businessResourceDir = i_businessResourceDir;
            m_businessId = i_businessId;
            m_eventViewer = i_eventViewer;
        }
        public int businessId
        {
            get { return m_businessId; }
        }
        /// <summary>
        /// Fill uses the connection as given: an open connection stays open, and a closed one is
        /// opened and closed again for this call.
        /// </summary>
        protected DataSet GetData(string i_command, NpgsqlConnection i_connection)
        {
            DataSet dataSet = new DataSet();
            NpgsqlDataAdapter dataAdapter = new NpgsqlDataAdapter();
            NpgsqlCommandBuilder builder = new NpgsqlCommandBuilder(dataAdapter);
            dataAdapter.SelectCommand = new NpgsqlCommand(i_command, i_connection);
            dataAdapter.Fill(dataSet);
            return dataSet;
        }
        /// <summary>
        /// This variant binds the command to a transaction, so the statement commits or rolls back
        /// with it.
        /// </summary>
        protected DataSet GetData(string i_command, NpgsqlConnection i_connection, NpgsqlTransaction i_transaction)
        {
            DataSet dataSet = new DataSet();
            NpgsqlDataAdapter dataAdapter = new NpgsqlDataAdapter();
            NpgsqlCommandBuilder builder = new NpgsqlCommandBuilder(dataAdapter);
            dataAdapter.SelectCommand = new NpgsqlCommand(i_command, i_connection, i_transaction);
            dataAdapter.Fill(dataSet);
            return dataSet;
        }
    }
}
