/*
 * Parses startup parameters into connection and directory settings, and keeps a shared append-only
 * log. The parameters come either as a comma-separated command line or from a reference file named
 * in it. A caller passes the raw arguments to the GetParams overload that takes a string array. It
 * joins them, then either reads the reference file, checks its checksum and restores the parameter
 * text, or parses the text directly. The '#'-aware path fills per-database slots whose connection
 * strings ConnectionString and DatabaseName look up by enum; the plain path sets only the flat
 * fields. GetDBConnection builds a SQL Server connection from the flat first-database settings.
 */
using System;
using System.Linq;
using System.Text;

namespace ShoperParam
{
    /// <summary>
    /// Static log shared by the whole process; writes go through WriteLine, which serialises them
    /// on one lock and one stream.
    /// </summary>
    internal static class InfoLoger
    {
        /// <summary>
        /// Stays null until the first WriteLine call opens the file; AutoFlush is turned on then,
        /// so each line reaches disk as it is written.
        /// </summary>
        public static System.IO.StreamWriter LogFile;
        /// <summary>
        /// Needs at least one earlier WriteLine call, because LogFile is null before that and Close
        /// would throw NullReferenceException.
        /// </summary>
        public static void Close()
        {
            LogFile.Close();
        }

        static readonly object LogLock = new object();
        public static void WriteLine(string Message)
        {
            // Every call takes the lock, so the file is opened once. Only writes to an existing file
            // take a timestamp. The first call opens ProcessLog.log for append in the working
            // directory and writes its message without a timestamp.
            lock(LogLock)
            {
                // The short date and the long time are joined with no separator between them
                // before the " : " and the message.
                if(LogFile != null)
                    LogFile.WriteLine($"{DateTime.Now.ToShortDateString()}"
                        + $"{DateTime.Now.ToLongTimeString()} : {Message}");
                else
                {
                    LogFile = new System.IO.StreamWriter("ProcessLog.log",true);
                    LogFile.AutoFlush = true;
                    LogFile.WriteLine(Message);
                }
            }
        }
    }
    public class ShoperParams
    {
        private string _companyCode;
        private string _companyName;
        private string _databaseServerName;
        private string _databaseType;
        private string _databaseUserName;
        private string _dbname;
        private string _dbpassword;
        private string _dbpath;
        private string _inDirpath;
        private string _outDirpath;
        private string _pgmOption;
        private string _provider;
        private string _sharedDir;
        private string _userid;
        private string _userPassword;
        /// <summary>
        /// Sets the size of multiDBDtls, so the '#'-separated lists may name at most five
        /// databases.
        /// </summary>
        const int MultiDBMax = 5;
        /// <summary>
        /// Holds one database's settings; MuDConString is the string that ConnectionString returns
        /// for that slot.
        /// </summary>
        struct typMultiDbDtls
        {
            public String MuDBDbpath;
            public String MuDBDbname;
            public String MuDBDbPwd;
            public String MuDBDbType;
            public String MuDBProvider;
            public String MuDBServer;
            public String MuDBUsername;
            public long MuDVATrue;
            public long MuDVAFalse;
            public String MuDConString;
        }

        /// <summary>
        /// Slot 0 backs CurrentDatabase, slot 1 SecurityDatabase and slot 2 SecondaryDatabase;
        /// slots that parsing does not fill keep null strings.
        /// </summary>
        typMultiDbDtls[] multiDBDtls = new typMultiDbDtls[MultiDBMax];
        public static System.Data.SqlClient.SqlConnection SqlConn;

        /// <summary>
        /// Returns the stored string of the enum's slot, which is null if the '#' lists named fewer
        /// databases; any other value gives "".
        /// </summary>
        public String ConnectionString(shoperDatabaseType databaseType)
        {
            String returnValue;
            switch (databaseType)
            {
                case shoperDatabaseType.CurrentDatabase:
                    returnValue = multiDBDtls[0].MuDConString;
                    break;
                case shoperDatabaseType.SecurityDatabase:
                    returnValue = multiDBDtls[1].MuDConString;
                    break;
                case shoperDatabaseType.SecondaryDatabase:
                    returnValue = multiDBDtls[2].MuDConString;
                    break;
                default:
                    returnValue = "";
                    break;
            }
            return returnValue;
        }

