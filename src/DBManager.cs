/*
 * Wraps one PostgreSQL connection through Npgsql and runs SQL text on it, returning either a
 * result table or a count or scalar value. Callers open the connection first and must close the
 * manager when done. They may begin a serializable transaction, which every later command joins.
 * Commit and Rollback work only after OpenTransaction. The command field is recreated and disposed
 * on each call, so it holds only the most recent call's command.
 */
using System;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using Npgsql;

namespace sendho
{
    class DBManager
    {
        #region フィールド
        /// <summary> 
        /// コネクション
        /// </summary>
        private NpgsqlConnection _con;
        /// <summary> 
        /// コマンド
        /// </summary>
        private NpgsqlCommand _command;
        /// <summary> 
        /// トランザクション
        /// </summary>
        private NpgsqlTransaction _trans;
        #endregion

        #region コンストラクタ
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public DBManager()
        {
        }
        #endregion

        #region 検索
        /// <summary>
        /// データベースに接続
        /// </summary>
        public void OpenConnection(string connectionDB)
        {
            // Open throws if the server cannot be reached. The connection object is still assigned
            // to _con by then, so Close can release it.
            this._con = new NpgsqlConnection(connectionDB);
            this._con.Open();
        }

        /// <summary>
        /// 開始トランザクション
        /// </summary>
        public void OpenTransaction()
        {
            // Until this runs, _trans is null and commands are given no transaction. Commit or
            // Rollback without it throw a NullReferenceException.
            _trans = this._con.BeginTransaction(IsolationLevel.Serializable);
        }

        /// <summary>
        /// DataTableを返されるSELECT文をDB連れて実行する
        /// </summary>
        /// <param name="sql">検索用SQL文</param>
        /// <returns>検索結果(データセットテーブル)</returns>
        public DataTable DoSearch(string sql)
        {
            DataTable ret = null;

            try
            {
                this._command = this._con.CreateCommand();

                this._command.CommandTimeout = 900;
                this._command.CommandType = CommandType.Text;
                this._command.Transaction = this._trans;
                this._command.CommandText = sql;

                // The adapter fills a fresh DataSet. When the SQL yields no result set, the table
                // count is zero and null is returned.
                NpgsqlDataAdapter da = new NpgsqlDataAdapter();

                da.SelectCommand = this._command;


                DataSet ds = new DataSet();
                da.Fill(ds);
                if (ds.Tables.Count > 0)
                {
                    // The first table is copied, so the returned table does not belong to the
                    // DataSet built here.
                    ret = ds.Tables[0].Copy();
                }
                return ret;
            }
            catch (SqlException)
            {
                throw;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // The command is disposed whether the call succeeded or threw, since a new one is
                // created on every call.
                if (this._command != null)
                {
                    this._command.Dispose();
                }
            }
        }

        /// <summary>
        /// 更新系SQL文を実行する
        /// </summary>
        /// <param name="sql">実行用SQL文</param>
        /// <returns>影響件数、またはRETURNINGの値</returns>
        public int DoNonQuery(string sql)
        {
            int result = 0;

            try
            {
                this._command = this._con.CreateCommand();

                this._command.CommandTimeout = 900;
                this._command.CommandType = CommandType.Text;
                this._command.Transaction = this._trans;
                this._command.CommandText = sql;

                // Any statement containing "RETURNING " is run as a scalar query, so the first
                // column of the first returned row comes back instead of a row count. If no row is
                // returned, ExecuteScalar gives null and Convert.ToInt32 turns that into 0.
                if (sql.Contains("RETURNING "))
                {
                    result = Convert.ToInt32(this._command.ExecuteScalar());
                }
                else
                {
                    result = this._command.ExecuteNonQuery();
                }

                return result;
            }
            catch (SqlException)
            {
                throw;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (this._command != null)
                {
                    this._command.Dispose();
                }
            }
        }

        /// <summary>
        /// ロールバック
        /// </summary>
        public void Rollback()
        {
            this._trans.Rollback();
        }

        /// <summary>
        /// コミット
        /// </summary>
        public void Commit()
        {
            this._trans.Commit();
        }


        public void Close()
        {
            // Errors while closing are swallowed, including the NullReferenceException when
            // OpenConnection never ran. This lets Close sit in a finally block without replacing
            // an exception already in flight.
            try
            {
                this._con.Close();
                this._con.Dispose();
            }
            catch
            { }
        }
        #endregion
    }
}
