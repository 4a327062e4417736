/*
 * Tests GetParams on a comma-separated line of fifteen fields, given as the argument array, as one
 * string, or through a checksummed reference file. They also test the per-database names and
 * connection strings built from '#'-separated fields. ReferenceFile builds those files, and Fields
 * reads the properties back in field order so they compare directly with a split line.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;
using static ShoperParam.ShoperParams.shoperDatabaseType;

// ProcessLog.log and ShoperParams.SqlConn are shared by every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShoperParam.Tests
{
    public class ShoperParamsTests
    {
        internal const string ExeName = "ShoperParamExample";
        const string Line = "u1,pw,C01,Acme Ltd,ACME,/data,dbpw,OPT,SQLOLEDB,VSPSQL2K,localhost,sa,/shared,/in,/out";
        const string MultiLine = "u1,pw,C01,Acme Ltd,ACME#SEC,/data#/sec,p0#p1,OPT,SQLOLEDB#Microsoft.Jet.OLEDB.4.0,"
                                 + "VSPSQL2K#MDB,db1#,sa#,/shared,/in,/out";

        /// <summary>
        /// Writes a reference file: the checksum, padded to 15 characters, each payload byte + 12,
        /// then two closing bytes.
        /// </summary>
        static string ReferenceFile(string payload, long checksumError = 0)
        {
            byte[] stored = Encoding.ASCII.GetBytes(payload).Select(b => (byte)(b + 12)).ToArray();
            // The checksum weights each stored byte by its 1-based position: payload "AB" is
            // stored as 77,78, giving 77*1 + 78*2 = 233, written as "233" padded to 15 characters;
            // checksumError shifts this sum to build a file that must fail.
            long checksum = stored.Select((b, i) => b * (i + 1L)).Sum() + checksumError;
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, Encoding.ASCII.GetBytes(checksum.ToString().PadRight(15))
                .Concat(stored).Concat(new byte[] { 13, 10 }).ToArray());
            // The prefix marks the argument as a file path rather than a field line.
            return "%^%REFERENCEFILE:" + path;
        }

        static string[] Fields(ShoperParams param) => new[] { param.Userid, param.UserPassword, param.CompanyCode,
            param.CompanyName, param.Dbname, param.Dbpath, param.Dbpassword, param.PgmOption, param.Provider,
            param.DatabaseType, param.DatabaseServerName, param.DatabaseUserName, param.SharedDir, param.InDirpath,
            param.OutDirpath };

        [Fact]
        public void PlainLineFillsEachPropertyWhole()
        {
            ShoperParams param = new ShoperParams();
            // Each argument gains a leading space when rejoined, so the first field becomes " u1"
            // and "Acme" plus "Ltd" become "Acme Ltd"; "ACME#X" stays whole in Dbname, and the
            // array form leaves CurrentDatabase without a connection string.
            param.GetParams(new[] { "u1,pw,C01,Acme", "Ltd,ACME#X,/data,dbpw,OPT,SQLOLEDB,VSPSQL2K,localhost,sa,/shared,/in,/out" },
                            ExeName, "/bin");
            Assert.Equal((" " + Line).Replace("ACME", "ACME#X").Split(','), Fields(param));
            Assert.Null(param.ConnectionString(CurrentDatabase));

            // The single-string form takes the line as it is, returns true and yields the database
            // name.
            Assert.True(param.GetParams(Line, ExeName, "/bin"));
            Assert.Equal(Line.Split(','), Fields(param));
            Assert.Equal("ACME", param.DatabaseName(CurrentDatabase));
        }

        [Fact]
        public void ReferenceFileFillsPropertiesFromTheFirstDatabase()
        {
            ShoperParams param = new ShoperParams();
            string reference = ReferenceFile(MultiLine);
            param.GetParams(new[] { reference }, ExeName, "/bin");
            // Only the first part of each '#'-split field lands in the properties.
            Assert.Equal(new[] { "u1", "pw", "C01", "Acme Ltd", "ACME", "/data", "p0", "OPT", "SQLOLEDB", "VSPSQL2K",
                                 "db1", "sa", "/shared", "/in", "/out" }, Fields(param));
            Assert.True(param.GetParams(reference, ExeName, "/bin"));
            // The file is closed again: it can be opened with no sharing.
            new FileStream(reference.Substring("%^%REFERENCEFILE:".Length), FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
        }

        [Fact]
        public void ReferenceFileWithAWrongChecksumIsRefused()
        {
            ShoperParams param = new ShoperParams();
            param.GetParams(Line, ExeName, "/bin");
            // A checksum one off makes GetParams return false and keeps the fields of the earlier
            // call.
            Assert.False(param.GetParams(ReferenceFile(MultiLine, 1), ExeName, "/bin"));
            Assert.Equal(Line.Split(','), Fields(param));
        }

        [Fact]
        public void EachDatabaseHasItsNameAndConnectionString()
        {
            ShoperParams param = new ShoperParams();
            param.GetParams(new[] { ReferenceFile(MultiLine) }, ExeName, "/bin");
            Assert.Equal("ACME", param.DatabaseName(CurrentDatabase));
            // The first database gets a SQL Server string from server, name, user and password;
            // the second, whose provider is Jet, gets its path and name joined by a backslash and
            // a Jet password string. A third database has no parts, so both values are null.
            Assert.Equal("Data Source=db1;Initial Catalog=ACME;User ID =sa;Password =p0", param.ConnectionString(CurrentDatabase));
            Assert.Equal(@"/sec\SEC", param.DatabaseName(SecurityDatabase));
            Assert.Equal(@"Provider=Microsoft.Jet.OLEDB.4.0;Data Source=/sec\SEC;Jet OLEDB:Database Password=p1;",
                         param.ConnectionString(SecurityDatabase));
            Assert.Null(param.DatabaseName(SecondaryDatabase));
            Assert.Null(param.ConnectionString(SecondaryDatabase));
        }

        [Fact]
        public void EmptyLineIsLoggedThenFailsForWantOfFields()
        {
            ShoperParams param = new ShoperParams();
            // An empty line lacks the fields, yet the call is logged before it throws.
            Assert.Throws<IndexOutOfRangeException>(() => param.GetParams("", ExeName, "/bin"));
            Assert.Throws<IndexOutOfRangeException>(() => param.GetParams("", ExeName, "/bin"));
            string[] log = File.ReadAllLines("ProcessLog.log");
            Assert.Equal("", log[^2]);
            Assert.Matches(@"\d.* : $", log[^1]);
        }

        [Fact]
        public void TooFewFieldsOrATestingFileAreRefused()
        {
            ShoperParams param = new ShoperParams();
            Assert.Throws<IndexOutOfRangeException>(() => param.GetParams(new[] { "u1,pw,C01" }, ExeName, "/bin"));

            param.GetParams(Line, ExeName, "/bin");
            string path = Path.GetTempFileName();
            // Fifteen leading characters that are not a checksum make the file refused, and the
            // file is still closed afterwards.
            File.WriteAllText(path, "0/VATESTING    " + MultiLine + "\r\n");
            Assert.False(param.GetParams("%^%REFERENCEFILE:" + path, ExeName, "/bin"));
            new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
            Assert.Equal(Line.Split(','), Fields(param));
        }
    }
}