        /// <summary>
        /// For non-VSPSQL2K types the name returned is the folder path joined to the file name by
        /// GetParams, not the bare name.
        /// </summary>
        public String DatabaseName(shoperDatabaseType databaseType)
        {
            String returnValue;

            switch (databaseType)
            {
                case shoperDatabaseType.CurrentDatabase:
                    returnValue = multiDBDtls[0].MuDBDbname;
                    break;
                case shoperDatabaseType.SecurityDatabase:
                    returnValue = multiDBDtls[1].MuDBDbname;
                    break;
                case shoperDatabaseType.SecondaryDatabase:
                    returnValue = multiDBDtls[2].MuDBDbname;
                    break;
                default:
                    returnValue = "";
                    break;
            }
            return returnValue;
        }

        /// <summary>
        /// Uses the flat first-database properties with SQL login. When SqlConn is null, each call
        /// opens and returns a new connection without storing it in SqlConn. Any exception is
        /// caught and the unopened or failed tempConnection is returned instead, so callers must
        /// check its State.
        /// </summary>
        public System.Data.SqlClient.SqlConnection GetDBConnection()
        {
            System.Data.SqlClient.SqlConnection tempConnection = new System.Data.SqlClient.SqlConnection();
            try
            {
                if (ShoperParams.SqlConn == null)
                {
                    System.Data.SqlClient.SqlConnectionStringBuilder sqlBuilder = new System.Data.SqlClient.SqlConnectionStringBuilder();
                    sqlBuilder.DataSource = this.DatabaseServerName;
                    sqlBuilder.InitialCatalog = this.Dbname;
                    sqlBuilder.IntegratedSecurity = false;
                    sqlBuilder.Password = this.Dbpassword;
                    sqlBuilder.UserID = this.DatabaseUserName;
                    tempConnection.ConnectionString = sqlBuilder.ConnectionString;
                    tempConnection.Open();
                    return tempConnection;
                }

                if (ShoperParams.SqlConn.State == System.Data.ConnectionState.Open)
                {
                    return ShoperParams.SqlConn;
                }
                else
                {
                    ShoperParams.SqlConn.Open();
                    return ShoperParams.SqlConn;
                }
            }
            catch (Exception)
            {
            }
            return tempConnection;
        }

        /// <summary>
        /// Expects 15 comma-separated fields and throws IndexOutOfRangeException with fewer. Fields
        /// 4, 5, 6, 8, 9, 10 and 11 may hold '#'-separated lists, one entry per database. The list
        /// lengths are driven by the database names.
        /// </summary>
        private void GetParams(String arg)
        {
            try
            {
                string[] words = arg.Split(',');

                int i = 0;
                // i++ reads index 0, then words[i] reads index 1, and each ++i moves on one place,
                // so the fields come from indexes 0 to 14 in order.
                _userid = words[i++];
                _userPassword = words[i];
                _companyCode = words[++i];
                _companyName = words[++i];
                _dbname = words[++i];
                var dbnames = _dbname.Split('#');
                _dbpath = words[++i];
                var dbPaths = _dbpath.Split('#');
                _dbpassword = words[++i];
                var dbpasswords = _dbpassword.Split('#');
                _pgmOption = words[++i];
                _provider = words[++i];
                var providers = _provider.Split('#');
                _databaseType = words[++i];
                var databaseTypes = _databaseType.Split('#');
                _databaseServerName = words[++i];
                var databaseServerNames = _databaseServerName.Split('#');
                _databaseUserName = words[++i];
                var databaseUserNames = _databaseUserName.Split('#');
                _sharedDir = words[++i];
                _inDirpath = words[++i];
                _outDirpath = words[++i];

                // Each '#' list must have at least as many entries as dbnames, and more than five
                // names overrun multiDBDtls. For dbname "A#B" and dbpath @"C:\d#E:\f", slots 0 and
                // 1 are filled.
                for (i = 0; i < dbnames.Length; i++)
                {
                    multiDBDtls[i].MuDBDbpath = dbPaths[i];
                    multiDBDtls[i].MuDBDbname = dbnames[i];
                    multiDBDtls[i].MuDBDbPwd = dbpasswords[i];
                    multiDBDtls[i].MuDBDbType = databaseTypes[i];
                    multiDBDtls[i].MuDBProvider = providers[i];
                    multiDBDtls[i].MuDBServer = databaseServerNames[i];
                    multiDBDtls[i].MuDBUsername = databaseUserNames[i];

                    if (multiDBDtls[i].MuDBDbType == "VSPSQL2K")
                    {
                        multiDBDtls[i].MuDVATrue = 1;
                        multiDBDtls[i].MuDVAFalse = 0;
                        multiDBDtls[i].MuDConString = "Provider=" + multiDBDtls[i].MuDBProvider + ";SERVER=" + multiDBDtls[i].MuDBServer + 
                                                      ";UID=" + multiDBDtls[i].MuDBUsername + ";PWD=" + multiDBDtls[i].MuDBDbPwd + ";DATABASE=" + 
                                                      multiDBDtls[i].MuDBDbname;
                        // This assignment replaces the one above, so VSPSQL2K slots keep a
                        // SqlClient-style string.
                        multiDBDtls[i].MuDConString = "Data Source=" + multiDBDtls[i].MuDBServer + ";Initial Catalog=" + multiDBDtls[i].MuDBDbname + ";User ID =" + multiDBDtls[i].MuDBUsername + ";Password =" + multiDBDtls[i].MuDBDbPwd;
                    } else {
                        multiDBDtls[i].MuDVATrue = 1;
                        multiDBDtls[i].MuDVAFalse = 0;
                        // Joins folder and file name: path @"C:\d" and name "A" give @"C:\d\A",
                        // which becomes the OLE DB Data Source.
                        multiDBDtls[i].MuDBDbname = multiDBDtls[i].MuDBDbpath + @"\" + multiDBDtls[i].MuDBDbname;
                        multiDBDtls[i].MuDConString = "Provider=" + multiDBDtls[i].MuDBProvider + ";Data Source=" +
                                                      multiDBDtls[i].MuDBDbname + ";Jet OLEDB:Database Password=" +
                                                      multiDBDtls[i].MuDBDbPwd + ";";
                    }
                }
                // Replaces the raw '#' lists in the flat fields with slot 0's values, so the
                // properties and GetDBConnection describe only the first database.
                _dbname = multiDBDtls[0].MuDBDbname;
                _dbpath = multiDBDtls[0].MuDBDbpath;
                _dbpassword = multiDBDtls[0].MuDBDbPwd;
                _provider = multiDBDtls[0].MuDBProvider;
                _databaseType = multiDBDtls[0].MuDBDbType;
                _databaseServerName = multiDBDtls[0].MuDBServer;
                _databaseUserName = multiDBDtls[0].MuDBUsername;
            }
            catch (Exception)
            {

                throw;
            }
        }

