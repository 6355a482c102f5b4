/*
 * Tests SQLDb against the stub TDS server, which is started once on a fresh temp folder when the
 * class is first used. Each test opens its own catalog name, so each gets its own new SQLite file.
 * Open connects, creates table t and inserts rows 1 'a' and 2 'b', so most counts start from two.
 * Count reads the row total through GetDataSet.
 */
using System.Data;
using System.Data.SqlClient;
using SQLAccess;
using Xunit;

namespace Tests;

public class SQLDbTests
{
    /// <summary>
    /// Reusing a catalog name in a second test would fail at CREATE TABLE t, because that file
    /// would already hold the table.
    /// </summary>
    static readonly string Server = "127.0.0.1," + Stubs.TdsServer.Start(Directory.CreateTempSubdirectory().FullName);

    static SQLDb Open(string database)
    {
        SQLDb db = new SQLDb("Data Source=" + Server + ";Initial Catalog=" + database + ";User ID=u;Password=p");
        db.Connect();
        db.ExecCommand("CREATE TABLE t (id INTEGER, name TEXT); INSERT INTO t VALUES (1, 'a'), (2, 'b')");
        return db;
    }

    static int Count(SQLDb db)
    {
        return db.GetDataSet("SELECT * FROM t").Tables[0].Rows.Count;
    }

    [Fact]
    public void ConnectByConnectionString()
    {
        Assert.Equal(2, Count(Open("string")));
    }

    [Fact]
    public void ConnectByParts()
    {
        SQLDb db = new SQLDb();
        db.Connect(Server, null, null, null);
        // Null parts are expected to become empty values in the built connection string.
        Assert.Equal("Data Source=" + Server + ";Initial Catalog=;User ID=;Password=", db.ConnString);
    }

    [Fact]
    public void ExecCommand()
    {
        SQLDb db = Open("command");
        Assert.Equal(1, db.ExecCommand("INSERT INTO t VALUES (3, 'c')"));
        // After the insert of 3, rows 2 and 3 have id > 1, so the update reports 2. The failed
        // DELETE changes nothing, and the final delete then removes all three rows.
        Assert.Equal(2, db.ExecCommand("UPDATE t SET id = 0 WHERE id > 1"));
        Assert.Contains("no such table: x", Assert.Throws<SqlException>(() => db.ExecCommand("DELETE FROM x")).Message);
        Assert.Equal(3, db.ExecCommand("DELETE FROM t"));
    }

    [Fact]
    public void ExecCommandInTransaction()
    {
        SQLDb db = Open("caller");
        SqlTransaction trans = db.GetConnection().BeginTransaction();
        db.ExecCommand("DELETE FROM t", trans);
        trans.Rollback();
        Assert.Equal(2, Count(db));
        trans = db.GetConnection().BeginTransaction();
        db.ExecCommand("DELETE FROM t", trans);
        trans.Commit();
        Assert.Equal(0, Count(db));
    }

    [Fact]
    public void ExecCmdWithTransaction()
    {
        SQLDb db = Open("own");
        Assert.Equal(1, db.ExecCmdWithTransaction("DELETE FROM t WHERE id = 1"));
        // The second statement fails on the missing table x, so the first delete is expected to be
        // rolled back. That leaves the single row with id 2 for the update to count.
        Assert.Throws<SqlException>(() => db.ExecCmdWithTransaction("DELETE FROM t; DELETE FROM x"));
        Assert.Equal(1, db.ExecCommand("UPDATE t SET id = 0"));
        db.Close();
        // Count is expected to still work after Close and to see that one remaining row.
        Assert.Equal(1, Count(db));
    }

    [Fact]
    public void ExecQuery()
    {
        SqlDataReader reader = Open("query").ExecQuery("SELECT id, id / 2.0, name, NULL FROM t");
        object[] row = new object[4];
        reader.Read();
        reader.GetValues(row);
        // For id 1, id / 2.0 comes back as the double 0.5. The SQL NULL comes back as DBNull.
        Assert.Equal(new object[] { 1L, 0.5, "a", DBNull.Value }, row);
    }

    [Fact]
    public void GetDataSetAndDataView()
    {
        SQLDb db = Open("dataset");
        Assert.Equal("b", db.GetDataSet("SELECT name FROM t WHERE id = 2", "n").Tables["n"].Rows[0][0]);
        Assert.Equal(2L, db.GetDataView("SELECT id FROM t")[1][0]);
        Assert.Equal(2, Count(new SQLDb(db.ConnString)));
    }

    [Fact]
    public void CloseAndConnectAgain()
    {
        new SQLDb().Close();
        SQLDb db = Open("again");
        SqlConnection first = db.GetConnection();
        db.Connect();
        // Connecting again is expected to close the connection that was open before.
        Assert.Equal(ConnectionState.Closed, first.State);
        db.Close();
        Assert.Equal(ConnectionState.Closed, db.GetConnection().State);
        db.Connect();
        Assert.Equal(2, Count(db));
    }
}
