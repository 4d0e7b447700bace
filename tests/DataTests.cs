using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using LanriZo.Data;
using Xunit;

namespace LanriZo.Tests
{
    /// <summary>Starts the SQL Server stand-in on a free local port with a new database file.</summary>
    public class SqlServerFixture : IDisposable
    {
        public readonly string ConnectionString;
        private readonly Process server;

        public SqlServerFixture()
        {
            int port = ZenroTorNetTools.GetNetNullPort();
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            server = Process.Start(new ProcessStartInfo("dotnet", "\"" + Path.Combine(dir, "sqlstub", "SqlServerStub.dll") + "\" " + port + " \"" + Path.GetTempFileName() + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            server.StandardOutput.ReadLine(); // "listening on ..."
            ConnectionString = "Data Source=127.0.0.1," + port + ";User ID=sa;Password=stand-in;Encrypt=false";
        }

        public void Dispose()
        {
            server.Kill();
        }
    }

    public class DataTests : IClassFixture<SqlServerFixture>
    {
        private readonly SqlDBb db;

        public DataTests(SqlServerFixture server)
        {
            db = new SqlDBb(server.ConnectionString);
        }

        private void MakeTable(string name)
        {
            db.ModifyDataBase("create table " + name + " (id integer primary key, name nvarchar(20), score float)");
            Assert.True(db.InsertData(name, new[] { "id", "name", "score" }, new object[] { 1, "one", 1.5 }));
            Assert.True(db.InsertData(name, new[] { "id", "name", "score" }, new object[] { 2, "two", 2.5 }));
        }

        [Fact]
        public void QueriesAndCounts()
        {
            MakeTable("q");
            Assert.Equal(2, db.GetDataTableCount("q"));
            Assert.Equal(1, db.GetDataTableCount("q", "score > 2"));
            Assert.Equal("two", db.DTList("select name from q where id=@id", new[] { "id" }, new object[] { 2 }).Rows[0][0]);
            DataSet ds = db.DSList("select * from q order by id");
            Assert.Equal(2, ds.Tables[0].Rows.Count);
            Assert.Equal(1.5, ds.Tables[0].Rows[0]["score"]);
            DataTable page = db.DTList("select id from q order by id", 1, 5);
            Assert.Equal(1, page.Rows.Count);
            Assert.Equal(2, page.Rows[0]["id"]);
        }

        [Fact]
        public void ModifyCommands()
        {
            MakeTable("m");
            Assert.True(db.ModifyDataBase("update m set name='uno' where id=1"));
            Assert.False(db.ModifyDataBase("update m set name='none' where id=9"));
            Assert.True(db.ModifyDataBase("delete from m where id=@id", new[] { "id" }, new object[] { 2 }));
            Assert.True(db.ModifyData("m", "id", "1", new[] { "name", "score" }, new object[] { "first", 9.0 }));
            DataTable t = db.DTList("select * from m");
            Assert.Equal(1, t.Rows.Count);
            Assert.Equal("first", t.Rows[0]["name"]);
            Assert.Equal(9.0, t.Rows[0]["score"]);
        }

        [Fact]
        public void DataTableSavedBackThroughCommandBuilder()
        {
            MakeTable("u");
            DataTable t = db.DTList("select * from u order by id");
            t.Rows[0]["name"] = "changed";
            t.Rows[1].Delete();
            t.Rows.Add(3, "three", 3.0);
            Assert.True(db.DbUpDate(t, "u", "select * from u"));
            DataTable back = db.DTList("select id, name from u order by id");
            Assert.Equal(2, back.Rows.Count);
            Assert.Equal("changed", back.Rows[0]["name"]);
            Assert.Equal("three", back.Rows[1]["name"]);
        }

        [Fact]
        public void MistakesAreReported()
        {
            Assert.Throws<SqlException>(() => db.DTList("select * from no_such_table"));
            Assert.Throws<SqlException>(() => db.GetDataTableCount("no_such_table"));
            Assert.Throws<SqlException>(() => db.ModifyDataBase("insert into no_such_table values (1)"));
            Assert.Equal("it''s", SQLTool.GetDataStr("it's"));
            Assert.Equal("x", SQLTool.GetDataStr("DROP TABLE x"));
        }
    }
}