        /// <summary>
        /// Arguments that contain the reference marker go to the file-reading overload, whose bool
        /// result is dropped here. Otherwise PrepareParameters parses them, which fills no database
        /// slots.
        /// </summary>
        public void GetParams(string[] strParam, string exeName, string exePath)
        {

            try
            {
                String arg = prepareCommandLine(strParams: strParam);
                if (arg.Contains("%^%REFERENCEFILE"))
                {
                    GetParams(arg, exeName, exePath);
                }
                else
                {
                    PrepareParameters(arg);
                }
                return;

            }
            catch (Exception)
            {

                throw;
            }

        }

        /// <summary>
        /// Returns false when the file starts with the testing flag or fails its checksum; the
        /// parameters are then left unset.
        /// </summary>
        public bool GetParams(string arg, string exeName, string exePath)
        {
            bool refFlag = false;
            if (string.IsNullOrEmpty(arg))
            {
                InfoLoger.WriteLine(arg);
                if (arg.Contains("%^%REFERENCEFILE"))
                {
                    refFlag = true;
                }
            }
            else if (arg.Contains("%^%REFERENCEFILE"))
            {
                refFlag = true;
            }

            if (refFlag)
            {
                // The file path is everything after "%^%REFERENCEFILE:" up to the end of arg.
                int inx = arg.IndexOf("%^%REFERENCEFILE:");
                inx += "%^%REFERENCEFILE:".Length;

                // exeName must be at least eight characters long, or Substring throws
                // ArgumentOutOfRangeException.
                exeName = exeName.Substring(2, 6);
                string refFilePath = exePath + @"\TR" + exeName + @".TMP";
                refFilePath = arg.Substring(inx);

                System.IO.StreamReader str = new System.IO.StreamReader(refFilePath);
                string testStr = str.ReadToEnd();
                long chksum = 0L;
                // Compares characters 1 to 10, skipping the first character; the file needs at
                // least eleven characters or Substring throws.
                if (testStr.Substring(1, 10) == "/VATESTING")
                {
                    testStr.Substring(11);
                    str.Close();
                    return false; // VATESTING FLAG
                }
                else
                {
                    System.Text.StringBuilder param = new System.Text.StringBuilder();
                    // Uses the file's byte length minus 2, so the last two bytes are left out of
                    // both the decoding and the checksum.
                    int strlen = (int)str.BaseStream.Length - 2;
                    str.Close();
                    System.IO.FileStream str1 = new System.IO.FileStream(refFilePath, System.IO.FileMode.Open);
                    // The first 15 characters must hold a decimal number, possibly padded with
                    // spaces, or Convert throws FormatException.
                    long WS_DECRYPT_CHKSUM = Convert.ToInt64(testStr.Substring(0, 15).Trim());


                    byte[] lbuf = new byte[strlen];
                    str1.Read(lbuf, 0, strlen);
                    str1.Close();

                    // Each byte from index 15 on becomes a character 12 lower and adds byte times
                    // (index − 14) to the checksum. For example, bytes 78 and 79 at indexes 15 and
                    // 16 give "BC" and a checksum of 78×1 + 79×2 = 236.
                    for (int ctr = 15; ctr < strlen; ctr++)
                    {
                        param.Append((char)(byte)(lbuf[ctr] - 12));

                        chksum = chksum + ((long)lbuf[ctr] * (ctr - 14));
                    }
                    if (WS_DECRYPT_CHKSUM != chksum)
                    {
                        return false;
                    }
                    else
                    {
                        GetParams(param.ToString());
                        return true;
                    }
                }
            }
            else
            {
                GetParams(arg);
                return true;
            }


        }

