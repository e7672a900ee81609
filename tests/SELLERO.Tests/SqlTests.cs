using System;
using System.Data;
using System.IO;
using Microsoft.Data.Sqlite;
using SqlServerStandIn;
using Xunit;

namespace SELLERO.Tests
{
    /// <summary>The library's SQL-backed parts against the SQL Server stand-in, schema applied.</summary>
    public class SqlTests : IDisposable
    {
        readonly string databaseFile = Path.Combine(Directory.CreateTempSubdirectory("sellero-db").FullName, "sellero.db");
        readonly TdsServer server;
        readonly SQL sql;

        public SqlTests()
        {
            server = new TdsServer(databaseFile, Path.Combine(AppContext.BaseDirectory, "schema.sql"));
            server.Start(0);
            sql = new SQL(new TestLog(), "127.0.0.1," + server.Port, "SELLERO", "sa", "pw", false);
            Assert.True(sql.Connect(), sql.LastError);
        }

        public void Dispose()
        {
            sql.Disconnect();
            server.Stop();
        }

        static Trap NewTrap(int deviceId, DateTime when, byte statusByte)
        {
            return new Trap(deviceId, when) { Status = StatusTests.Decode(statusByte) };
        }

        [Fact]
        public void TrapsAreWrittenAndReadBack()
        {
            DateTime when = new DateTime(2026, 1, 5, 3, 4, 5, 678);
            NewTrap(7, when, 0x21).WriteSelfInSQL(sql);
            NewTrap(7, when.AddMinutes(1), 0x00).WriteSelfInSQL(sql);
            NewTrap(8, when.AddMinutes(2), 0xFF).WriteSelfInSQL(sql);

            Trap first = new Trap(sql, 1);
            Assert.Equal(7, first.DeviceId);
            // Milliseconds are not kept, so 03:04:05.678 reads back as 03:04:05.
            Assert.Equal(new DateTime(2026, 1, 5, 3, 4, 5), first.WhenSend);
            Assert.Equal("111110111", first.Status.GetXmlValue());

            // Expected to give the trap of unit 7 written last, while the later trap of unit 8 is
            // ignored.
            Trap last = new Trap(7, sql);
            Assert.Equal(when.AddMinutes(1).AddMilliseconds(-678), last.WhenSend);
            Assert.Equal("011111111", last.Status.GetXmlValue());

            // A unit without traps starts from the status of byte 1.
            Trap none = new Trap(9, sql);
            Assert.Equal(9, none.DeviceId);
            Assert.Equal(StatusTests.Decode(1).GetXmlValue(), none.Status.GetXmlValue());
            Assert.Throws<Exception>(() => new Trap(sql, 42));
        }

        [Fact]
        public void ConnectorCountsIdsAndRecords()
        {
            Assert.True(sql.Connected);
            Assert.Equal(1, sql.GetInsertId("dbo.Devices"));
            Assert.True(sql.Query("INSERT INTO dbo.Devices (id) VALUES (5)"));
            // After id 5 goes into the empty table the next id is 6, one above the largest.
            Assert.Equal(6, sql.GetInsertId("dbo.Devices"));
            Assert.Equal(1, sql.GetNumOfRecords("dbo.Devices", "id > 0"));
            Assert.Equal(0, sql.GetNumOfRecords("dbo.Devices", "id > 5"));
            // Date parts are written without leading zeros.
            Assert.Equal("2026-1-5 3:4:5", sql.GetSqlDateFormatted(new DateTime(2026, 1, 5, 3, 4, 5)));
        }

        [Fact]
        public void CheckAndAddColumnAddsOnceThenFindsIt()
        {
            Assert.True(sql.CheckAndAddColumn("Devices", "name", "nvarchar(50)"));
            Assert.NotNull(sql.GetTable("SELECT TOP 1 * FROM dbo.Devices").Columns["name"]);
            // A second ALTER would fail on the existing column.
            Assert.True(sql.CheckAndAddColumn("Devices", "name", "nvarchar(50)"));
            Assert.False(sql.CheckAndAddColumn("NoSuchTable", "name", "int"));
        }

