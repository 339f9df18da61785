using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using Hide;
using Xunit;

public class HiSqlTests
{
    /// <summary>
    /// xUnit builds a new class instance for every test, so each test gets its own HiSql.
    /// </summary>
    HiSql sql = new HiSql(new[] { "127.0.0.1", "test", "sa", "pw" });

    [Fact]
    public void ConnectionStringJoinsTheFourValuesAndGetConnOpensOnIt()
    {
        Assert.Equal("Data Source=127.0.0.1;Initial Catalog=test;Persist Security Info=True;User ID=sa;Password=pw", sql.CONNECTOIN_STRING);
        SqlConnection conn = sql.GetConn();
        Assert.Equal(ConnectionState.Closed, conn.State);
        conn.Open();
        conn.Close();
    }

    [Fact]
    public void ExecSqlReturnsRowsAffectedAndThrowsOnABadStatement()
    {
        sql.ExecSql("DROP TABLE IF EXISTS e; CREATE TABLE e (a INT)");
        Assert.Equal(2, sql.ExecSql("INSERT INTO e VALUES (1), (2)"));
        Assert.Throws<SqlException>(() => sql.ExecSql("SELECT * FROM nowhere"));
    }

    [Fact]
    public void GetReaderReadsRowsAndClosesItsConnectionOnDispose()
    {
        // A pool of one: each call needs the connection of the one before.
        HiSql one = new HiSql(new[] { "127.0.0.1", "test", "sa", "pw;Max Pool Size=1" });
        // An empty command throws InvalidOperationException; the loop below only succeeds if that
        // failed call gave back the pool's single connection.
        Assert.Throws<InvalidOperationException>(() => one.GetReader(""));
        for (int i = 0; i < 2; i++)
            using (SqlDataReader reader = one.GetReader("SELECT 7"))
                Assert.True(reader.Read() && reader.GetInt32(0) == 7);
    }

    [Fact]
    public void GetTableKeepsOnlyTheFirstResultSet()
    {
        // The UNION yields two rows in the first result set; the row from the second statement
        // must not be counted.
        Assert.Equal(2, sql.GetTable("SELECT 1 UNION SELECT 2; SELECT 3").Rows.Count);
    }

    [Fact]
    public void GetScalGivesFirstColumnOfFirstRow()
    {
        Assert.Equal("a", sql.GetScal("SELECT 'a', 1 UNION ALL SELECT 'b', 2"));
    }

    [Fact]
    public void BulkCopySendsAllRows()
    {
        sql.ExecSql("DROP TABLE IF EXISTS b; CREATE TABLE b (n INT)");
        DataTable dt = new DataTable();
        dt.Columns.Add("n", typeof(int));
        for (int i = 1; i <= 250; i++) dt.Rows.Add(i);
        sql.BulkCopy("b", dt);
        // 250 × 251 / 2 = 31375, so a missing or repeated row changes the sum.
        Assert.Equal(31375, sql.GetScal("SELECT SUM(n) FROM b"));
    }

    [Fact]
    public void 记录操作事件AppendsToItsRowAndChangesNoneForAMissingRow()
    {
        sql.ExecSql("DROP TABLE IF EXISTS 操作记录; " + File.ReadAllText("../../../../src/操作记录.sql") + "; INSERT INTO 操作记录 VALUES (1, 'a')");
        sql.记录操作事件("b", 1);
        sql.记录操作事件("d", 2);
        sql.记录操作事件("c", 1);
        // Row 1 starts as 'a' and gains b and c in call order, comma-joined; the call for 序号 2,
        // which has no row, leaves row 1 alone.
        Assert.Equal("a,b,c", sql.GetScal("SELECT 操作记录 FROM 操作记录 WHERE 序号=1"));
    }
}