        /// <summary>
        /// Joins several arguments with a leading space before each one, so {"a","b"} gives " a b".
        /// That space ends up in the first comma field. A single argument is used unchanged, and
        /// none gives "".
        /// </summary>
        string prepareCommandLine(string[] strParams)
        {
            string arg = "";
            try
            {
                if (strParams.Length > 1)
                {
                    foreach (string param in strParams)
                    {
                        arg = arg + " " + param;
                    }
                }
                else if (strParams.Length == 1)
                {
                    arg = strParams[0];
                }
                return arg;

            }
            catch (Exception)
            {

                throw;
            }

        }

        /// <summary>
        /// Uses the same 15-field comma layout as the private GetParams but stores each field as
        /// is. No '#' split is done and multiDBDtls is not filled, so ConnectionString returns null
        /// for the three database values after this path.
        /// </summary>
        private void PrepareParameters(string param)
        {
            char[] FieldDelimiter = new char[] { ',' };
            string[] words = param.Split(FieldDelimiter);

            {
                int i = 0;
                _userid = words[i++];
                _userPassword = words[i];
                _companyCode = words[++i];
                _companyName = words[++i];
                _dbname = words[++i];
                _dbpath = words[++i];
                _dbpassword = words[++i];
                _pgmOption = words[++i];
                _provider = words[++i];
                _databaseType = words[++i];
                _databaseServerName = words[++i];
                _databaseUserName = words[++i];
                _sharedDir = words[++i];
                _inDirpath = words[++i];
                _outDirpath = words[++i];
            }


        }

        /// <summary>
        /// These read-only properties return what the last GetParams or PrepareParameters call
        /// stored; they are null before either runs.
        /// </summary>
        public string CompanyCode
        {
            get
            {
                return this._companyCode;
            }
        }


        public string CompanyName
        {
            get
            {
                return this._companyName;
            }
        }

        public string DatabaseServerName
        {
            get
            {
                return this._databaseServerName;
            }
        }

        public string DatabaseType
        {
            get
            {
                return this._databaseType;
            }
        }

        public string DatabaseUserName
        {
            get
            {
                return this._databaseUserName;
            }
        }

        /// <summary>
        /// After '#' parsing of a non-VSPSQL2K database, this holds slot 0's folder-joined path
        /// rather than the bare name.
        /// </summary>
        public string Dbname
        {
            get
            {
                return this._dbname;
            }
        }

        public string Dbpassword
        {
            get
            {
                return this._dbpassword;
            }
        }

        public string Dbpath
        {
            get
            {
                return this._dbpath;
            }
        }

        public string InDirpath
        {
            get
            {
                return this._inDirpath;
            }
        }

        public string OutDirpath
        {
            get
            {
                return this._outDirpath;
            }
        }

        public string PgmOption
        {
            get
            {
                return this._pgmOption;
            }
        }

        public string Provider
        {
            get
            {
                return this._provider;
            }
        }

        public string SharedDir
        {
            get
            {
                return this._sharedDir;
            }
        }

        public string Userid
        {
            get
            {
                return this._userid;
            }
        }

        public string UserPassword
        {
            get
            {
                return this._userPassword;
            }
        }

        /// <summary>
        /// The order of the members matches slot indexes 0, 1 and 2 in multiDBDtls.
        /// </summary>
        public enum shoperDatabaseType
        {
            CurrentDatabase,
            SecurityDatabase,
            SecondaryDatabase
        }
    }
}
