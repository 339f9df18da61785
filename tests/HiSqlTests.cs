using Hide;
using Xunit;

public class HiSqlTests
{
    [Fact]
    public void ConnectionStringJoinsTheFourValues()
    {
        var sql = new HiSql(new[] { "srv", "db", "u", "p" });
        Assert.Equal("Data Source=srv;Initial Catalog=db;Persist Security Info=True;User ID=u;Password=p", sql.CONNECTOIN_STRING);
    }
}
