/*
 * Wraps SQL Server access around one connection string built in the constructor. Each query method
 * opens its own connection through GetConn and closes it before returning. GetReader is the
 * exception: its connection stays open until the caller closes the returned reader. Failures are
 * rethrown to the caller; BulkCopy also shows the message in a dialog first. 记录操作事件 combines
 * GetScal with a parameterized update over two separate connections.
 */
using System;
using System.Data.SqlClient;
using System.Data;
using System.Windows.Forms;

namespace Hide
{
    public class HiSql
    {
        public string CONNECTOIN_STRING = "";
        /// <summary>
        /// 构造函数自动生成连接字符串
        /// </summary>
        /// <param name="arr">
        ///  arr中包含　[0]IP  [1]要连接的数据集 [2]用户名　[3]密码
        /// </param>
        public HiSql(string[] arr)
        {
            // The four values are joined as-is, so {"srv","db","u","p"} gives Data
            // Source=srv;Initial Catalog=db;Persist Security Info=True;User ID=u;Password=p.
            CONNECTOIN_STRING = "Data Source=" + arr[0] + ";Initial Catalog=" + arr[1] + ";Persist Security Info=True;User ID=" + arr[2] + ";Password=" + arr[3];
        }
        /// <summary>
        /// 获得SqlConnection
        /// </summary>
        public SqlConnection GetConn()
        {
            // Returns a new, unopened connection on every call, and the caller must open and
            // dispose it.
            return new SqlConnection(CONNECTOIN_STRING);
        }
        /// <summary>
        /// 更改表的数据
        /// </summary>
        public int ExecSql(string sql)
        {
            SqlConnection conn = GetConn();
            try
            {
                conn.Open();
                SqlCommand comm = new SqlCommand(sql, conn);
                return comm.ExecuteNonQuery();

            }
            catch
            {
                throw;
            }
            finally
            {
                // Close and Dispose run only when the connection is not already closed, as after a
                // successful Open.
                if (conn.State != ConnectionState.Closed)
                {
                    conn.Close();
                    conn.Dispose();
                }
            }
        }
        /// <summary>
        /// 获得DataReader
        /// </summary>
        /// <param name="sql">
        /// 要查询的单表SQL语句</param>
        /// <returns>DataReader</returns>
        public SqlDataReader GetReader(string sql)
        {
            SqlConnection conn = GetConn();
            conn.Open();
            SqlCommand comm = new SqlCommand(sql, conn);
            // CloseConnection ties the connection to the reader, so disposing the reader closes
            // it; callers must always dispose the reader.
            try
            {
                return comm.ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch
            {
                conn.Close();
                throw;
            }
        }
        /// <summary>
        /// 获取table
        /// </summary>
        public DataTable GetTable(string sql)
        {
            DataSet ds = new DataSet();
            SqlConnection conn = null;
            try
            {
                conn = GetConn();
                SqlDataAdapter da = new SqlDataAdapter(sql, conn);
                // Fill opens and closes the connection itself, so no Open call is needed here.
                da.Fill(ds);
            }
            catch
            {
                throw;
            }
            finally
            {
                conn.Dispose();
            }

            // Only the first result set is returned, and any further tables from a batch are
            // dropped.
            return ds.Tables[0];
        }
        /// <summary>
        /// 执行统计函数和返回第一行第一列字符的查询
        /// </summary>
        public object GetScal(string sql)
        {
            SqlConnection conn = GetConn();
            try
            {
                conn.Open();
                SqlCommand comm = new SqlCommand(sql, conn);
                // Null when the query returns no rows, and DBNull.Value when the first column
                // holds SQL NULL.
                return comm.ExecuteScalar();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                conn.Close();
                conn.Dispose();
            }
        }
        /// <summary>
        /// 批量插入
        /// </summary>
        public void BulkCopy(string TableName, DataTable dt)
        {
            try
            {
                using (SqlBulkCopy bulkCopy = new SqlBulkCopy(CONNECTOIN_STRING))
                {
                    // Rows are sent in batches of 100, so a 250-row table goes as 100, 100 and 50.
                    bulkCopy.BatchSize = 100;
                    bulkCopy.DestinationTableName = TableName;
                    bulkCopy.WriteToServer(dt);
                }
            }
            catch (Exception ex)
            {
                // The dialog blocks until it is dismissed, and the exception then still reaches
                // the caller.
                MessageBox.Show(ex.Message);
                throw ex;
            }
        }
        /// <summary>
        /// 记录操作事件
        /// </summary>
        /// <param name="info">描述</param>
        /// <param name="loginBar">操作条号</param>
        public void 记录操作事件(string info, int loginBar)
        {

            string sql = "SELECT 操作记录 FROM 操作记录 WHERE 序号=" + loginBar;
            // An existing "a" with info "b" becomes "a,b". If no row matches, the null result
            // concatenates as empty, giving ",b", and the UPDATE then changes nothing.
            string 日志 = GetScal(sql) + "," + info;
            sql = "UPDATE 操作记录 SET 操作记录=@日志 WHERE 序号=@序号";
            using (SqlConnection conn = GetConn())
            {
                conn.Open();
                SqlCommand comm = new SqlCommand(sql, conn);
                comm.Parameters.AddWithValue("@日志", 日志);
                comm.Parameters.AddWithValue("@序号", loginBar);
                comm.ExecuteNonQuery();
            }

        }
    }
}
