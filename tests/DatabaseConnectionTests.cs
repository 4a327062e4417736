/*
 * Checks that GetDBConnection opens a SQL Server connection built from a parsed field line. xUnit
 * makes a new instance per test, so each test starts the stub login server on port 1433 and
 * Dispose stops it. Only the password field varies; user sa and database ACME always match the
 * stub, so the outcome turns on the password alone.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Net.Sockets;
using Xunit;

namespace ShoperParam.Tests
{
    /// <summary>
    /// Runs against the SQL Server stand-in in stubs/, which accepts user sa, password secret and
    /// database ACME on localhost.
    /// </summary>
    public class DatabaseConnectionTests : IDisposable
    {
        const string Line = "u1,pw,C01,Acme Ltd,ACME,/data,{0},OPT,SQLOLEDB,VSPSQL2K,localhost,sa,/shared,/in,/out";
        readonly TcpListener server = SqlServerStub.Program.Start("sa", "secret", "ACME", 1433);

        public void Dispose()
        {
            // SqlConn is static, and the third test shows GetDBConnection reuses it when set, so
            // leaving it would hand the next test a connection to a stopped listener.
            ShoperParams.SqlConn = null;
            server.Stop();
        }

        [Fact]
        public void MatchingLoginOpensTheConnection()
        {
            ShoperParams param = new ShoperParams();
            param.GetParams(new[] { string.Format(Line, "secret") }, ShoperParamsTests.ExeName, "/bin");
            Assert.Equal(ConnectionState.Open, param.GetDBConnection().State);
        }

        [Fact]
        public void WrongPasswordGivesAConnectionThatIsNotOpen()
        {
            ShoperParams param = new ShoperParams();
            param.GetParams(new[] { string.Format(Line, "wrong") }, ShoperParamsTests.ExeName, "/bin");
            // A refused login still returns a connection object rather than throwing; only its
            // state shows the failure.
            Assert.NotEqual(ConnectionState.Open, param.GetDBConnection().State);
        }

        [Fact]
        public void CallersConnectionIsOpenedAndReturned()
        {
            ShoperParams param = new ShoperParams();
            param.GetParams(string.Format(Line, "secret"), ShoperParamsTests.ExeName, "/bin");
            ShoperParams.SqlConn = new SqlConnection(param.ConnectionString(ShoperParams.shoperDatabaseType.CurrentDatabase));
            Assert.Same(ShoperParams.SqlConn, param.GetDBConnection());
            Assert.Equal(ConnectionState.Open, ShoperParams.SqlConn.State);
        }
    }
}
