// Working replacement of the outside framework's KGIS.Framework.DBOperator over System.Data.SQLite,
// written from its callers: only the members QUALARA calls.
using System;
using System.Data;
using System.Data.SQLite;
using KGIS.Framework.Utils;

namespace KGIS.Framework.DBOperator
{
    public enum DatabaseType
    {
        SQLite
    }

    public enum ConnectionState
    {
        Closed,
        Open
    }

    public interface IRDBHelper
    {
        ConnectionState State { get; }
        DataTable ExecuteDatatable(string pTableName, string pSql, bool pIsThrow = false);
        DataTable ExecuteDatatable2(string pTableName, string pSql, bool pIsThrow = false);
        int ExecuteSQL(string pSql);
        int ExecuteNonQueryWithException(string pSql, CommandType pCommandType);
        void BeginTransaction();
        void Commit();
        void Rollback();
        void DisConnect();
    }

    public static class RDBFactory
    {
        /// <summary>An open helper on the database the connection string names; null when it cannot be opened.</summary>
        public static IRDBHelper CreateDbHelper(string pConnectionString, DatabaseType pType)
        {
            try
            {
                return new SQLiteDBHelper(pConnectionString);
            }
            catch (Exception ex)
            {
                LogAPI.Debug(ex);
                return null;
            }
        }
    }

    internal class SQLiteDBHelper : IRDBHelper
    {
        private readonly SQLiteConnection m_Connection;
        private SQLiteTransaction m_Transaction;

        internal SQLiteDBHelper(string pConnectionString)
        {
            m_Connection = new SQLiteConnection(pConnectionString);
            m_Connection.Open();
        }

        public ConnectionState State { get { return m_Connection.State == System.Data.ConnectionState.Open ? ConnectionState.Open : ConnectionState.Closed; } }

        private SQLiteCommand Command(string pSql)
        {
            return new SQLiteCommand(pSql, m_Connection, m_Transaction);
        }

        /// <summary>The query's rows; an error is thrown when pIsThrow is set, else logged, giving null.</summary>
        public DataTable ExecuteDatatable(string pTableName, string pSql, bool pIsThrow = false)
        {
            try
            {
                DataTable table = new DataTable(pTableName);
                using (SQLiteDataAdapter adapter = new SQLiteDataAdapter(Command(pSql)))
                {
                    adapter.Fill(table);
                }
                return table;
            }
            catch (Exception ex) when (!pIsThrow)
            {
                LogAPI.Debug(ex);
                LogAPI.Debug("出错语句" + pSql);
                return null;
            }
        }

        public DataTable ExecuteDatatable2(string pTableName, string pSql, bool pIsThrow = false)
        {
            return ExecuteDatatable(pTableName, pSql, pIsThrow);
        }

        /// <summary>Runs the statements; an error is logged and swallowed (callers drop tables that may not exist), giving -1.</summary>
        public int ExecuteSQL(string pSql)
        {
            try
            {
                return Command(pSql).ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                LogAPI.Debug(ex.Message);
                LogAPI.Debug("出错语句" + pSql);
                return -1;
            }
        }

        public int ExecuteNonQueryWithException(string pSql, CommandType pCommandType)
        {
            SQLiteCommand command = Command(pSql);
            command.CommandType = pCommandType;
            return command.ExecuteNonQuery();
        }

        public void BeginTransaction()
        {
            m_Transaction = m_Connection.BeginTransaction();
        }

        public void Commit()
        {
            m_Transaction.Commit();
            m_Transaction = null;
        }

        public void Rollback()
        {
            m_Transaction?.Rollback();
            m_Transaction = null;
        }

        public void DisConnect()
        {
            m_Connection.Close();
        }
    }
}
