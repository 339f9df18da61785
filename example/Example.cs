/*
 * Recreates the 操作记录 table in catalog example from its script, then calls each HiSql method once
 * and prints what it returns.
 */
using System;
using System.IO;
using Hide;

class Example
{
    static void Main()
    {
        HiSql sql = new HiSql(new[] { "127.0.0.1", "example", "sa", "pw" });
        sql.ExecSql("DROP TABLE IF EXISTS 操作记录; " + File.ReadAllText("src/操作记录.sql"));
        Console.WriteLine("ExecSql: " + sql.ExecSql("INSERT INTO 操作记录 VALUES (1, '登录'), (2, '查询')"));
        using (var reader = sql.GetReader("SELECT * FROM 操作记录"))
            while (reader.Read()) Console.WriteLine("GetReader: " + reader[0] + " " + reader[1]);
        // Adding 2 to 序号 makes the copied rows 3 and 4, so the count printed next is 4.
        sql.BulkCopy("操作记录", sql.GetTable("SELECT 序号 + 2, 操作记录 FROM 操作记录"));
        Console.WriteLine("GetTable, BulkCopy, GetScal: " + sql.GetScal("SELECT COUNT(*) FROM 操作记录"));
        sql.记录操作事件("退出", 1);
        Console.WriteLine("记录操作事件: " + sql.GetScal("SELECT 操作记录 FROM 操作记录 WHERE 序号=1"));
    }
}