        [Fact]
        public void FailingStatementSetsLastErrorAndKeepsConnection()
        {
            bool lost = false;
            sql.ConnectionLostEvent += () => lost = true;

            Assert.False(sql.Query("UPDATE dbo.Missing SET id = 1"));
            Assert.Contains("no such table", sql.LastError);
            Assert.Null(sql.GetTable("SELECT missing_column FROM dbo.Devices"));
            Assert.Contains("no such column", sql.LastError);

            Assert.True(sql.Query("SELECT COUNT(*) FROM dbo.Devices"));
            Assert.False(lost);
        }

        [Fact]
        public void StoppedServerRaisesConnectionLost()
        {
            int lost = 0;
            sql.ConnectionLostEvent += () => lost++;

            // Stopping closes the client socket, so the next query fails on the network.
            server.Stop();

            Assert.False(sql.Query("SELECT COUNT(*) FROM dbo.Devices"));
            Assert.True(lost > 0);
            Assert.False(sql.Connected);
            Assert.Null(sql.GetTable("SELECT * FROM dbo.Devices"));
        }

        [Fact]
        public void ConnectWithoutServerReportsError()
        {
            // Nothing listens on the port that FreePort returns, so connecting fails with
            // SqlClient's network error.
            SQL nowhere = new SQL(new TestLog(), "127.0.0.1," + MailTests.FreePort(), "SELLERO", "sa", "pw", false);

            Assert.False(nowhere.Connect());
            Assert.Contains("network-related", nowhere.LastError);
        }

        [Fact]
        public void UnitSettingsAreReadFromDevicesStatus()
        {
            // The row is written straight into the SQLite file; with pooling off, the file is
            // closed again when the block ends.
            using (SqliteConnection db = new SqliteConnection("Data Source=" + databaseFile + ";Pooling=False"))
            {
                db.Open();
                SqliteCommand insert = db.CreateCommand();
                // The 21 values follow the table's column order and are matched one for one by the
                // asserts below.
                insert.CommandText = "INSERT INTO DevicesStatus VALUES ($device, $system, $time, 3, 21, 22, 23, 24, 25, 60, 30, 8, 20, 1, 2, 0, 3, 1, 4, 220, 1)";
                insert.Parameters.AddWithValue("$device", 7);
                insert.Parameters.AddWithValue("$system", 1234);
                insert.Parameters.AddWithValue("$time", new DateTime(2026, 3, 4, 5, 6, 7));
                insert.ExecuteNonQuery();
            }

            SELLERODataAdapter adapter = new SELLERODataAdapter();
            Assert.True(adapter.FillParametersFromSql(sql, 7));

            Assert.Equal(1234, adapter.SystemNumber);
            Assert.Equal(new[] { 2026, 3, 4, 5, 6 }, new[] { adapter.CurrentDateYear, adapter.CurrentDateMonth, adapter.CurrentDateDay, adapter.CurrentTimeHour, adapter.CurrentTimeMinute });
            // 2026 in device form is 26, its last two digits.
            Assert.Equal(26, adapter.CurrentDateYearDeviceFormat);
            Assert.Equal(new[] { 3, 21, 22, 23, 24, 25, 60, 30, 8, 20 }, new[] { adapter.NumOfCond, adapter.T1, adapter.T2, adapter.T3, adapter.T4, adapter.T5, adapter.SwitchPeriod, adapter.HistoryPeriod, adapter.StartSwitchTime, adapter.EndSwitchTime });
            Assert.Equal(new[] { 1, 2, 0, 3, 1, 4, 220, 1 }, new[] { adapter.Cond1ColdOrWarm, adapter.Cond1AdapterType, adapter.Cond2ColdOrWarm, adapter.Cond2AdapterType, adapter.Cond3ColdOrWarm, adapter.Cond3AdapterType, adapter.VoltageCalibration, adapter.NullificationNeeded });

            // Unit 8 has no row, so filling fails.
            Assert.False(new SELLERODataAdapter().FillParametersFromSql(sql, 8));
        }
    }
}
