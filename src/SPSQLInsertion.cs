/*
 * Moves SharePoint classification results from cache files on disk into SQL Server. The
 * constructor prepares folders and the failed-row DataTable, then starts a BackgroundWorker that
 * polls each profile folder under the SPCache directory. For each profile it loads the database
 * settings into the shared m_DBInfo, queues the Success folder's .spcs files and turns each into
 * upsert statements for tblSharePointSensitiveData, and loads the Failed folder's files into
 * m_SPFailedDataTable for bulk copy into tblSPErrorInfo. Rows that can't be uploaded are written
 * back to disk by DumpFailedData for a later pass. The loop runs until StopSQLInsertion clears
 * m_bIsThreadRunning, and the worker restarts itself whenever it finishes while that flag is still
 * set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Serialization;

namespace SharePointClassifier
{
    /// <summary>
    /// Owns one background worker and all the state it shares. The worker is started at the end of
    /// the constructor, so creating an instance begins processing straight away.
    /// </summary>
    public class SPSQLInsertion
    {
        #region Member Variables
        /// <summary>
        /// Runs the polling loop. RunWorkerCompleted starts it again, so it keeps going until
        /// m_bIsThreadRunning is false or the run is cancelled.
        /// </summary>
        private BackgroundWorker _bgWorkerInsertToSql;
        /// <summary>
        /// Cleared only by StopSQLInsertion. Every loop and drain checks it, so stopping takes
        /// effect at the next check rather than in the middle of an item.
        /// </summary>
        private bool m_bIsThreadRunning = true;
        /// <summary>
        /// Set true only when MakeSQLConnection succeeds in the single-database loop. The
        /// constructor tests it while it still holds its initial false, so the constructor's table
        /// checks don't run.
        /// </summary>
        private bool m_bIsCentralSQLRunning = false;
        /// <summary>
        /// Set by CheckTableExistance from the constructor, the single-database loop or
        /// CreateDestinationDB. The single-database loop only uploads to a table whose flag is
        /// true.
        /// </summary>
        private bool m_bIsSPSuccessTableExist = false;
        private bool m_bIsSPFailedTableExist = false;
        DataTable m_SPSuccessDataTable = new DataTable();
        /// <summary>
        /// Shared buffer of error rows waiting for bulk copy. The failed-dump readers fill it, and
        /// the bulk inserts or DumpFailedData empty it, all under Locker_Failed. Its column order
        /// must stay in step with tblSPErrorInfo.
        /// </summary>
        DataTable m_SPFailedDataTable = new DataTable();
        /// <summary>
        /// Folder of the executing assembly. Profile XML, dbinfo.dat, SharePointProfileinfo.dat and
        /// the SPCache tree are all located from it, and the worker may append \DDCModule to it or
        /// reset it.
        /// </summary>
        string m_DllFolderPath = "";
        /// <summary>
        /// Connection used for the table checks of the single-database loop. MakeSQLConnection
        /// replaces it through its ref parameter.
        /// </summary>
        SqlConnection m_ObjSqlConnection = new SqlConnection();
        string m_ComponentName = "";
        /// <summary>
        /// Guards m_SPFailedDataTable. Monitor locks are reentrant, so the lock DumpFailedData
        /// takes doesn't block a thread that already holds it.
        /// </summary>
        readonly object Locker_Failed = new object();
        /// <summary>
        /// Success folder of the last profile handled. ReadSuccessDumpSPData reads from it.
        /// </summary>
        string m_SPSuccessFilePath = "";
        /// <summary>
        /// Target folder for DumpFailedData. It must point at the current profile's Failed folder
        /// before an upload can fail, so failed rows go back to the right profile.
        /// </summary>
        string m_SPFailedFilePath = "";
        /// <summary>
        /// Success folder paths gathered by GetProfileFileList, one per profile line.
        /// </summary>
        public List<string> SPSuccessFilePathList = new List<string>();
        /// <summary>
        /// Profile name mapped to its Success folder. Dictionary.Add means a repeated profile name
        /// throws inside GetProfileFileList.
        /// </summary>
        public Dictionary<string, string> map_SPSuccessFilePathList = new Dictionary<string, string>();
        /// <summary>
        /// Profile name mapped to its Failed folder. ReadFailedDumpSPData_forMultipleDB walks these
        /// entries.
        /// </summary>
        public Dictionary<string, string> map_SPFailedFilePathList = new Dictionary<string, string>();
        /// <summary>
        /// File pattern for residue dumps. The constructor sets it to *.txt, and the worker appends
        /// \DDCModule to m_DllFolderPath only when it is *.spcs.
        /// </summary>
        string m_Extension = "";
        /// <summary>
        /// Connection settings for the database currently being written. Each profile's settings
        /// overwrite it in place, so every upload uses whichever profile was read last.
        /// </summary>
        private DataAccessLayer.DatabaseInfo m_DBInfo = new DataAccessLayer.DatabaseInfo();
        /// <summary>
        /// Database name last written to the log, so the server and database are logged once per
        /// change rather than once per file.
        /// </summary>
        private string m_OldDBName = "";
        /// <summary>
        /// Write time of dbinfo.dat, taken in the constructor. bIsFileUpdate compares against it
        /// and updates it, which lets a drain break out when that file changes.
        /// </summary>
        DateTime m_FileLastUpdateTime = new DateTime();
        /// <summary>
        /// Folder that contains the entry executable. A backslash is appended to the exe path,
        /// GetParent of a path ending in a separator gives that path itself, and Parent steps up
        /// once. For C:\App\bin\app.exe the result is C:\App\bin. Logs, AddSPDBLog and dumpquery
        /// are looked up under it.
        /// </summary>
        public static string ExecutionPath
        {
            get
            {
                // GetEntryAssembly is null when the process has no managed entry point, and this
                // getter then throws.
                var path = Assembly.GetEntryAssembly().Location;
                string exeDir = path.TrimEnd('\\');

                DirectoryInfo directory = Directory.GetParent(exeDir.EndsWith("\\") ? exeDir : exeDir + "\\");
                string sParentDir = directory.Parent.FullName;

                return sParentDir;
            }
        }
        /// <summary>
        /// Built from ExecutionPath while fields initialize, before the constructor body runs.
        /// </summary>
        private string m_LogFolderpath = ExecutionPath + "\\Logs";
        /// <summary>
        /// Folder of per-profile XML files. The worker sets it to m_DllFolderPath\Profiles.
        /// </summary>
        string m_ProfilePath = "";
        /// <summary>
        /// Root of the SPCache tree. Each subfolder is one profile, with Success and Failed folders
        /// beneath it.
        /// </summary>
        string m_ClassifiedDataPath = "";
        /// <summary>
        /// Read in the constructor to choose m_ClassifiedDataPath.
        /// </summary>
        XMLManager.Profile m_ObjProfile { get; set; }

        #region Async Queries
        public bool bContinueSQlLooping = true;
        string m_ProfileName = "";
        /// <summary>
        /// Queue of residue file paths for the single-database path. Enqueue and Dequeue are done
        /// under lock on Value.
        /// </summary>
        Lazy<WaitingQueue<string>> _insertQueryWaitingList;
        int m_ProfileID = 0;

        readonly object Locker_SQLSharePoint = new object();

        /// <summary>
        /// Incremented by each folder scan and wrapped back to 0 once it passes 30.
        /// </summary>
        int iEnumerateResidueDumpsCount = 0;
        public int iLoopSQLCount;
        #endregion

        /// <summary>
        /// Profile names read from SharePointProfileinfo.dat, one per line, rebuilt by each
        /// GetProfileFileList call.
        /// </summary>
        public List<string> SPProfileNameList = new List<string>();

        #endregion
        /// <summary>
        /// Order matters here. The log folder exists before the first WriteErrorLog, and the failed
        /// table has its columns before the worker starts. The dbinfo.dat time is recorded before
        /// RunWorkerAsync, which comes last so the worker starts on initialized state. Any
        /// exception is logged and swallowed, so an instance can exist whose worker never started.
        /// </summary>
        public SPSQLInsertion()
        {
            try
            {
                m_DllFolderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (string.IsNullOrEmpty(m_LogFolderpath))
                {
                    m_LogFolderpath = m_DllFolderPath.TrimEnd('\\') + "\\Logs";
                }
                if (!Directory.Exists(m_LogFolderpath))
                {
                    Directory.CreateDirectory(m_LogFolderpath);
                }
                // WriteErrorLog writes only when an AddSPDBLog folder exists under ExecutionPath,
                // so this and every later log line are silent by default.
                WriteErrorLog("Hello!");
                _bgWorkerInsertToSql = new BackgroundWorker();
                _bgWorkerInsertToSql.WorkerReportsProgress = true;
                _bgWorkerInsertToSql.WorkerSupportsCancellation = true;
                // The multi-database loop is the handler attached to the worker.
                _bgWorkerInsertToSql.DoWork += new DoWorkEventHandler(bgWorkerSqlHelper_DoWork_ForMultipleDB);
                _bgWorkerInsertToSql.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_bgWorkerInsertToSql_RunWorkerCompleted);
                m_Extension = "*.txt";
                // Lazy with no factory creates each queue through its parameterless constructor on
                // first access to Value.
                _insertSPQueryWaitingList = new Lazy<WaitingQueue<SP_fileInfo>>();
                _insertQueryWaitingList = new Lazy<WaitingQueue<string>>();
                // Called once. A second call would throw on the duplicate Id column, which the
                // method catches and logs.
                CreateColumnInSPFailedDataTable();
                if (string.IsNullOrEmpty(m_ClassifiedDataPath))
                {
                    // Nothing has assigned m_ObjProfile at this point in construction, so the root
                    // SPCache folder, ending in a backslash, is used.
                    if (m_ObjProfile == null)
                    {
                        m_ClassifiedDataPath = m_DllFolderPath.TrimEnd('\\') + "\\DDCModule\\SPCache\\";
                    }
                    else
                    {
                        m_ClassifiedDataPath = m_DllFolderPath.TrimEnd('\\') + "\\DDCModule\\SPCache\\" + m_ObjProfile.Name;
                    }
                }

                if (!Directory.Exists(m_ClassifiedDataPath))
                {
                    Directory.CreateDirectory(m_ClassifiedDataPath);
                }
                // Creates Success and Failed folders per listed profile and fills the path maps.
                // It sleeps a second for each profile folder without residue files, so
                // construction can take that long.
                GetProfileFileList();
                if (m_bIsCentralSQLRunning)
                {
                    m_bIsSPSuccessTableExist = CheckTableExistance(m_ObjSqlConnection, "tblSharePointSensitiveData");
                    m_bIsSPFailedTableExist = CheckTableExistance(m_ObjSqlConnection, "tblSPErrorInfo");
                }
                // Baseline for bIsFileUpdate. FileInfo.LastWriteTime doesn't throw for a missing
                // file; it returns a fixed early time.
                m_FileLastUpdateTime = new FileInfo(m_DllFolderPath + @"\dbinfo.dat").LastWriteTime;
                _bgWorkerInsertToSql.RunWorkerAsync();
                WriteErrorLog("SP Component Intialize : ");
            }
            catch (Exception ex)
            {
                WriteErrorLog("Function Name : SQLInsertion , Error :" + ex.Message);
            }
        }
        /// <summary>
        /// Reports whether SharePointProfileinfo.dat's write time differs from
        /// m_FileLastUpdateTime, which holds dbinfo.dat's time. Unlike bIsFileUpdate it doesn't
        /// store the new time, so the same difference is reported on every call. Errors are logged
        /// and give false.
        /// </summary>
        private bool checkProfileFileUpdate()
        {
            bool bIsFileUpdate = false;
            try
            {
                FileInfo objFileInfo = new FileInfo(m_DllFolderPath + "\\SharePointProfileinfo.dat");
                if (m_FileLastUpdateTime != objFileInfo.LastWriteTime)
                {
                    bIsFileUpdate = true;
                }

            }
            catch (Exception ex)
            {
                WriteErrorLog("Function Name : checkProfileFileUpdate , Error :" + ex.Message);
            }
            return bIsFileUpdate;
        }
        /// <summary>
        /// Rebuilds the profile name list and both path maps. First each profile folder under
        /// SPCache is scanned for residue files. Then profile names are read one per line, from the
        /// given file or SharePointProfileinfo.dat, and Success and Failed folders are created for
        /// each. One exception ends the whole method, so a duplicate name leaves every later name
        /// unmapped, though folders already created are kept.
        /// </summary>
        public void GetProfileFileList(string ProfileFileInfoPath = "")
        {
            SPProfileNameList = new List<string>();

            map_SPSuccessFilePathList = new Dictionary<string, string>();
            map_SPFailedFilePathList = new Dictionary<string, string>();

            try
            {
                // Throws if m_ClassifiedDataPath doesn't exist. The constructor creates it before
                // calling here.
                string[] profileFolders = Directory.GetDirectories(m_ClassifiedDataPath);

                for (int i = 0; i < profileFolders.Count(); i++)
                {
                    EnumerateResidueDumps(profileFolders[i]);
                }

                if (ProfileFileInfoPath == "")
                {
                    ProfileFileInfoPath = m_DllFolderPath + "\\SharePointProfileinfo.dat";
                }

                // Read with the platform default encoding, so names must be stored in that
                // encoding.
                string[] dat = File.ReadAllLines(ProfileFileInfoPath, Encoding.Default);

                for (int i = 0; i < dat.Length; i++)
                {
                    SPProfileNameList.Add(dat[i]);
                }
                WriteErrorLog("SharePoint Profile Count" + SPProfileNameList.Count.ToString());

                foreach (string ProfileName in SPProfileNameList)
                {
                    // Built from m_DllFolderPath rather than m_ClassifiedDataPath, and ending in a
                    // backslash.
                    m_SPSuccessFilePath = m_DllFolderPath.TrimEnd('\\') + "\\DDCModule\\SPCache\\" + ProfileName + "\\Success\\";
                    
                    if (!Directory.Exists(m_SPSuccessFilePath))
                    {
                        Directory.CreateDirectory(m_SPSuccessFilePath);
                    }
                    m_SPFailedFilePath = m_DllFolderPath.TrimEnd('\\') + "\\DDCModule\\SPCache\\" + ProfileName + "\\Failed\\";
                    
                    if (!Directory.Exists(m_SPFailedFilePath))
                    {
                        Directory.CreateDirectory(m_SPFailedFilePath);
                    }
                 
                    // Add throws on a name seen earlier, and the catch below then skips the
                    // remaining names.
                    map_SPSuccessFilePathList.Add(ProfileName, m_SPSuccessFilePath);
                    map_SPFailedFilePathList.Add(ProfileName, m_SPFailedFilePath);
                    SPSuccessFilePathList.Add(m_SPSuccessFilePath);                    
                }
            }
            catch (Exception ex)
            {
                WriteErrorLog("Function Name : GetProfileFileList , Error :" + ex.Message);
            }
        }
        /// <summary>
        /// Queue of Success files paired with their profile name for the multi-database path. Reads
        /// and writes are made under lock on Value.
        /// </summary>
        Lazy<WaitingQueue<SP_fileInfo>> _insertSPQueryWaitingList;
        #region Async For Method for multiple DB
        /// <summary>
        /// Scratch record. The success reader sets its profile name and path before each Enqueue,
        /// and the drain overwrites it with each Dequeue. The drain starts only when its
        /// strfilepath is not empty.
        /// </summary>
        public SP_fileInfo ObjSP_fileInfo;
        /// <summary>
        /// Polls every profile folder under SPCache about once a second. A folder with a matching
        /// Profiles\&lt;folder&gt;.xml gets its database settings loaded, its Success files queued
        /// and uploaded, then its Failed files loaded. A folder without one only triggers a reread
        /// of dbinfo.dat. An exception ends the loop and is logged, and RunWorkerCompleted then
        /// restarts the worker.
        /// </summary>
        private void bgWorkerSqlHelper_DoWork_ForMultipleDB(object sender, DoWorkEventArgs e)
        {
            try
            {
                WriteErrorLog("Enter in  : bgWorkerSqlHelper_DoWork_ForMultipleDB ");
                while (m_bIsThreadRunning)
                {
                    // Listed again on every pass, so profile folders added while running are
                    // picked up.
                    string[] profileFolders = Directory.GetDirectories(m_ClassifiedDataPath);
                    for (int i = 0; i < profileFolders.Count(); i++)
                    {
                        // Queues *.txt files in the profile folder itself into
                        // _insertQueryWaitingList, and waits a second when there are none.
                        EnumerateResidueDumps(profileFolders[i]);

                        // While no server is known, the profile folder is derived from the
                        // assembly location.
                        if (m_DBInfo == null || m_DBInfo.ServerName == null)
                        {
                            if (string.IsNullOrEmpty(m_DllFolderPath))
                            {
                                m_DllFolderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                            }
                            if (m_Extension == "*.spcs" && !m_DllFolderPath.EndsWith("\\DDCModule"))
                            {
                                m_DllFolderPath += "\\DDCModule";
                            }
                            m_ProfilePath = m_DllFolderPath + @"\Profiles";
                        }
                        DirectoryInfo dirInfo = new DirectoryInfo(profileFolders[i]);

                        // If the block above was skipped and m_ProfilePath is still empty or
                        // points elsewhere, it is reset from the assembly folder.
                        if (!m_ProfilePath.EndsWith("Profiles"))
                        {
                            m_DllFolderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                            m_ProfilePath = m_DllFolderPath + @"\Profiles";
                        }

                        // The profile is matched by folder name: SPCache\Sales pairs with
                        // Profiles\Sales.xml.
                        string strProfilePath = m_ProfilePath + @"\" + dirInfo.Name + ".xml";
                        XMLManager.Profile Obj_Profile = null;

                        if (File.Exists(strProfilePath))
                        {
                            Obj_Profile = (XMLManager.Profile)XMLManager.XMLParser.ParseXML(strProfilePath, typeof(XMLManager.Profile));
                        }

                        // Without a profile file, this folder's data isn't uploaded on this pass
                        // and its files stay for a later pass.
                        if (Obj_Profile == null)
                        {
                            ReadDBInfo();
                        }
                        else
                        {
                            // Loads by Obj_Profile.Name, which reads Profiles\<Name>.xml. The Name
                            // inside the XML must therefore equal the file name for the same
                            // settings to be used.
                            ReadDBInfo_forMultipleDB(Obj_Profile.Name);
                            ReadSuccessDumpSPData_forMultipleDB(dirInfo);
                            // Skips the drain when this folder queued nothing and nothing is left
                            // over from earlier passes.
                            if (_insertSPQueryWaitingList.Value.Count > 0)
                            {
                                InsertSuccessSPDataToSQL_forMultipleDB();
                            }
                            // Failed files are handled after the same profile's Success files,
                            // while m_DBInfo still holds that profile's settings.
                            ReadFailedDumpSPData_forMM(dirInfo);
                        }
                    }
                    WriteErrorLog(" waiting 1 min ok!!");
                    // One-second pause between passes over all folders.
                    Thread.Sleep(1000);
                }
            }
            catch (Exception ex)
            {
                WriteErrorLog("Function Name : bgWorkerSqlHelper_DoWork , Error :" + ex.Message);
            }
        }
        /// <summary>
        /// Queues the full path of every file matching m_Extension in the given folder, ordered by
        /// creation day of year, then time of day. The year isn't part of the key, so a file made
        /// on day 2 sorts ahead of one from day 360 whatever year each came from. Sleeps one second
        /// when the folder has none. Missing folders are skipped, and every exception is swallowed
        /// without a log line.
        /// </summary>
        private void EnumerateResidueDumps(string ClassifiedDataPath)
        {
            try
            {
                iEnumerateResidueDumpsCount++;

                if (Directory.Exists(ClassifiedDataPath))
                {
                    DirectoryInfo directoryInfo = new DirectoryInfo(ClassifiedDataPath);
                    FileInfo[] fileInfo = directoryInfo.GetFiles(m_Extension);
                    var fileList = fileInfo.OrderBy(file => file.CreationTime.DayOfYear).ThenBy(file => file.CreationTime.TimeOfDay).ToList();
                    foreach (FileInfo objfile in fileList)
                    {
                        // Each path is added under its own lock, so another thread can dequeue
                        // between adds.
                        lock (_insertQueryWaitingList.Value)
                        {
                            _insertQueryWaitingList.Value.Enqueue(objfile.FullName);
                        }
                    }
                    if (fileList.Count() == 0)
                    {
                        Thread.Sleep(1000);
                    }
                    if (iEnumerateResidueDumpsCount > 30)
                    {
                        iEnumerateResidueDumpsCount = 0;
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Loads Profiles\&lt;name&gt;.xml, or the given path, and splits its DBConnectionString
        /// fragment with GetDBInfo. It then writes the server, authentication and database into the
        /// shared m_DBInfo. Parse errors, such as a missing file, are logged and leave m_DBInfo
        /// unchanged.
        /// </summary>
        private bool ReadDBInfo_forMultipleDB(string strProfileName = "", string DataBaseInfoPath = "")
        {
            bool Return = false;
            try
            {
                if (DataBaseInfoPath == "")
                {
                    DataBaseInfoPath = m_DllFolderPath + @"\Profiles\" + strProfileName + ".xml";
                }

                XMLManager.Profile ObjNewProfile = (XMLManager.Profile)XMLManager.XMLParser.ParseXML(DataBaseInfoPath, typeof(XMLManager.Profile));

                // A profile with no connection string leaves m_DBInfo as it was, so the next
                // upload goes to the previously loaded database.
                if (!string.IsNullOrEmpty(ObjNewProfile.DBConnectionString))
                {
                    //Read the DB Info
                    DBConnectionString ObjDBConnection = GetDBInfo(ObjNewProfile.DBConnectionString);

                    // Fields are set on the existing object. With Windows authentication an
                    // earlier user name and password remain on it, but every connection builder
                    // here ignores them when WindowsAuthentication is true.
                    m_DBInfo.ServerName = ObjDBConnection.ServerName;
                    m_DBInfo.WindowsAuthentication = true;
                    // Authentication 0 means SQL login; any other number means Windows
                    // authentication.
                    if (ObjDBConnection.Authentication == 0)
                    {
                        m_DBInfo.WindowsAuthentication = false;
                        m_DBInfo.UserName = ObjDBConnection.UserName;
                        m_DBInfo.Password = SysazoEncryption.DecryptString(ObjDBConnection.Password); ;
                    }
                    m_DBInfo.DatabaseName = ObjDBConnection.DBName;
                }
            }
            catch (Exception ex)
            {
                WriteErrorLog("Function Name : ReadDBInfo_forMultipleDB , Error :" + ex.Message);
            }
            return Return;
        }

        /// <summary>
        /// Reads five tags by plain text search rather than an XML parser. Fields are filled in
        /// order, so a non-integer Authentication makes int.Parse throw after the other four are
        /// set; this includes a missing tag, for which GetXMTag gives an empty string. The error is
        /// logged and Authentication keeps its default.
        /// </summary>
        public DBConnectionString GetDBInfo(string DBConnectionString)
        {
            DBConnectionString ObjDBConnection = new DBConnectionString();
            try
            {
                ObjDBConnection.ServerName = GetXMTag("<ServerName>", DBConnectionString, "</ServerName>");
                ObjDBConnection.DBName = GetXMTag("<DBName>", DBConnectionString, "</DBName>");
                ObjDBConnection.UserName = GetXMTag("<UserName>", DBConnectionString, "</UserName>");
                ObjDBConnection.Password = GetXMTag("<Password>", DBConnectionString, "</Password>");
                ObjDBConnection.Authentication = int.Parse(GetXMTag("<Authentication>", DBConnectionString, "</Authentication>"));
            }
            catch (Exception ex)
            {
                WriteErrorLog("Function Name : GetDBInfo , Error :" + ex.Message);
            }
            return ObjDBConnection;
        }

        /// <summary>
        /// Returns the text between the first startTag and the last endTag. For
        /// "&lt;DBName&gt;Sales&lt;/DBName&gt;" the start index is 0 + 8 = 8 and the end index is
        /// 13, so Substring(8, 5) gives "Sales". A repeated tag returns everything from the first
        /// opening to the last closing. An end before the start makes Substring throw, and the
        /// result is then empty.
        /// </summary>
        public string GetXMTag(string startTag, string xmlString, string endTag)
        {
            string value = string.Empty;
            try
            {
                var startIndex = xmlString.IndexOf(startTag) + startTag.Length;
                var endIndex = xmlString.LastIndexOf(endTag);
                value = xmlString.Substring(startIndex, endIndex - startIndex);

            }
            catch (Exception ex)
            {
            }
            return value;
        }
        /// <summary>
        /// Queues every .spcs file in the profile's Success folder, earliest creation day first.
        /// Paths still queued from a drain that broke early are queued again, so a path can appear
        /// twice. The second time, GetQuery finds the file deleted and returns null.
        /// </summary>
        private void ReadSuccessDumpSPData_forMultipleDB(DirectoryInfo spInfo)
        {
            try
            {
                var SuccessFilePath = spInfo.FullName + "\\Success\\";

                var ProfileName = spInfo.Name;


                string strExtention = "*.spcs";
                iEnumerateResidueDumpsCount++;

                // The folder name, not the Name in the profile XML, becomes the profile name the
                // drain uses to load database settings.
                ObjSP_fileInfo.strprofilename = ProfileName;

                WriteErrorLog("ReadSuccessDumpSPData folder path: " + SuccessFilePath);
                if (Directory.Exists(SuccessFilePath))
                {
                    DirectoryInfo directoryInfo = new DirectoryInfo(SuccessFilePath);
                    FileInfo[] fileInfo = directoryInfo.GetFiles(strExtention);
                    var fileList = fileInfo.OrderBy(file => file.CreationTime.DayOfYear).ThenBy(file => file.CreationTime.TimeOfDay).ToList();
                    WriteErrorLog("Files in Queue : " + fileList.Count().ToString());
                    foreach (FileInfo objfile in fileList)
                    {
                        lock (_insertSPQueryWaitingList.Value)
                        {
                            // The scratch record's path is set and enqueued under the same lock.
                            ObjSP_fileInfo.strfilepath = objfile.FullName;
                            _insertSPQueryWaitingList.Value.Enqueue(ObjSP_fileInfo);
                        }
                    }
                    if (iEnumerateResidueDumpsCount > 30)
                    {
                        iEnumerateResidueDumpsCount = 0;
                    }
                }
            }
            catch (Exception ex)
            {
                WriteErrorLog("Function Name : ReadSuccessDumpSPData , Error :" + ex.Message);
            }
        }
        /// <summary>
        /// Drains the queue one file at a time. For each file it reloads the owning profile's
        /// settings, makes sure the database and tables exist, and opens a new connection. GetQuery
        /// then executes the file's statements in batches and returns the rest, which is run next.
        /// After that the SharePoint server is recorded in SharePointServerDetails, and the file is
        /// deleted only if neither step threw. The drain stops early when m_bIsThreadRunning is
        /// cleared or, on every 21st file, when dbinfo.dat has changed.
        /// </summary>
        private void InsertSuccessSPDataToSQL_forMultipleDB()
        {
            try
            {
                if (!string.IsNullOrEmpty(ObjSP_fileInfo.strfilepath))
                {
                    WriteErrorLog("InsertSuccessSPDataToSQL");
                    string cacheFilePath = string.Empty;
                    string Profilename = string.Empty;
                    int SqlcommandExecutionCount = 0;
                    string strcountSql = string.Empty;

                    WriteErrorLog("insertQueryWaitingList : " + _insertSPQueryWaitingList.Value.Count().ToString());


                    while (_insertSPQueryWaitingList.Value.Count > 0)
                    {
                        SqlcommandExecutionCount++;
                        strcountSql = SqlcommandExecutionCount.ToString();
                        WriteErrorLog(strcountSql);
                        if (!m_bIsThreadRunning)
                            break;
                        // The counter reaches 21 on the 21st file, is reset, and dbinfo.dat is
                        // checked, so checks happen at files 21, 42, 63 and so on. Items still
                        // queued after a break stay for the next drain.
                        if (SqlcommandExecutionCount > 20)
                        {
                            SqlcommandExecutionCount = 0;
                            //To check for Dll path changed or not
                            if (bIsFileUpdate())
                            {
                                break;
                            }
                        }

                        lock (_insertSPQueryWaitingList.Value)
                        {
                            // Dequeued under lock into the scratch record, so the path and profile
                            // name come from the same entry.
                            ObjSP_fileInfo = _insertSPQueryWaitingList.Value.Dequeue();
                            cacheFilePath = ObjSP_fileInfo.strfilepath;
                            Profilename = ObjSP_fileInfo.strprofilename;
                        }

                        // Each file can belong to a different profile, so settings are reloaded
                        // per file. CreateDestinationDB then runs its existence checks for every
                        // file too.
                        ReadDBInfo_forMultipleDB(Profilename);

                        CreateDestinationDB(Profilename);

                        if (m_OldDBName != m_DBInfo.DatabaseName)
                        {
                            m_OldDBName = m_DBInfo.DatabaseName;
                            WriteErrorLog("Central Database IP : " + m_DBInfo.ServerName);
                            WriteErrorLog("Central Database Name  : " + m_DBInfo.DatabaseName);
                        }

                        SqlConnectionStringBuilder sb = new SqlConnectionStringBuilder
                        {
                            DataSource = m_DBInfo.ServerName,
                            InitialCatalog = m_DBInfo.DatabaseName,
                            IntegratedSecurity = m_DBInfo.WindowsAuthentication,
                            UserID = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.UserName,
                            Password = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.Password,
                        };

                        // Reset for each file, so one failure keeps only that file.
                        bool bIsServerInserted = true;
                        // SqlConnectionStringBuilder writes Integrated Security=True, and SSPI is
                        // the equivalent keyword. The connect timeout is raised to 300 seconds,
                        // and each command may run for 180.
                        string connString = sb.ConnectionString.Replace("Integrated Security=True", "Integrated Security=SSPI");
                        using (SqlConnection sqlConn = new SqlConnection(connString.TrimEnd(';') + ";Connection TimeOut=300"))
                        {
                            using (SqlCommand sqlComm = new SqlCommand())
                            {
                                sqlComm.Connection = sqlConn;
                                sqlComm.CommandTimeout = 180;
                                if (sqlConn.State != ConnectionState.Open)
                                    sqlConn.Open();

                                string strSharePointServer = string.Empty;
                                try
                                {
                                    // GetQuery may already have executed full batches of 100
                                    // statements on this command, and what it returns is the
                                    // remainder. It returns null for a file that no longer exists
                                    // and an empty string for an empty one. Both leave the server
                                    // name empty, so neither execute runs.
                                    sqlComm.CommandText = GetQuery(cacheFilePath, sqlComm, ref strSharePointServer);
                                    DumpQueryLog(sqlComm.CommandText);
                                    // An empty server name means nothing was parsed. A
                                    // still-existing file is then deleted, because no step failed.
                                    if (!string.IsNullOrEmpty(strSharePointServer))
                                    {
                                        sqlComm.ExecuteNonQuery();
                                    }
                                }
                                catch (Exception ex)
                                {
                                    
                                    WriteErrorLog("ExecuteNonQuery 1 Catch : Error : " + ex.Message);
                                    bIsServerInserted = false;
                                }
                                // SharePointServerDetails has the server name as its primary key
                                // without IGNORE_DUP_KEY. The existence test keeps a repeated
                                // server from raising a key error, and the value is passed as a
                                // parameter.
                                sqlComm.CommandText = @"if not Exists(select SharePointServer from SharePointServerDetails where SharePointServer = @SharePointServer)
                                                                begin
                                                                insert into SharePointServerDetails([SharePointServer]) Values(@SharePointServer)
                                                                end";
                                sqlComm.Parameters.AddWithValue("@SharePointServer", strSharePointServer);
                                DumpQueryLog(sqlComm.CommandText);
                                try
                                {
                                    if (!string.IsNullOrEmpty(strSharePointServer))
                                    {
                                        sqlComm.ExecuteNonQuery();
                                    }
                                }
                                catch (Exception ex)
                                {
                                    WriteErrorLog("ExecuteNonQuery 2 Catch : Error : " + ex.Message);
                                    bIsServerInserted = false;
                                }

                                sqlComm.Dispose();
                                //Delete the File after processing
                                if (File.Exists(cacheFilePath))
                                {
                                    // A file whose statements or server row failed is left in
                                    // place and queued again on the next pass. Batches already run
                                    // for it are upserts, so running them again updates the same
                                    // rows.
                                    if (bIsServerInserted)
                                    {
                                        File.Delete(cacheFilePath);
                                        WriteErrorLog("Processed File Name : " + cacheFilePath);
                                    }
                                }
                                GC.Collect();
                            }
                            sqlConn.Close();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WriteErrorLog("Function Name : InsertSuccessSPDataToSQL , Error :" + ex.Message);
            }
        }
        /// <summary>
        /// Bulk-copies every row in m_SPFailedDataTable to the table named by the DataTable.
        /// Settings are loaded with no profile name; if that file can't be parsed, the settings
        /// loaded last stay in use. On success the buffer is cleared. On any failure the rows are
        /// written to disk by DumpFailedData and then cleared, so no row stays in memory after a
        /// failed attempt.
        /// </summary>
        private bool BulkErrorInfoInsertInMainDB_forMultipleDB()
        {
            bool bReturn = false;
            try
            {
                ReadDBInfo_forMultipleDB();
                SqlConnectionStringBuilder sb = new SqlConnectionStringBuilder
                {
                    DataSource = m_DBInfo.ServerName,
                    InitialCatalog = m_DBInfo.DatabaseName,
                    IntegratedSecurity = m_DBInfo.WindowsAuthentication,
                    UserID = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.UserName,
                    Password = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.Password,
                };
                string connString = sb.ConnectionString.Replace("Integrated Security=True", "Integrated Security=SSPI");
                using (SqlConnection sqlConn = new SqlConnection(connString.TrimEnd(';') + ";Connection TimeOut=300"))
                {
                    if (sqlConn.State == ConnectionState.Closed)
                    {
                        sqlConn.Open();
                    }
                    // With no ColumnMappings, SqlBulkCopy matches columns by position. The order
                    // in CreateColumnInSPFailedDataTable must therefore equal tblSPErrorInfo's
                    // order from CreateDestinationDB. The null Id lands on the identity column,
                    // whose values the server assigns because KeepIdentity isn't set.
                    using (SqlBulkCopy objBulkCopy = new SqlBulkCopy(sqlConn))
                    {
                        objBulkCopy.DestinationTableName = m_SPFailedDataTable.TableName;
                        try
                        {
                            lock (Locker_Failed)
                            {
                                objBulkCopy.WriteToServer(m_SPFailedDataTable);
                                bReturn = true;
                                m_SPFailedDataTable.Clear();
                            }
                        }
                        catch (Exception ex)
                        {
                            lock (Locker_Failed)
                            {
                                DumpFailedData();
                                m_SPFailedDataTable.Clear();
                            }
                            WriteErrorLog("Function Name : BulkErrorInfoInsertInMainDB  , Error 1 :" + ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                lock (Locker_Failed)
                {
                    DumpFailedData();
                    m_SPFailedDataTable.Clear();
                }
                WriteErrorLog("Function Name : BulkErrorInfoInsertInMainDB , Error 2 :" + ex.Message);
            }
            return bReturn;
        }
        /// <summary>
        /// Walks every profile's Failed folder from map_SPFailedFilePathList and turns each file's
        /// collections into rows of m_SPFailedDataTable. Rows are sent by bulk copy once more than
        /// 50 are buffered, so up to 50 may remain after the last file. A file that fails to read
        /// or parse is logged and kept.
        /// </summary>
        private void ReadFailedDumpSPData_forMultipleDB()
        {
            try
            {
                foreach (var obj_DumpFiles in map_SPFailedFilePathList)
                {
                    // Set first, so a failed upload rewrites its rows into this same profile's
                    // folder.
                    m_SPFailedFilePath = obj_DumpFiles.Value;
                    var files = Directory.EnumerateFiles(obj_DumpFiles.Value);
                    WriteErrorLog("ReadFailedDumpSPData_forMultipleDB");
                    // The whole folder is processed under Locker_Failed, so no other thread
                    // touches the buffer between adding rows and flushing them.
                    lock (Locker_Failed)
                    {
                        foreach (string file in files)
                        {
                            try
                            {
                                string readText = File.ReadAllText(file);
                                // Empty files are skipped and, because continue jumps past
                                // File.Delete, stay in the folder.
                                if (string.IsNullOrEmpty(readText))
                                {
                                    continue;
                                }
                                //Code to Avoid the XML Error
                                if (readText.IndexOf("<TV>") == -1)
                                {
                                    // DumpFailedData writes bare <pfs> records with no root
                                    // element, so a TV root is added to form one XML document.
                                    readText = "<TV>" + readText + "</TV>";
                                }

                                PatternSPTotalValue objSharePointDeserial = null;
                                var ObjOverride = new XmlRootAttribute();
                                // Line breaks are removed and XML-special characters are escaped
                                // before parsing. & is done first so the entities added after it
                                // aren't escaped again: "A & B's" becomes "A &amp; B&apos;s" and
                                // reads back as "A & B's". Because quotes become entities, values
                                // must be element text, not quoted attributes.
                                readText = readText.Replace("\n", "");
                                readText = readText.Replace("\r", "");
                                readText = readText.Replace("&", "&amp;");
                                readText = readText.Replace("%", "&#37;");
                                readText = readText.Replace("\"", "&quot;");
                                readText = readText.Replace("'", "&apos;");
                                ObjOverride.ElementName = "TV";
                                ObjOverride.IsNullable = true;
                                // The root override makes the serializer accept TV as the element
                                // for PatternSPTotalValue.
                                XmlSerializer serial = new XmlSerializer(typeof(PatternSPTotalValue), ObjOverride);
                                using (StringReader reader = new StringReader(readText))
                                {
                                    objSharePointDeserial = (PatternSPTotalValue)serial.Deserialize(reader);
                                    foreach (PatternSPCollection sp in objSharePointDeserial.PatternCollection)
                                    {

                                        DataRow dr = m_SPFailedDataTable.NewRow();
                                        DateTime dtNow = DateTime.Now;

                                        // Builds yyyy-MM-dd HH:mm:ss from local time, one part at
                                        // a time, using the 24-hour clock.
                                        string ResultInsertionTime = dtNow.ToString("yyyy") + "-" + dtNow.ToString("MM") + "-" + dtNow.ToString("dd") + " " + dtNow.ToString("HH") + ":" + dtNow.ToString("mm") + ":" + dtNow.ToString("ss");
                                        m_SPFailedDataTable.TableName = "tblSPErrorInfo";
                                        dr["ProfileId"] = sp.ProfileId;
                                        dr["CentralAdminURL"] = sp.SharePointServer;
                                        // Always NA on this path.
                                        dr["ClassifierType"] = "NA";
                                        dr["AgentServer"] = sp.AgentServer;
                                        dr["AbsolutePath"] = sp.AbsolutePath.ToString();
                                        dr["ListItemName"] = sp.ListItemName;
                                        dr["ListItemId"] = sp.ListItemId;
                                        dr["SiteCollectionURL"] = sp.SiteCollectionURL.ToString();
                                        dr["WebURL"] = sp.WebURL;
                                        dr["ListName"] = sp.ListName;
                                        dr["ObjectType"] = sp.ObjectType.ToString();
                                        dr["ObjectName"] = sp.ObjectName.ToString();
                                        dr["ErrorMessage"] = sp.ErrorMessage;
                                        dr["ErrorTime"] = ResultInsertionTime;
                                        dr["Criticality"] = sp.Criticality;
                                        m_SPFailedDataTable.Rows.Add(dr);
                                        // Flushes once the buffer holds 51 rows. The call is made
                                        // with Locker_Failed already held, which the reentrant
                                        // lock allows.
                                        if (m_SPFailedDataTable.Rows.Count > 50)
                                        {
                                            BulkErrorInfoInsertInMainDB_forMultipleDB();
                                        }
                                    }
                                }
                                // Reached once all of the file's rows are buffered, whether or not
                                // a flush succeeded. Flush failures are caught inside the bulk
                                // insert, and their rows are already rewritten to disk.
                                File.Delete(file);
                            }
                            catch (Exception ex)
                            {
                                WriteErrorLog("Function Name : ReadFailedDumpSPData_forMultipleDB , " + "\r\n" + "File : " + file + "\r\nError :" + ex.Message);
                            }
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                WriteErrorLog("Function Name : ReadFailedDumpSPData_forMultipleDB , Error :" + ex.Message);
            }
        }
        /// <summary>
        /// Names m_SPSuccessDataTable after the success table and adds an int Id column and an
        /// object _When column. The result is true in every case, and errors are logged.
        /// </summary>
        private bool CreateColumnInSPSuccessDataTable()
        {
            bool bIsReturn = true;
            #region Create Columns of Data Table to insert in SQL
            try
            {
                m_SPSuccessDataTable.TableName = "tblSharePointSensitiveData";
                DataColumn objDataColumn = new DataColumn("Id");
                objDataColumn.DataType = typeof(int);
                m_SPSuccessDataTable.Columns.Add(objDataColumn);

                objDataColumn = new DataColumn("_When");
                objDataColumn.DataType = typeof(object);
                m_SPSuccessDataTable.Columns.Add(objDataColumn);

                bIsReturn = true;
            }
            catch (Exception ex)
            {
                WriteErrorLog("Function Name : CreateColumnInSPDataTable , Error :" + ex.Message);
            }
            #endregion
            return bIsReturn;
        }

        /// <summary>
        /// Defines the sixteen object-typed columns of the failed buffer. Their order is
        /// tblSPErrorInfo's column order through Criticality, which the positional bulk copy relies
        /// on. Adding, removing or reordering a column here needs the same change in the CREATE
        /// TABLE.
        /// </summary>
        private bool CreateColumnInSPFailedDataTable()
        {
            bool bIsReturn = true;
            #region Create Columns of Data Table to insert in SQL
            try
            {
                m_SPFailedDataTable.TableName = "tblSPErrorInfo";
                DataColumn objDataColumn = new DataColumn("Id");
                objDataColumn.DataType = typeof(object);
                m_SPFailedDataTable.Columns.Add(objDataColumn);

                objDataColumn = new DataColumn("ProfileId");
                objDataColumn.DataType = typeof(object);
                m_SPFailedDataTable.Columns.Add(objDataColumn);

                objDataColumn = new DataColumn("CentralAdminURL");
                objDataColumn.DataType = typeof(object);
                m_SPFailedDataTable.Columns.Add(objDataColumn);

                objDataColumn = new DataColumn("ClassifierType");
                objDataColumn.DataType = typeof(object);
                m_SPFailedDataTable.Columns.Add(objDataColumn);

                objDataColumn = new DataColumn("AgentServer");
                objDataColumn.DataType = typeof(object);
                m_SPFailedDataTable.Columns.Add(objDataColumn);

                objDataColumn = new DataColumn("AbsolutePath");
                objDataColumn.DataType = typeof(object);
                m_SPFailedDataTable.Columns.Add(objDataColumn);

                objDataColumn = new DataColumn("ListItemName");
                objDataColumn.DataType = typeof(object);
                m_SPFailedDataTable.Columns.Add(objDataColumn);

                objDataColumn = new DataColumn("ListItemId");
                objDataColumn.DataType = typeof(object);
                m_SPFailedDataTable.Columns.Add(objDataColumn);

                objDataColumn = new DataColumn("SiteCollectionURL");
                objDataColumn.DataType = typeof(object);
                m_SPFailedDataTable.Columns.Add(objDataColumn);

                objDataColumn = new DataColumn("WebURL");
                objDataColumn.DataType = typeof(object);
                m_SPFailedDataTable.Columns.Add(objDataColumn);

                objDataColumn = new DataColumn("ListName");
                objDataColumn.DataType = typeof(object);
                m_SPFailedDataTable.Columns.Add(objDataColumn);

                objDataColumn = new DataColumn("ObjectType");
                objDataColumn.DataType = typeof(object);
                m_SPFailedDataTable.Columns.Add(objDataColumn);

                objDataColumn = new DataColumn("ObjectName");
                objDataColumn.DataType = typeof(object);
                m_SPFailedDataTable.Columns.Add(objDataColumn);

                objDataColumn = new DataColumn("ErrorMessage");
                objDataColumn.DataType = typeof(object);
                m_SPFailedDataTable.Columns.Add(objDataColumn);

                objDataColumn = new DataColumn("ErrorTime");
                objDataColumn.DataType = typeof(object);
                m_SPFailedDataTable.Columns.Add(objDataColumn);

                objDataColumn = new DataColumn("Criticality");
                objDataColumn.DataType = typeof(object);
                m_SPFailedDataTable.Columns.Add(objDataColumn);

                bIsReturn = true;
            }
            catch (Exception ex)
            {
                WriteErrorLog("Function Name : CreateColumnInSPFailedDataTable , Error :" + ex.Message);
            }
            #endregion
            return bIsReturn;
        }

        /// <summary>
        /// Adds one row to the failed buffer from the arguments, leaving Id and Criticality null.
        /// It doesn't take Locker_Failed itself, so a caller on a thread other than the worker must
        /// hold it.
        /// </summary>
        private void InsertSPFailedDataInTable(DateTime ProfileId, string CentralAdminURL, string ClassifierType,
            string AgentServer, string AbsolutePath, DateTime ListItemName, string ListItemId,
            string SiteCollectionURL, string WebURL, string ListName, int ObjectType, string ObjectName, DateTime ErrorTime,
            string ReservedStr1, string ErrorMessage, int ReservedInt1, int ReservedInt2, DateTime ReservedDateTime)
        {
            try
            {
                DataRow dr = m_SPFailedDataTable.NewRow();
                dr["ProfileId"] = ProfileId;
                dr["CentralAdminURL"] = CentralAdminURL;
                dr["ClassifierType"] = ClassifierType;
                dr["AgentServer"] = AgentServer;
                dr["AbsolutePath"] = AbsolutePath;
                dr["ListItemName"] = ListItemName;
                dr["ListItemId"] = ListItemId;
                dr["SiteCollectionURL"] = SiteCollectionURL;
                dr["WebURL"] = WebURL;
                dr["ListName"] = ListName;
                dr["ObjectType"] = ObjectType;
                dr["ObjectName"] = ObjectName;
                dr["ErrorMessage"] = ErrorMessage;
                dr["ErrorTime"] = ErrorTime;
                m_SPFailedDataTable.Rows.Add(dr);
            }
            catch (Exception ex)
            {
                WriteErrorLog("Function Name : InsertSPErrorDataInTable , Error :" + ex.Message);
            }
        }
        /// <summary>
        /// Reads dbinfo.dat with Encoding.Unicode and replaces m_DBInfo with a new object. It needs
        /// at least six lines: index 1 is the server, 2 a flag where 0 means SQL login, 3 the user,
        /// 4 the encrypted password and 5 the database; index 0 isn't read. With five or fewer
        /// lines nothing changes and the result is false. A non-numeric flag throws and leaves
        /// m_DBInfo holding only the server and Windows authentication.
        /// </summary>
        private bool ReadDBInfo(string DataBaseInfoPath = "")
        {
            bool Return = false;
            try
            {
                if (DataBaseInfoPath == "")
                {
                    DataBaseInfoPath = m_DllFolderPath + @"\dbinfo.dat";
                }
                string[] dat = File.ReadAllLines(DataBaseInfoPath, System.Text.Encoding.Unicode);
                if (dat.Length > 5)
                {
                    m_DBInfo = new DataAccessLayer.DatabaseInfo();
                    m_DBInfo.ServerName = dat[1];
                    m_DBInfo.WindowsAuthentication = true;
                    if (int.Parse(dat[2]) == 0)
                    {
                        m_DBInfo.WindowsAuthentication = false;
                        m_DBInfo.UserName = dat[3];
                        m_DBInfo.Password = SysazoEncryption.DecryptString(dat[4]);
                    }
                    m_DBInfo.DatabaseName = dat[5];
                    Return = true;
                }
            }
            catch (Exception ex)
            {
                WriteErrorLog("Function Name : ReadDBInfo , Error :" + ex.Message);
            }
            return Return;
        }

        /// <summary>
        /// Builds a connection string from m_DBInfo with a 120-second connect timeout, stores the
        /// new connection in the caller's variable, and opens it. The result is true only when Open
        /// succeeds. On failure the variable may already hold the new, unopened connection.
        /// </summary>
        private bool MakeSQLConnection(ref SqlConnection ObjSqlConnection)
        {

            bool Return = false;
            try
            {
                SqlConnectionStringBuilder sb = new SqlConnectionStringBuilder();
                sb.InitialCatalog = m_DBInfo.DatabaseName;
                sb.DataSource = m_DBInfo.ServerName;
                sb.ConnectTimeout = 120;

                // ORs these protocols into the process-wide ServicePointManager setting, so they
                // stay enabled for the rest of the process.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                if (m_DBInfo.WindowsAuthentication)
                {
                    sb.IntegratedSecurity = true;
                }
                else
                {
                    sb.UserID = m_DBInfo.UserName;
                    sb.Password = m_DBInfo.Password;
                }
                string connectionString = sb.ConnectionString;
                // Only with Windows authentication does the string contain Integrated
                // Security=True to replace.
                if (m_DBInfo.WindowsAuthentication)
                {
                    connectionString = connectionString.Replace("Integrated Security=True", "Integrated Security=SSPI");
                }
                ObjSqlConnection = new SqlConnection(connectionString);
                ObjSqlConnection.Open();

                Return = true;
            }
            catch (Exception ex)
            {
                WriteErrorLog("Function Name : MakeSQLConnection , Error :" + ex.Message);
            }
            return Return;
        }

        /// <summary>
        /// Treats a table as present when SELECT COUNT(*) on it runs. Any exception, such as a
        /// missing table or a closed connection, gives false, so the connection must already be
        /// open. The name is concatenated into the SQL text, and callers pass fixed table names.
        /// </summary>
        private bool CheckTableExistance(SqlConnection ObjSqlConnection, string TableName)
        {
            bool Return = false;
            string sqlquery = "SELECT COUNT(*) FROM " + TableName;
            try
            {
                using (SqlCommand sqlComm = new SqlCommand(sqlquery, ObjSqlConnection))
                {
                    sqlComm.ExecuteScalar();
                    Return = true;
                }
            }
            catch
            {
                Return = false;
                WriteErrorLog(TableName + "SQL Table ont exist.");
            }
            return Return;
        }

        /// <summary>
        /// Same bulk copy and fallback as the multi-database variant, but settings for the given
        /// profile are loaded first. ReadFailedDumpSPData_forMM calls it for each row, and the
        /// single-database loop calls it with no name.
        /// </summary>
        private bool BulkErrorInfoInsertInMainDB(string profileName = "")
        {
            bool bReturn = false;
            try
            {
                ReadDBInfo_forMultipleDB(profileName);
                SqlConnectionStringBuilder sb = new SqlConnectionStringBuilder
                {
                    DataSource = m_DBInfo.ServerName,
                    InitialCatalog = m_DBInfo.DatabaseName,
                    IntegratedSecurity = m_DBInfo.WindowsAuthentication,
                    UserID = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.UserName,
                    Password = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.Password,
                };
                string connString = sb.ConnectionString.Replace("Integrated Security=True", "Integrated Security=SSPI");
                using (SqlConnection sqlConn = new SqlConnection(connString.TrimEnd(';') + ";Connection TimeOut=300"))
                {
                    if (sqlConn.State == ConnectionState.Closed)
                    {
                        sqlConn.Open();
                    }
                    using (SqlBulkCopy objBulkCopy = new SqlBulkCopy(sqlConn))
                    {
                        objBulkCopy.DestinationTableName = m_SPFailedDataTable.TableName;
                        try
                        {
                            lock (Locker_Failed)
                            {
                                objBulkCopy.WriteToServer(m_SPFailedDataTable);
                                bReturn = true;
                                m_SPFailedDataTable.Clear();
                            }
                        }
                        catch (Exception ex)
                        {
                            lock (Locker_Failed)
                            {
                                DumpFailedData();
                                m_SPFailedDataTable.Clear();
                            }
                            WriteErrorLog("Function Name : BulkErrorInfoInsertInMainDB  , Error 1 :" + ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                lock (Locker_Failed)
                {
                    DumpFailedData();
                    m_SPFailedDataTable.Clear();
                }
                WriteErrorLog("Function Name : BulkErrorInfoInsertInMainDB , Error 2 :" + ex.Message);
            }
            return bReturn;
        }
        /// <summary>
        /// Single-database counterpart of the drain. It reads dbinfo.dat once and keeps one
        /// connection for all queued paths, and it doesn't create the database or tables.
        /// bIsServerInserted is declared outside the loop, so after one failure it stays false and
        /// no later file in this drain is deleted. Those files are picked up again on the next
        /// pass.
        /// </summary>
        private void InsertSuccessSPDataToSQL()
        {
            try
            {
                WriteErrorLog("InsertSuccessSPDataToSQL");
                ReadDBInfo();
                string cacheFilePath = string.Empty;
                if (m_OldDBName != m_DBInfo.DatabaseName)
                {
                    m_OldDBName = m_DBInfo.DatabaseName;
                    WriteErrorLog("Central Database IP : " + m_DBInfo.ServerName);
                    WriteErrorLog("Central Database Name  : " + m_DBInfo.DatabaseName);
                }
                int iCount = 0;
                string strcount = string.Empty;
                SqlConnectionStringBuilder sb = new SqlConnectionStringBuilder
                {
                    DataSource = m_DBInfo.ServerName,
                    InitialCatalog = m_DBInfo.DatabaseName,
                    IntegratedSecurity = m_DBInfo.WindowsAuthentication,
                    UserID = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.UserName,
                    Password = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.Password,
                };

                bool bIsServerInserted = true;
                string connString = sb.ConnectionString.Replace("Integrated Security=True", "Integrated Security=SSPI");
                using (SqlConnection sqlConn = new SqlConnection(connString.TrimEnd(';') + ";Connection TimeOut=300"))
                {
                    WriteErrorLog("insertQueryWaitingList : " + _insertQueryWaitingList.Value.Count().ToString());
                    while (_insertQueryWaitingList.Value.Count > 0)
                    {
                        iCount++;
                        strcount = iCount.ToString();
                        WriteErrorLog(strcount);
                        using (SqlCommand sqlComm = new SqlCommand())
                        {
                            sqlComm.Connection = sqlConn;
                            sqlComm.CommandTimeout = 180;
                            if (!m_bIsThreadRunning)
                                break;
                            // As in the multi-database drain, dbinfo.dat is checked on every 21st
                            // file. The using block disposes the command when break leaves it.
                            if (iCount > 20)
                            {
                                iCount = 0;
                                //To check for Dll path changed or not
                                if (bIsFileUpdate())
                                {
                                    break;
                                }
                            }
                            // Opened inside the loop, so an empty queue never opens a connection.
                            if (sqlConn.State != ConnectionState.Open)
                                sqlConn.Open();
                            cacheFilePath = string.Empty;
                            lock (_insertQueryWaitingList.Value)
                            {
                                cacheFilePath = _insertQueryWaitingList.Value.Dequeue();
                            }

                            string strSharePointServer = string.Empty;
                            try
                            {
                                sqlComm.CommandText = GetQuery(cacheFilePath, sqlComm, ref strSharePointServer);
                                DumpQueryLog(sqlComm.CommandText);
                                if (!string.IsNullOrEmpty(strSharePointServer))
                                {
                                    sqlComm.ExecuteNonQuery();
                                }
                            }
                            catch (Exception ex)
                            {
                                WriteErrorLog("ExecuteNonQuery 1 Catch : Error : " + ex.Message);
                                bIsServerInserted = false;
                            }
                                
                            sqlComm.CommandText = @"if not Exists(select SharePointServer from SharePointServerDetails where SharePointServer = @SharePointServer)
                                                                begin
                                                                insert into SharePointServerDetails([SharePointServer]) Values(@SharePointServer)
                                                                end";
                            sqlComm.Parameters.AddWithValue("@SharePointServer", strSharePointServer);
                            DumpQueryLog(sqlComm.CommandText);
                            try
                            {
                                if (!string.IsNullOrEmpty(strSharePointServer))
                                {
                                    sqlComm.ExecuteNonQuery();
                                }
                            }
                            catch (Exception ex)
                            {
                                WriteErrorLog("ExecuteNonQuery 2 Catch : Error : " + ex.Message);
                                bIsServerInserted = false;
                            }
                            sqlComm.Dispose();
                            //Delete the File after processing
                            if (File.Exists(cacheFilePath))
                            {
                                if (bIsServerInserted)
                                {
                                    File.Delete(cacheFilePath);
                                    WriteErrorLog("Processed File Name : " + cacheFilePath);
                                }
                            }
                            GC.Collect();
                        }
                    }
                    sqlConn.Close();
                }
            }
            catch (Exception ex)
            {
                WriteErrorLog("Function Name : InsertSuccessSPDataToSQL , Error :" + ex.Message);
            }
        }
        /// <summary>
        /// Queues .spcs files from m_SPSuccessFilePath, the Success folder of the last profile
        /// GetProfileFileList handled. They go into the path queue that InsertSuccessSPDataToSQL
        /// drains, in the same order as EnumerateResidueDumps.
        /// </summary>
        private void ReadSuccessDumpSPData()
        {
            try
            {
                string strExtention = "*.spcs";
                iEnumerateResidueDumpsCount++;

                WriteErrorLog("ReadSuccessDumpSPData");
                if (Directory.Exists(m_SPSuccessFilePath))
                {
                    DirectoryInfo directoryInfo = new DirectoryInfo(m_SPSuccessFilePath);
                    FileInfo[] fileInfo = directoryInfo.GetFiles(strExtention);
                    var fileList = fileInfo.OrderBy(file => file.CreationTime.DayOfYear).ThenBy(file => file.CreationTime.TimeOfDay).ToList();
                    WriteErrorLog("Files in Queue : " + fileList.Count().ToString());
                    foreach (FileInfo objfile in fileList)
                    {
                        lock (_insertQueryWaitingList.Value)
                        {
                            _insertQueryWaitingList.Value.Enqueue(objfile.FullName);
                        }
                    }
                    if (iEnumerateResidueDumpsCount > 30)
                    {
                        iEnumerateResidueDumpsCount = 0;
                    }
                }
            }
            catch (Exception ex)
            {
                WriteErrorLog("Function Name : ReadSuccessDumpSPData , Error :" + ex.Message);
            }
        }

        /// <summary>
        /// Loads one profile's Failed folder into the failed buffer and uploads each row to that
        /// profile's database as soon as it is added. Parsing and escaping match
        /// ReadFailedDumpSPData_forMultipleDB. A file is deleted once its rows are handled, and a
        /// file that can't be read or parsed is logged and kept.
        /// </summary>
        private void ReadFailedDumpSPData_forMM(DirectoryInfo spInfo)
        {
            try
            {
                var FailedFilePath = spInfo.FullName + @"\Failed\";
                // Set first, so a failed upload is rewritten by DumpFailedData into this same
                // folder as a new .txt file, which a later pass reads again.
                m_SPFailedFilePath = FailedFilePath;
                var ProfileName = spInfo.Name;
                // EnumerateFiles is lazy, so files are listed while the loop runs rather than all
                // up front.
                var files = Directory.EnumerateFiles(FailedFilePath);
                WriteErrorLog("ReadFailedDumpSPData");
                lock (Locker_Failed)
                {
                    foreach (string file in files)
                    {
                        try
                        {
                            string readText = File.ReadAllText(file);
                            if (string.IsNullOrEmpty(readText))
                            {
                                continue;
                            }
                            //Code to Avoid the XML Error
                            if (readText.IndexOf("<TV>") == -1)
                            {
                                readText = "<TV>" + readText + "</TV>";
                            }

                            PatternSPTotalValue objSharePointDeserial = null;
                            var ObjOverride = new XmlRootAttribute();
                            readText = readText.Replace("\n", "");
                            readText = readText.Replace("\r", "");
                            readText = readText.Replace("&", "&amp;");
                            readText = readText.Replace("%", "&#37;");
                            readText = readText.Replace("\"", "&quot;");
                            readText = readText.Replace("'", "&apos;");
                            ObjOverride.ElementName = "TV";
                            ObjOverride.IsNullable = true;
                            XmlSerializer serial = new XmlSerializer(typeof(PatternSPTotalValue), ObjOverride);
                            using (StringReader reader = new StringReader(readText))
                            {
                                objSharePointDeserial = (PatternSPTotalValue)serial.Deserialize(reader);
                                
                                foreach (PatternSPCollection sp in objSharePointDeserial.PatternCollection)
                                {

                                    DataRow dr = m_SPFailedDataTable.NewRow();
                                    DateTime dtNow = DateTime.Now;

                                    string ResultInsertionTime = dtNow.ToString("yyyy") + "-" + dtNow.ToString("MM") + "-" + dtNow.ToString("dd") + " " + dtNow.ToString("HH") + ":" + dtNow.ToString("mm") + ":" + dtNow.ToString("ss");
                                    m_SPFailedDataTable.TableName = "tblSPErrorInfo";
                                    dr["ProfileId"] = sp.ProfileId;
                                    dr["CentralAdminURL"] = sp.SharePointServer;
                                    dr["ClassifierType"] = "NA";
                                    dr["AgentServer"] = sp.AgentServer;
                                    dr["AbsolutePath"] = sp.AbsolutePath.ToString();
                                    dr["ListItemName"] = sp.ListItemName;
                                    dr["ListItemId"] = sp.ListItemId;
                                    dr["SiteCollectionURL"] = sp.SiteCollectionURL.ToString();
                                    dr["WebURL"] = sp.WebURL;
                                    dr["ListName"] = sp.ListName;
                                    dr["ObjectType"] = sp.ObjectType.ToString();
                                    dr["ObjectName"] = sp.ObjectName.ToString();
                                    dr["ErrorMessage"] = sp.ErrorMessage;
                                    dr["ErrorTime"] = ResultInsertionTime;
                                    dr["Criticality"] = sp.Criticality;
                                    m_SPFailedDataTable.Rows.Add(dr);
                                    // Rows.Count is at least 1 right after Add, so every row goes
                                    // to the server on its own with this profile's settings. The
                                    // buffer is empty again afterward whether the copy worked or
                                    // not.
                                    if (m_SPFailedDataTable.Rows.Count > 0)
                                    {
                                        BulkErrorInfoInsertInMainDB(ProfileName);
                                    }
                                }
                            }
                            File.Delete(file);
                        }
                        catch (Exception ex)
                        {
                            WriteErrorLog("Function Name : ReadFailedDumpSPData , " + "\r\n" + "File : " + file + "\r\nError :" + ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WriteErrorLog("Function Name : ReadFailedDumpSPData , Error :" + ex.Message);
            }
        }
        /// <summary>
        /// Writes every buffered row to m_SPFailedFilePath as compact &lt;pfs&gt; records, up to
        /// 101 per file, each file named by the current tick count, then clears the buffer. For 250
        /// rows it writes files of 101, 101 and 48 records. Returns false when anything throws; the
        /// buffer then isn't cleared here, but every caller clears it afterward.
        /// </summary>
        private bool DumpFailedData()
        {
            bool bReturn = true;
            try
            {
                lock (Locker_Failed)
                {
                    int i = 0;
                    if (m_SPFailedDataTable.Rows.Count > 0)
                    {
                        string records = string.Empty;
                        foreach (DataRow dr in m_SPFailedDataTable.Rows)
                        {

                            i++;

                            // The cast needs the stored value to be a boxed int. Any other type
                            // throws and ends the dump.
                            int ProfileId = (int)dr["ProfileId"];
                            string CentralAdminURL = dr["CentralAdminURL"].ToString();
                            string ClassifierType = dr["ClassifierType"].ToString();
                            string AgentServer = dr["AgentServer"].ToString();
                            string AbsolutePath = dr["AbsolutePath"].ToString();
                            string ListItemName = dr["ListItemName"].ToString();
                            string ListItemId = dr["ListItemId"].ToString();
                            string SiteCollectionURL = dr["SiteCollectionURL"].ToString();
                            string WebURL = dr["WebURL"].ToString();
                            string ListName = dr["ListName"].ToString();
                            string ObjectType = dr["ObjectType"].ToString();
                            string ObjectName = dr["ObjectName"].ToString();
                            string ErrorMessage = dr["ErrorMessage"].ToString();
                            string ErrorTime = dr["ErrorTime"].ToString();
                            string Criticality = dr["Criticality"].ToString();
                            // srv carries CentralAdminURL and ct the classifier type. These tag
                            // names are what the failed-dump readers deserialize into
                            // PatternSPCollection under their added TV root.
                            string record = string.Format(@"<pfs><pi>{0}</pi><ct>{1}</ct><as>{2}</as><ap>{3}</ap><lin>{4}</lin><lii>{5}</lii><scu>{6}</scu><wu>{7}</wu><ln>{8}</ln><obt>{9}</obt><obn>{10}</obn><em>{11}</em><et>{12}</et><cri>{13}</cri><srv>{14}</srv></pfs>", ProfileId, ClassifierType, AgentServer, AbsolutePath, ListItemName, ListItemId, SiteCollectionURL, WebURL, ListName, ObjectType, ObjectName, ErrorMessage, ErrorTime, Criticality, CentralAdminURL);
                            records += record;
                            // i reaches 101 on the 101st record, so each full file holds 101
                            // records.
                            if (i > 100)
                            {
                                // Ticks keep file names apart. AppendAllText would add to an
                                // existing file of the same name rather than replace it.
                                File.AppendAllText(m_SPFailedFilePath + "\\" + System.DateTime.Now.Ticks.ToString() + ".txt", records);
                                records = string.Empty;
                                i = 0;
                            }
                        }
                        if (!string.IsNullOrEmpty(records))
                        {
                            File.AppendAllText(m_SPFailedFilePath + "\\" + System.DateTime.Now.Ticks.ToString() + ".txt", records);
                        }
                        m_SPFailedDataTable.Clear();
                    }
                }
            }
            catch (Exception ex)
            {
                WriteErrorLog("Function Name : DumpFailedData , Error :" + ex.Message);
                bReturn = false;
            }
            return bReturn;
        }
        /// <summary>
        /// Single-database loop driven by dbinfo.dat. While a central connection is known to work,
        /// it uploads Success files and flushes buffered error rows to the tables found. Otherwise
        /// it rereads dbinfo.dat, tries to connect, checks both tables, and writes any buffered
        /// rows to disk. It sleeps 60 seconds between passes.
        /// </summary>
        private void bgWorkerSqlHelper_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                WriteErrorLog("Enter in  : bgWorkerSqlHelper_DoWork ");
                while (m_bIsThreadRunning)
                {
                    if (m_bIsCentralSQLRunning)
                    {
                        if (m_bIsSPSuccessTableExist)
                        {
                            ReadSuccessDumpSPData();
                            InsertSuccessSPDataToSQL();
                        }
                        if (m_bIsSPFailedTableExist && m_SPFailedDataTable.Rows.Count > 0)
                        {
                            BulkErrorInfoInsertInMainDB();
                        }
                    }
                    else
                    {
                        WriteErrorLog("wait for 1 Min.");
                        WriteErrorLog("Reconnection of SQL");
                        ReadDBInfo();

                        // Set before connecting, so InsertSuccessSPDataToSQL doesn't log the
                        // database as changed on its first run.
                        m_OldDBName = m_DBInfo.DatabaseName;
                        m_bIsCentralSQLRunning = MakeSQLConnection(ref m_ObjSqlConnection);
                        WriteErrorLog("Central SQL Running : " + m_bIsCentralSQLRunning.ToString());
                        if (m_bIsCentralSQLRunning)
                        {
                            WriteErrorLog("Reading tables !!");
                            m_bIsSPSuccessTableExist = CheckTableExistance(m_ObjSqlConnection, "tblSharePointSensitiveData");
                            m_bIsSPFailedTableExist = CheckTableExistance(m_ObjSqlConnection, "tblSPErrorInfo");
                        }
                        if (m_SPFailedDataTable.Rows.Count > 0)
                        {
                            DumpFailedData();
                        }
                    }

                    WriteErrorLog(" waiting 1 min ok!!");
                    Thread.Sleep(60000);
                }
            }
            catch (Exception ex)
            {
                WriteErrorLog("Function Name : bgWorkerSqlHelper_DoWork , Error :" + ex.Message);
            }
        }
        /// <summary>
        /// Reads one Success file, parses it as a TV root of PatternSPCollection entries, and
        /// builds one upsert per entry. Every 100 statements it executes the batch on sqlComm,
        /// whose connection must be open, and starts a new one; the unexecuted rest is returned.
        /// strSharePointServer ends up holding the last entry's server. Any failure is logged and
        /// rethrown so the caller keeps the file.
        /// </summary>
        private string GetQuery(string cacheFilePath, SqlCommand sqlComm, ref string strSharePointServer)
        {
            // Returning null for a missing file leaves the server name empty, so the caller
            // executes nothing.
            if (!File.Exists(cacheFilePath))
            {
                return null;
            }
            string strQuery = string.Empty;
            int iCount = 1;
            try
            {
                string readText = File.ReadAllText(cacheFilePath);
                if (string.IsNullOrEmpty(readText))
                {
                    return string.Empty;
                }
                // Unlike the failed readers, no TV root is added here, so each Success file must
                // contain its own.
                PatternSPTotalValue objSharePointDeserial = null;
                var ObjOverride = new XmlRootAttribute();
                readText = readText.Replace("\n", "");
                readText = readText.Replace("\r", "");
                readText = readText.Replace("&", "&amp;");
                readText = readText.Replace("%", "&#37;");
                readText = readText.Replace("\"", "&quot;");
                readText = readText.Replace("'", "&apos;");
                ObjOverride.ElementName = "TV";
                ObjOverride.IsNullable = true;
                XmlSerializer serial = new XmlSerializer(typeof(PatternSPTotalValue), ObjOverride);
                using (StringReader reader = new StringReader(readText))
                {
                    objSharePointDeserial = (PatternSPTotalValue)serial.Deserialize(reader);
                    foreach (PatternSPCollection sp in objSharePointDeserial.PatternCollection)
                    {
                        strSharePointServer = sp.SharePointServer;
                        IEnumerable<string> Queries = GetQuery(sp);
                        foreach (string Query in Queries)
                        {
                            strQuery += Query + Environment.NewLine;
                            iCount++;
                            // iCount starts at 1 and rises after each statement, so a batch runs
                            // when the 100th statement is added. For example, 250 statements run
                            // as 100 and 100 here, and 50 are returned.
                            if (iCount > 100)
                            {
                                sqlComm.CommandText = strQuery;
                                DumpQueryLog(sqlComm.CommandText);
                                try
                                {
                                    // When a query_log folder exists and AddSPDBLog enables
                                    // logging, the batch text also goes to the error log.
                                    if (Directory.Exists(m_LogFolderpath + "\\query_log"))
                                    {
                                        WriteErrorLog(sqlComm.CommandText);
                                    }
                                    sqlComm.ExecuteNonQuery();
                                    sqlComm.CommandText = string.Empty;
                                    strQuery = string.Empty;
                                    iCount = 1;
                                }
                                catch
                                {
                                    throw;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WriteErrorLog("Function Name : GetQuery , Error :" + ex.Message);
                if (Directory.Exists(m_LogFolderpath + "\\query_log"))
                {
                    WriteErrorLog("Function Name : GetQuery , Error :" + strQuery);
                }
                // Rethrown so the caller sets bIsServerInserted to false and keeps the file.
                throw;
            }
            return strQuery;
        }

        /// <summary>
        /// Lower-case hex MD5 of the UTF-8 bytes, 32 characters for any input.
        /// MD5CryptoServiceProvider throws when the system enforces FIPS-validated algorithms. The
        /// empty string returned then is what makes GetQuery switch to GetHashForFIPS.
        /// </summary>
        public string MD5Hash(string input)
        {
            StringBuilder hash = new StringBuilder();
            try
            {
                MD5CryptoServiceProvider md5provider = new MD5CryptoServiceProvider();

                byte[] bytes = md5provider.ComputeHash(new UTF8Encoding().GetBytes(input));

                for (int i = 0; i < bytes.Length; i++)
                {
                    // x2 pads each byte to two hex digits, so byte 10 becomes 0a.
                    hash.Append(bytes[i].ToString("x2"));
                }
            }
            catch(Exception ex){}
            return hash.ToString();
        }

        /// <summary>
        /// Fallback checksum for when MD5 is unavailable: the input is AES-encrypted through
        /// CommonTask with the key and IV below, and the bytes are returned as Base64. Any error
        /// gives an empty string.
        /// </summary>
        public string GetHashForFIPS(string input)
        {
            string strReturnHash = "";
            try
            {
                byte[] bKey = Convert.FromBase64String("<aes-key-base64>");
                byte[] biv = Convert.FromBase64String("<aes-iv-base64>");
                using (AesCryptoServiceProvider cryptDataProv = new AesCryptoServiceProvider())
                {

                    CommonTask objCommonTask = new CommonTask();
                    strReturnHash = Convert.ToBase64String(objCommonTask.EncryptStringToBytes_Aes(input, bKey, biv));

                }
            }
            catch { }

            return strReturnHash;
        }

        /// <summary>
        /// Builds the upsert for one collection. It sums counts, plus count-weighted monetary and
        /// risk values, across every pattern, joins names, counts and per-pattern values with " ;
        /// ", and gathers distinct template names. With counts 3 and 2, monetary 10 and 5, and risk
        /// 4 and 1, the results are Count 5, MonetaryValue 3*10+2*5 = 40 and RiskLevel 3*4+2*1 =
        /// 14. Being an iterator, the body runs only when the caller's foreach starts, and errors
        /// surface there.
        /// </summary>
        private IEnumerable<string> GetQuery(PatternSPCollection patterns)
        {
            long lExtCount = 0;
            long lMonetaryValue = 0;
            long lRiskLevelValue = 0;
            string strPatternNames = "";
            string templateNames = "";
            string PatternNamesCount = "";
            string MonetaryValue = "";
            string RiskLevelValue = "";
            List<string> lstTemplateNames = new List<string>();
            List<string> lstAllTemplateNames = new List<string>();
            string sqlQuery = "";
            DateTime dtNow = DateTime.Now;
            string ResultInsertionTime = string.Format("{0}-{1}-{2} {3}:{4}:{5}", dtNow.Year.ToString(), dtNow.Month.ToString("00"), dtNow.Day.ToString("00"), dtNow.Hour.ToString("00"), dtNow.Minute.ToString("00"), dtNow.Second.ToString("00"));

            foreach (var patternSet in patterns.PatternsSP)
            {
                foreach (PatternSPDDC sp in patternSet.PatternsSP)
                {
                    lExtCount = lExtCount + sp.Count;
                    lMonetaryValue = lMonetaryValue + (sp.Count * sp.Monetary);
                    lRiskLevelValue = lRiskLevelValue + (sp.Count * sp.RiskLevel);
                    // Each item is prefixed with " ; " and the leading separator is trimmed later:
                    // A and B give " ; A ; B", then "A ; B".
                    strPatternNames = strPatternNames + " ; " + sp.Name;
                    PatternNamesCount = PatternNamesCount + " ; " + sp.Count;
                    MonetaryValue = MonetaryValue + " ; " + sp.Monetary;
                    RiskLevelValue = RiskLevelValue + " ; " + sp.RiskLevel;
                    // Split on commas without trimming, so "x, y" yields " y", which Distinct
                    // treats as different from "y".
                    string[] arrTemplateNames = sp.TemplateNames.Split(',');
                    lstAllTemplateNames.AddRange(arrTemplateNames);
                    templateNames = templateNames + ";" + sp.TemplateNames;
                }
            }
            lstTemplateNames.AddRange(lstAllTemplateNames.Distinct());
            // Replaces the text built in the loop with the distinct names.
            templateNames = string.Join(" ; ", lstTemplateNames);
            strPatternNames = strPatternNames.TrimStart(';', ' ');
            PatternNamesCount = PatternNamesCount.TrimStart(';', ' ');
            MonetaryValue = MonetaryValue.TrimStart(';', ' ');
            RiskLevelValue = RiskLevelValue.TrimStart(';', ' ');
            templateNames = templateNames.TrimStart(';', ' ');

            string AbsolutePath = patterns.AbsolutePath;

            // Length and checksum together let the lookup use the index on AbsolutePathChecksum
            // and AbsolutePathLength before comparing the full path.
            string AbsolutePathLength = AbsolutePath.Length.ToString();

            string AbsolutePathChecksum = MD5Hash(AbsolutePath);
            if (string.IsNullOrEmpty(AbsolutePathChecksum))
            {
                AbsolutePathChecksum = GetHashForFIPS(AbsolutePath);
            }
            // An MD5 hex string is 32 characters, so this cap only affects the Base64 fallback.
            if (AbsolutePathChecksum.Length > 450)
            {
                AbsolutePathChecksum = AbsolutePathChecksum.Substring(0, 450);
            }
            try
            {
                // A row matching on checksum, length and full path is updated; otherwise a row is
                // inserted. Both sides sit in TRY/CATCH with an empty CATCH, so a failing row is
                // skipped silently and the rest of the batch still runs. Text values are quoted by
                // doubling apostrophes and prefixed N. Confidence is always empty, and
                // LastModificationTime goes into LastAccessTime. The hex or Base64 checksum has no
                // apostrophes to double.
                sqlQuery = string.Format(@"if exists (select ID from tblSharePointSensitiveData where AbsolutePathChecksum = N'{20}' and AbsolutePathLength = {21} and AbsolutePath = N'{9}')
                        begin
                            Begin try
    	                        update tblSharePointSensitiveData set _when = '{0}' , CentralAdminURL = N'{1}', ClassificationType = N'{2}',RiskLevel = {3}, DataOwner =N'{4}',
                                                         InsertionTime = '{5}',Confidence= N'{6}',ProfileId= {7},LastAccessTime= '{8}',AbsolutePath=N'{9}',ListItemName = N'{10}',
                                                         ListItemId = {11} , SiteCollectionURL = N'{12}', WebURL = N'{13}' , ListName = N'{14}' , ObjectType = N'{15}' ,ObjectName = N'{16}' ,MonetaryValue = {17}, 
                                                        Count = {18} ,Compliance = N'{19}' ,AbsolutePathChecksum = N'{20}' ,AbsolutePathLength = {21}
                                                         where AbsolutePathChecksum = N'{20}' and AbsolutePathLength = {21} and AbsolutePath = N'{9}'
                            end try
                            begin catch
                            end catch
                        end
                        else
                        begin 
                            begin try
                                Insert Into [tblSharePointSensitiveData] (_when, CentralAdminURL, ClassificationType ,RiskLevel, DataOwner,
                                                         InsertionTime,Confidence,ProfileId,LastAccessTime,AbsolutePath,ListItemName,
                                                         ListItemId , SiteCollectionURL, WebURL , ListName , ObjectType ,ObjectName ,MonetaryValue , 
                                                        Count,Compliance ,AbsolutePathChecksum ,AbsolutePathLength)
                                        Values ('{0}' , N'{1}',  N'{2}',{3}, N'{4}', '{5}', N'{6}', {7}, '{8}',N'{9}', N'{10}',  {11} , N'{12}',  N'{13}' ,N'{14}' , N'{15}' , N'{16}' , {17}, 
                                                        {18} , N'{19}' , N'{20}' , {21});
                            end try
                            begin catch
                            end catch
                        end", Convert.ToString(patterns.LastClassifyTime).Replace("'", "''"), patterns.SharePointServer.Replace("'", "''"), strPatternNames.Replace("'", "''")
                , lRiskLevelValue.ToString(), patterns.DataOwner.ToString().Replace("'", "''"), ResultInsertionTime.Replace("'", "''"), "", Convert.ToInt64(patterns.ProfileId), patterns.LastModificationTime.ToString().Replace("'", "''"),
                  patterns.AbsolutePath.ToString().Replace("'", "''"), patterns.ListItemName.ToString().Replace("'", "''"), Convert.ToInt64(patterns.ListItemId),
                  patterns.SiteCollectionURL.Replace("'", "''"), patterns.WebURL.Replace("'", "''"), patterns.ListName.ToString().Replace("'", "''"), patterns.ObjectType.ToString().Replace("'", "''"),
                  patterns.ObjectName.ToString().Replace("'", "''"), lMonetaryValue, lExtCount, templateNames.Replace("'", "''"), AbsolutePathChecksum, AbsolutePathLength) + ";";
            }
            catch (Exception ex) { throw; }
            yield return sqlQuery;
        }

        /// <summary>
        /// Restarts the loop when it ended without cancellation while still running. This covers
        /// the worker returning after a caught exception.
        /// </summary>
        private void _bgWorkerInsertToSql_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                if (!e.Cancelled && m_bIsThreadRunning)
                {
                    _bgWorkerInsertToSql.RunWorkerAsync();
                }
            }
            catch (Exception ex)
            {
                WriteErrorLog("RunWorkerCompleted Catch : Error : " + ex.Message);
            }
        }
        /// <summary>
        /// Only clears the flag. The worker finishes its current step, sees the flag at the next
        /// check and ends, and RunWorkerCompleted then doesn't restart it.
        /// </summary>
        public void StopSQLInsertion()
        {
            try
            {
                m_bIsThreadRunning = false;
            }
            catch (Exception ex)
            {
                WriteErrorLog("Function Name : StopSQLInsertion , Error :" + ex.Message);
            }
        }
        /// <summary>
        /// Closes and disposes. Errors are logged, and the result is true either way.
        /// </summary>
        private bool CloseSQLConnection(SqlConnection ObjSqlConnection)
        {
            bool Return = true;
            try
            {
                ObjSqlConnection.Close();
                ObjSqlConnection.Dispose();
            }
            catch (Exception ex)
            {
                WriteErrorLog("Function Name : CloseSQLConnection , Error :" + ex.Message);
            }
            return Return;
        }
        /// <summary>
        /// Reports whether dbinfo.dat's write time changed since the last recorded value and
        /// records the new time, so each change is reported once. Errors give false.
        /// </summary>
        private bool bIsFileUpdate()
        {
            bool bIsFileUpdate = false;
            try
            {
                FileInfo objFileInfo = new FileInfo(m_DllFolderPath + @"\dbinfo.dat");
                if (m_FileLastUpdateTime != objFileInfo.LastWriteTime)
                {
                    bIsFileUpdate = true;
                    m_FileLastUpdateTime = objFileInfo.LastWriteTime;
                }

            }
            catch (Exception ex)
            {
                WriteErrorLog("Function Name : bIsFileUpdate , Error :" + ex.Message);
            }
            return bIsFileUpdate;
        }
        /// <summary>
        /// Ensures the profile's database and its three tables exist. It first connects to the
        /// server without a database and creates the database if sys.databases lacks it. It then
        /// connects to that database and creates tblSharePointSensitiveData, tblSPErrorInfo and
        /// SharePointServerDetails if missing, each in its own try with errors swallowed. Finally
        /// it refreshes both table flags.
        /// </summary>
        private void CreateDestinationDB(string m_ProfileName)
        {
            try
            {
                // Settings are loaded here only when none are present. The drain has already
                // loaded this profile's settings before calling.
                if (m_DBInfo == null || m_DBInfo.ServerName == null)
                {
                    ReadDBInfo_forMultipleDB(m_ProfileName);
                }
                if (m_DBInfo != null)
                {
                    #region Create DB if not exist

                    try
                    {
                        SqlConnectionStringBuilder sb = new SqlConnectionStringBuilder
                        {
                            DataSource = m_DBInfo.ServerName,
                            IntegratedSecurity = m_DBInfo.WindowsAuthentication,
                            UserID = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.UserName,
                            Password = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.Password,
                        };
                        string connString = sb.ConnectionString.Replace("Integrated Security=True", "Integrated Security=SSPI");
                        using (SqlConnection sqlConn = new SqlConnection(connString.TrimEnd(';') + ";Connection TimeOut=300"))
                        {
                            using (SqlCommand sqlComm = new SqlCommand())
                            {
                                sqlComm.Connection = sqlConn;
                                sqlComm.CommandTimeout = 180;
                                // A newly created connection is closed, so this body always runs.
                                if (sqlConn.State != ConnectionState.Open)
                                {
                                    sqlConn.Open();
                                    string strDBName = m_DBInfo.DatabaseName ?? string.Empty;
                                    // The existence test takes the name as a parameter, but CREATE
                                    // DATABASE can't. The name is therefore put in double quotes
                                    // with inner quotes doubled, so a name my"db becomes "my""db".
                                    sqlComm.CommandText = " IF  NOT EXISTS (SELECT * FROM sys.databases  WHERE name = @DBName)    CREATE DATABASE \"" + strDBName.Replace("\"", "\"\"") + "\" ;";
                                    sqlComm.Parameters.AddWithValue("@DBName", strDBName);
                                    sqlComm.ExecuteNonQuery();
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        WriteErrorLog("Function Name : DB Creation Failed with  , UserName : " + m_DBInfo.UserName + " , DB Name : " + m_DBInfo.DatabaseName);
                    }

                    #endregion

                    #region Create Success Data Table if not exist
                    SqlConnectionStringBuilder sb2 = new SqlConnectionStringBuilder
                    {
                        DataSource = m_DBInfo.ServerName,
                        InitialCatalog = m_DBInfo.DatabaseName,
                        IntegratedSecurity = m_DBInfo.WindowsAuthentication,
                        UserID = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.UserName,
                        Password = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.Password,
                    };

                    string connString2 = sb2.ConnectionString.Replace("Integrated Security=True", "Integrated Security=SSPI");
                    using (SqlConnection sqlConn = new SqlConnection(connString2.TrimEnd(';') + ";Connection TimeOut=300"))
                    {
                        using (SqlCommand sqlComm = new SqlCommand())
                        {
                            sqlComm.Connection = sqlConn;
                            sqlComm.CommandTimeout = 180;
                            // A newly created connection is closed, so the table creation always
                            // runs.
                            if (sqlConn.State != System.Data.ConnectionState.Open)
                            {
                                sqlConn.Open();
                                string strtblName = "tblSharePointSensitiveData";
                                try
                                {
                                    // sysobjects with uid = 1 finds only the dbo-owned table.
                                    // AbsolutePathChecksum and AbsolutePathLength are NOT NULL,
                                    // and every upsert from GetQuery supplies them. The indexes
                                    // are created only together with the table.
                                    string strSP_Success_DataTable = "IF NOT EXISTS( SELECT [id] FROM dbo.sysobjects WHERE name = N'" + strtblName + "' AND uid = 1 ) " + Environment.NewLine +
                                        "BEGIN " + Environment.NewLine +
                                        "CREATE TABLE [dbo].[" + strtblName + "] ([Id] [int] IDENTITY(1,1) NOT NULL, " + Environment.NewLine +
                                        " [_When][datetime] NULL," +
                                        "    [CentralAdminURL]  [nvarchar](256) NULL," +
                                        "    [ClassificationType]  [nvarchar](max) NULL," +
                                        "    [RiskLevel]  [bigint] NOT NULL," +
                                        "    [DataOwner] [nvarchar](256) NULL," +
                                        "    [InsertionTime]  [datetime] NULL," +
                                        "    [Confidence]  [nvarchar](max) NULL," +
                                        "    [ProfileId] [int] NULL, " + Environment.NewLine +
                                        " [LastAccessTime]  [datetime] NULL," +
                                        "    [AbsolutePath]  [nvarchar](max) NULL," +
                                        "    [ListItemName]  [nvarchar](256) NULL," +
                                        "    [ListItemId] [int] NULL, " + Environment.NewLine +
                                        " [SiteCollectionURL]  [nvarchar](256) NULL," +
                                        "    [WebURL] nvarchar(1024) NULL ,  " +
                                        " [ListName] nvarchar(256) NULL ,  " +
                                        " [ObjectType] nvarchar(256) NULL , " +
                                        "  [ObjectName] nvarchar(256) NULL , " +
                                        "  [MonetaryValue]  bigint NULL , " +
                                        "   [Count]  [int] NULL," +
                                        "    [Compliance]  [nvarchar](max) NULL," +
                                        "    [AbsolutePathChecksum]  [nvarchar](400) NOT NULL," +
                                        "    [AbsolutePathLength]  [int] NOT NULL , " +
                                        " [ReservedStr1] nvarchar(1024) NULL , " +
                                        "  [ReservedStr2] nvarchar(400) NULL , " +
                                        "  [ReservedInt1] int NULL , " +
                                        "  [ReservedInt2] bigint NULL , " +
                                        "  [ReservedDateTime] datetime NULL , " +
                                        "CONSTRAINT [PK_" + strtblName + "] PRIMARY KEY CLUSTERED " + Environment.NewLine +
                                        "( " + Environment.NewLine +
                                        "[Id] ASC " + Environment.NewLine +
                                        ") WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = ON, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) " + Environment.NewLine +
                                        ") " + Environment.NewLine +

                                        "CREATE NONCLUSTERED INDEX IX_tblSharePointSensitiveData_CAURL ON tblSharePointSensitiveData ([CentralAdminURL]) " + Environment.NewLine +
                                        "CREATE NONCLUSTERED INDEX IX_tblSharePointSensitiveData_ObjectName ON tblSharePointSensitiveData ([ObjectName]) " + Environment.NewLine +
                                        "CREATE NONCLUSTERED INDEX IX_tblSharePointSensitiveData_SiteCollection ON tblSharePointSensitiveData ([SiteCollectionURL]) " + Environment.NewLine +
                                        "CREATE NONCLUSTERED INDEX IX_tblSharePointSensitiveData_RiskLevel ON tblSharePointSensitiveData ([RiskLevel]) " + Environment.NewLine +
                                        "CREATE NONCLUSTERED INDEX IX_tblSharePointSensitiveData_MonetaryValue ON tblSharePointSensitiveData ([MonetaryValue]) " + Environment.NewLine +
                                        "CREATE NONCLUSTERED INDEX IX_tblSharePointSensitiveData_ListItemId ON tblSharePointSensitiveData ([ListItemId]) " + Environment.NewLine +
                                        "CREATE NONCLUSTERED INDEX IX_tblSharePointSensitiveData_AbsPathChecksum ON tblSharePointSensitiveData ([AbsolutePathChecksum] ASC,  [AbsolutePathLength] ASC) INCLUDE(AbsolutePath) " + Environment.NewLine +
                                        "CREATE NONCLUSTERED INDEX IX_tblSharePointSensitiveData_ListName ON tblSharePointSensitiveData ([ListName]) INCLUDE(ClassificationType , Compliance , WebURL) " + Environment.NewLine +
                                        "END " + Environment.NewLine + Environment.NewLine;

                                    sqlComm.CommandText = strSP_Success_DataTable;
                                    sqlComm.ExecuteNonQuery();
                                }
                                catch (Exception ex)
                                {
                                }

                                try
                                {
                                    strtblName = "tblSPErrorInfo";
                                    // Column order through Criticality must match
                                    // CreateColumnInSPFailedDataTable because the bulk copy maps
                                    // by position. The reserved columns at the end receive NULL.
                                    string strSP_Failed_DataTable = "IF NOT EXISTS( SELECT [id] FROM dbo.sysobjects WHERE name = N'" + strtblName + "' AND uid = 1 ) " + Environment.NewLine +
                                        "BEGIN " + Environment.NewLine +
                                        "CREATE TABLE [" + strtblName + "] ([Id] [int] IDENTITY(1,1) NOT NULL, " + Environment.NewLine +
                                        "[ProfileId] [int] NULL, " + Environment.NewLine +
                                        "[CentralAdminURL]  [nvarchar](256) NULL, " +
                                        "    [ClassifierType] [nvarchar](50) NULL, " + Environment.NewLine +
                                        "[AgentServer] [nvarchar](256) NULL, " + Environment.NewLine +
                                        "[AbsolutePath] [nvarchar](max) NULL, " + Environment.NewLine +
                                        "[ListItemName] [nvarchar](256) NULL, " + Environment.NewLine +
                                        "[ListItemId] [int] NULL, " + Environment.NewLine +
                                        "[SiteCollectionURL]  [nvarchar](256) NULL, " +
                                        "  [WebURL]  [nvarchar](1024) NULL, " +
                                        "  [ListName]  [nvarchar](256) NULL, " +
                                        "  [ObjectType]  [nvarchar](256) NULL, " +
                                        "  [ObjectName]  [nvarchar](256) NULL, " +
                                        "  [ErrorMessage] [nvarchar](4000) NULL, " + Environment.NewLine +
                                        "[ErrorTime] [datetime] NULL, " + Environment.NewLine +
                                        "[Criticality] [nvarchar](50) NULL, " + Environment.NewLine +
                                        "[ReservedInt1] [int] NULL, " + Environment.NewLine +
                                        "[ReservedInt2] [int] NULL, " + Environment.NewLine +
                                        "[ReservedStr1] [nvarchar](2048) NULL, " + Environment.NewLine +
                                        "[ReservedStr2] [nvarchar](max) NULL, " + Environment.NewLine +
                                        "[ReservedDateTime] datetime NULL , " +
                                        "CONSTRAINT [PK_" + strtblName + "] PRIMARY KEY CLUSTERED " + Environment.NewLine +
                                        "( " + Environment.NewLine +
                                        "[Id] ASC " + Environment.NewLine +
                                        ") WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = ON, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) " + Environment.NewLine +
                                        ") " + Environment.NewLine +

                                        "CREATE NONCLUSTERED INDEX IX_tblSPErrorInfo_ListItemId ON tblSPErrorInfo ([ListItemId])" +
                                        "CREATE NONCLUSTERED INDEX IX_tblSharePointSensitiveData_SiteCollection ON tblSharePointSensitiveData ([SiteCollectionURL]) " + Environment.NewLine +
                                        "CREATE NONCLUSTERED INDEX IX_tblSharePointSensitiveData_WebURL ON tblSharePointSensitiveData ([WebURL]) " + Environment.NewLine +
                                        "CREATE NONCLUSTERED INDEX IX_tblSPErrorInfo_ListName ON tblSPErrorInfo ([ListName])" +
                                        "END " + Environment.NewLine + Environment.NewLine;

                                    sqlComm.CommandText = strSP_Failed_DataTable;
                                    sqlComm.ExecuteNonQuery();
                                }
                                catch (Exception ex)
                                {
                                }
                                try
                                {
                                    strtblName = "SharePointServerDetails";
                                    // The server name is the primary key without IGNORE_DUP_KEY,
                                    // which is why the inserts test for its existence first.
                                    sqlComm.CommandText = " IF  NOT EXISTS (SELECT * FROM sys.tables WHERE name = N'" + strtblName + "')   begin CREATE TABLE [dbo].[" + strtblName + "](   " +
                                        "[SharePointServer] [nvarchar](1024) NOT NULL,  " +
                                        "CONSTRAINT [PK_" + strtblName + "] PRIMARY KEY CLUSTERED (   [SharePointServer] ASC ) WITH   (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON)   ON [PRIMARY]) ON [PRIMARY] End";
                                    sqlComm.ExecuteNonQuery();
                                }
                                catch (Exception ex)
                                {

                                }
                            }
                        }
                        // Run on the connection to the profile's own database, so the flags
                        // describe that database.
                        m_bIsSPSuccessTableExist = CheckTableExistance(sqlConn, "tblSharePointSensitiveData");
                        m_bIsSPFailedTableExist = CheckTableExistance(sqlConn, "tblSPErrorInfo");
                    }
                    #endregion
                }
            }
            catch (Exception ex)
            {
                WriteErrorLog("Function Name : CreateDestinationDB , Error :" + ex.Message);
            }
        }

        /// <summary>
        /// Appends a timestamped query and a separator line to dumpquery\&lt;filename&gt; under
        /// ExecutionPath, but only when that folder already exists. Creating the folder turns query
        /// logging on, and all errors are swallowed.
        /// </summary>
        public static void DumpQueryLog(string query, string filename = "spquery.log")
        {
            try
            {
                string dumpquerypath = string.Empty;
                string exepath = ExecutionPath;
                dumpquerypath = exepath.TrimEnd('\\') + "\\dumpquery";
                string newLine = "\r\n////////////////////////////////////////////////////////////\r\n\r\n";
                var now = "[" + DateTime.Now.ToString() + "]";
                if (Directory.Exists(dumpquerypath))
                {
                    File.AppendAllText(dumpquerypath + "\\" + filename, now + "\r\n      " + query + newLine + Environment.NewLine);
                }
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Appends one timestamped line to SharePoint_SQLInsertion_log.txt in m_LogFolderpath, only
        /// when an AddSPDBLog folder exists under ExecutionPath. After each write it deletes every
        /// .txt file in the log folder larger than 1 MB, the log itself included, so the log
        /// restarts empty instead of growing. Errors are swallowed, so logging can't stop the
        /// caller.
        /// </summary>
        private void WriteErrorLog(string Error)
        {
            try
            {
                string logSwitchPath = string.Empty;
                string exepath = ExecutionPath;
                logSwitchPath = exepath.TrimEnd('\\') + "\\AddSPDBLog";
                if (Directory.Exists(logSwitchPath))
                {
                    File.AppendAllText(m_LogFolderpath + "\\SharePoint_SQLInsertion_log.txt",
                    DateTime.Now.ToString() + "      " + Error + Environment.NewLine);


                    IEnumerable<string> logFiles = Directory.EnumerateFiles(m_LogFolderpath, "*.txt");
                    foreach (string s in logFiles)
                    {

                        // File.Exists covers a file removed between listing and the size check.
                        if (File.Exists(s) && GetFileSizeInMB(s) > 1.0)
                        {
                            File.Delete(s);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Divides the byte length by 1024 twice, so 1,572,864 bytes gives 1.5. Errors give 0, and
        /// WriteErrorLog then never deletes that file.
        /// </summary>
        private double GetFileSizeInMB(string str_FilePath)
        {
            double dLen = 0;
            try
            {
                FileInfo info = new FileInfo(str_FilePath);
                long bytes = info.Length;
                dLen = bytes / 1024f / 1024f;
            }
            catch (Exception ex)
            {
                WriteErrorLog("Function Name : GetFileSizeInMB , Error :" + ex.Message);
            }
            return dLen;
        }
        #endregion
    }
}
