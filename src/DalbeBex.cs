/*
 * Runs as a hosted background service that reads scheduled notebook jobs from a PostgreSQL table,
 * turns them into trigger items, and runs papermill and nbconvert when each one fires. The
 * constructor decrypts the connection settings from appsettings.json and reads the schema name
 * from schema.json, and every later SQL statement quotes that schema. ExecuteAsync starts a
 * BackgroundWorker that builds the scheduler through loadItems, which serializes the table rows to
 * XML with PsqlToXML and parses them back into trigger items wired to OnTrigger. OnTrigger runs
 * each notebook on a new task, checks that the HTML outputs exist, then records them through
 * Update_tbl_scheduler and AddSchedulerhistory. The lTaskRunning flag is shared between the
 * ExecuteAsync loop and the trigger tasks.
 */
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;
using NpgsqlTypes;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UIFunctionality;
using UIFunctionality.Common;
using UIFunctionality.lib;
using Task = System.Threading.Tasks.Task;
using TaskScheduler = UIFunctionality.Common.TaskScheduler;

namespace DalbeBex
{
    public class DalbeBex : BackgroundService
    {

        /// <summary>
        /// Replaced on each worker run; Worker_DoWork disables the previous instance before
        /// assigning a new one.
        /// </summary>
        private TaskScheduler _taskScheduler = null;
        /// <summary>
        /// Written only by StopAsync and read only by Worker_DoWork's wait loop, both under
        /// _shutdownLock.
        /// </summary>
        private bool _shutdownFlag;
        private readonly object _shutdownLock = new object();
        #region file declaration
        /// <summary>
        /// Built once from the decrypted settings; its ConnectionString seeds every connection, and
        /// AddSchedulerhistory also runs its project lookup through it.
        /// </summary>
        DbModel dbModel;
        /// <summary>
        /// Shared connection, opened and closed inside PsqlToXML; the job-recording methods create
        /// their own instead, since they run on trigger tasks.
        /// </summary>
        NpgsqlConnection conn;
        /// <summary>
        /// Base directory of the app; schema.json and the Logs folder are resolved against it.
        /// </summary>
        string strAppPath = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Set true by RunService and false at the end of each trigger task; the ExecuteAsync loop
        /// continues only while it is false.
        /// </summary>
        bool lTaskRunning = false;
        /// <summary>
        /// Empty until the constructor reads schema.json; it is spliced between double quotes into
        /// each SQL text as the schema qualifier.
        /// </summary>
        string sSchema = String.Empty;

        #endregion

        public DalbeBex()
        {
            // Settings come from appsettings.json in the app's base directory, read directly
            // rather than through the host configuration, into the conn and WorkerOptions classes
            // below.
            string filename = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json");
            var data = JsonConvert.DeserializeObject<conn>(File.ReadAllText(filename));
            _shutdownFlag = false;
            // Every value except Port goes through Secure.Decrypt, so appsettings.json must hold
            // Base64 ciphertext for them; a value that cannot be decoded throws here and the
            // service cannot be constructed.
            dbModel = new DbModel(Secure.Decrypt(data.WorkerOptions.Host), data.WorkerOptions.Port, Secure.Decrypt(data.WorkerOptions.Username), Secure.Decrypt(data.WorkerOptions.Password), Secure.Decrypt(data.WorkerOptions.Database));
            this.conn = new NpgsqlConnection(dbModel.ConnectionString());
            // GetSchema catches its own errors and returns an unfilled Schema, so a missing or
            // broken schema.json is logged rather than thrown.
            sSchema = GetSchema().SchemaName;
        }
        #region GrantPermission
        /// <summary>
        /// Runs cmd as a bash -c script and blocks until it exits; the exit code is not checked.
        /// </summary>
        private void GrantPermission(string cmd)
        {
            // cmd is wrapped in double quotes after -c, so its own double quotes are
            // backslash-escaped: echo "x" becomes -c "echo \"x\"".
            var escapedArgs = cmd.Replace("\"", "\\\"");

            var processInfo = new Process()
            {
                StartInfo = new ProcessStartInfo
                {
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    FileName = "/bin/bash",
                    Arguments = $"-c \"{escapedArgs}\""
                }
            };

            using (var process = processInfo)
            {
                process.Start();
                process.WaitForExit();
            }
        }
        #endregion
        /// <summary>
        /// Reads schema.json from the app directory into a Schema; on a missing file or any read or
        /// parse error it logs and returns the freshly created Schema instead of throwing.
        /// </summary>
        private Schema GetSchema()
        {
            Schema sh = new Schema();
            try
            {
                string schemaName = Path.Combine(strAppPath, "schema.json");
                if (File.Exists(schemaName))
                {
                    string outJson = File.ReadAllText(schemaName);
                    sh = JsonConvert.DeserializeObject<Schema>(outJson);
                    writeInfoLogEntry("SCHEMA FOUND : " + sh.SchemaName);
                }
                else
                {
                    writeInfoLogEntry("SCHEMA ERROR : schema.json is missing");
                }
            }
            catch (Exception e)
            {
                writeInfoLogEntry("GET SCHEMA ERROR : " + e.Message);
            }

            return sh;
        }



        /// <summary>
        /// Setting the flag ends the worker's wait loop shortly after; base.StopAsync then cancels
        /// ExecuteAsync's token and waits for it.
        /// </summary>
        public override async Task StopAsync(CancellationToken cancellationToken)
        {

            lock (_shutdownLock)
            {

                _shutdownFlag = true;

            }

            await base.StopAsync(cancellationToken);

        }

        /// <summary>
        /// RunService sets lTaskRunning before the delay, so after 30 s the loop ends unless a
        /// trigger task has cleared the flag meanwhile. In that case another worker with a new
        /// scheduler is started, and it disables the previous scheduler. Cancelling the token ends
        /// the delay with TaskCanceledException.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested && !lTaskRunning)
            {
                // The numbered log markers 1 to 5 trace the startup path through ExecuteAsync,
                // RunService, Worker_DoWork, loadItems and the parse step in loadItems.
                writeInfoLogEntry("1");
                RunService();

                await Task.Delay(30000, stoppingToken);

            }

        }

        /// <summary>
        /// The BackgroundWorker runs Worker_DoWork on a thread-pool thread, so this method returns
        /// at once and ExecuteAsync goes straight into its delay.
        /// </summary>
        private void RunService()
        {
            writeInfoLogEntry("2");
            lTaskRunning = true;
            var worker = new System.ComponentModel.BackgroundWorker();
            worker.DoWork += Worker_DoWork;
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Disables the previous scheduler, if any, then builds and fills a new one and enables it.
        /// It then holds this thread, checking the shutdown flag every 100 ms until StopAsync sets
        /// it.
        /// </summary>
        private void Worker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            writeInfoLogEntry("3");
            // A reload replaces the scheduler, so the one it replaces stops firing.
            if (_taskScheduler != null)
            {
                _taskScheduler.Enabled = false;
            }
            _taskScheduler = new TaskScheduler();
            // Items are added while the new scheduler is still disabled, and it is enabled only
            // after loadItems returns.
            loadItems();
            _taskScheduler.Enabled = true;

            bool flagCopy;

            // The worker thread stays here for the life of the service; the flag is copied inside
            // the lock so its read is ordered with StopAsync's write.
            do
            {
                lock (_shutdownLock)
                {
                    flagCopy = _shutdownFlag;
                }

                Thread.Sleep(100);
            }
            while (!flagCopy);
        }

        public override void Dispose()
        {
        }


        #region Update_tbl_scheduler 
        /// <summary>
        /// Called from a trigger task once every output HTML exists. It reads the job's projectid,
        /// stores the comma-joined output paths and the current local time on the scheduler row,
        /// then writes history rows through AddSchedulerhistory.
        /// </summary>
        private void Update_tbl_scheduler(string opFileDir, string jobId)
        {
            writeInfoLogEntry("Update Table");
            // Jobs finish on their own tasks, so each call uses a connection of its own.
            using NpgsqlConnection conn = new NpgsqlConnection(dbModel.ConnectionString());
            string sProjectid = string.Empty;
            // If several rows share the jobid, the last row read supplies the projectid; if none
            // match, it stays empty.
            string sqlStr = "SELECT opdir,projectid FROM \"" + sSchema + "\".\"tbl_scheduler\" WHERE jobid=@JobId";
            using (NpgsqlCommand myCommand = new NpgsqlCommand(sqlStr, conn))
            {
                myCommand.Parameters.Add(new NpgsqlParameter("@JobId", jobId));
                conn.Open();
                NpgsqlDataReader dr = myCommand.ExecuteReader(CommandBehavior.Default);
                while (dr.Read())
                {
                    sProjectid = dr[1].ToString();
                }
                conn.Close();
            }
            using (NpgsqlCommand cmd = new NpgsqlCommand())
            {
                cmd.CommandText = "UPDATE \"" + sSchema + "\".\"tbl_scheduler\" SET opdir=@OpDir,triggerdate=@TriggerDate WHERE jobid = @JobId";

                NpgsqlParameter p1 = new NpgsqlParameter("@OpDir", opFileDir);
                // DateTime.Now is local time, the same clock that the history start and end times
                // are converted to.
                NpgsqlParameter p2 = new NpgsqlParameter("@TriggerDate", DateTime.Now);
                NpgsqlParameter p3 = new NpgsqlParameter("@JobId", jobId);
                cmd.Parameters.Add(p1);
                cmd.Parameters.Add(p2);
                cmd.Parameters.Add(p3);
                cmd.Connection = conn;
                conn.Open();
                int res = cmd.ExecuteNonQuery();
                conn.Close();
                if (res > 0)
                {
                    writeInfoLogEntry("Update Op Psql " + res);
                }

            }
            writeInfoLogEntry("Run AddSchedulerhistory");
            // Runs after the UPDATE because the history INSERT copies triggerdate from the
            // scheduler row, so it picks up the value just written.
            AddSchedulerhistory(jobId, opFileDir, sProjectid);
        }
        #endregion
        #region AddSchedulerhistory
        /// <summary>
        /// Writes one history row per comma-separated output path, with a status from the matching
        /// executed notebook: FAIL if it contains papermill-error-cell, SUCCESS otherwise, or
        /// PENDING if the notebook is not found. With more than one path it also sets the scheduler
        /// row's status to the count. An exception ends the remaining rows and is only logged.
        /// </summary>
        private void AddSchedulerhistory(string jobId, string opFileDir, string projectid)
        {
            writeInfoLogEntry("Add Scheduler History");
            // Jobs finish on their own tasks, so each call uses a connection of its own.
            using NpgsqlConnection conn = new NpgsqlConnection(dbModel.ConnectionString());
            // These are reset for each file, so a PENDING file records DateTime's default.
            DateTime startTime = new DateTime();
            DateTime endTime = new DateTime();
            try
            {

                string status = string.Empty;
                int i = 0;
                // Example: "a.html,b.html" gives two entries; empty entries such as those from
                // ",," are dropped, so an empty opFileDir writes no rows.
                string[] opNameChk = opFileDir.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                if (opNameChk != null && opNameChk.Length > 0)
                {
                    for (var j = 0; j < opNameChk.Length; j++)
                    {
                        startTime = new DateTime();
                        endTime = new DateTime();
                        ProjectInfo info = new ProjectInfo();
                        SSHClientInfo sshInfo = new SSHClientInfo();
                        // If several project rows match, the fields below come from the last one.
                        string sqlStr = "SELECT * FROM \"" + sSchema + "\".\"tbl_projectdetails\" where projectid = @ProjectId";
                        NpgsqlParameter[] sqlParams = new NpgsqlParameter[] { new NpgsqlParameter("@ProjectId", NpgsqlDbType.Unknown) { Value = projectid } };
                        DataTable dtPro = dbModel.ExecuteSelectCommand(sqlStr, sqlParams);
                        if (dtPro != null && dtPro.Rows.Count > 0)
                        {
                            foreach (DataRow dt in dtPro.Rows)
                            {
                                info.ProjectId = dt["projectid"].ToString();
                                info.ProjectName = dt["projectname"].ToString();
                                info.ProjectPath = dt["projectpath"].ToString();
                                info.BralarixServiceUrl = dt["bralarixserviceurl"].ToString();
                                info.GitRepoURL = dt["giturl"].ToString();
                                info.GitUsername = dt["gitusername"].ToString();
                                info.GitPassword = dt["gitpassword"].ToString();
                                info.GitEmail = dt["gitemail"].ToString();
                                // Only the exact text Y marks a Windows project; any other value
                                // takes the SSH branch.
                                info.IsWindows = dt["iswindows"].ToString() == "Y";
                                sshInfo.IPAddress = dt["sship"].ToString();
                                sshInfo.UserName = dt["sshusername"].ToString();
                                sshInfo.Password = dt["sshpwd"].ToString();
                                sshInfo.HostName = dt["sshhostname"].ToString();
                                info.SSHClientInfo = sshInfo;
                            }

                        }

                        if (info.IsWindows)
                        {
                            // Each HTML output has an executed .ipynb beside it with the same base
                            // name, whose papermill metadata gives the run's start and end times.
                            if (File.Exists(opNameChk[j].Replace(".html", ".ipynb")))
                            {
                                JObject obj = JObject.Parse(File.ReadAllText(opNameChk[j].Replace(".html", ".ipynb")));
                                JToken endTimeToken = obj["metadata"]["papermill"]["end_time"];
                                DateTimeOffset endTimeOffset = DateTimeOffset.Parse(endTimeToken.ToString());
                                // DateTimeOffset.DateTime drops the offset and has Unspecified
                                // kind, which ToLocalTime treats as UTC.
                                endTime = TimeZone.CurrentTimeZone.ToLocalTime(endTimeOffset.DateTime);
                                JToken startTimeToken = obj["metadata"]["papermill"]["start_time"];
                                DateTimeOffset startTimeOffset = DateTimeOffset.Parse(startTimeToken.ToString());
                                startTime = TimeZone.CurrentTimeZone.ToLocalTime(startTimeOffset.DateTime);
                                string fileData = File.ReadAllText(opNameChk[j].Replace(".html", ".ipynb"));
                                // The notebook is read again as text to search for the error-cell
                                // marker.
                                status = fileData.Contains("papermill-error-cell") ? "FAIL" : "SUCCESS";
                            }
                            else
                            {
                                status = "PENDING";
                            }
                        }
                        else
                        {
                            // Non-Windows projects are checked over SSH with the project's stored
                            // credentials instead of the local file system.
                            SSHManager sshManager = new SSHManager();
                            if (sshManager.DirectoryOrFileExists(sshInfo.IPAddress, sshInfo.UserName, sshInfo.Password, opNameChk[j].Replace(".html", ".ipynb")))
                            {
                                string data = SSHManager.ReadFileContent(sshInfo.IPAddress, sshInfo.UserName, sshInfo.Password, opNameChk[j].Replace(".html", ".ipynb"), false);
                                JObject obj = JObject.Parse(data);
                                JToken endTimeToken = obj["metadata"]["papermill"]["end_time"];
                                DateTimeOffset endTimeOffset = DateTimeOffset.Parse(endTimeToken.ToString());
                                endTime = TimeZone.CurrentTimeZone.ToLocalTime(endTimeOffset.DateTime);
                                JToken startTimeToken = obj["metadata"]["papermill"]["start_time"];
                                DateTimeOffset startTimeOffset = DateTimeOffset.Parse(startTimeToken.ToString());
                                startTime = TimeZone.CurrentTimeZone.ToLocalTime(startTimeOffset.DateTime);
                                // Unlike the Windows branch, the marker is searched in the HTML
                                // file itself, opNameChk[j], not in the notebook.
                                string fileData = SSHManager.ReadFileContent(sshInfo.IPAddress, sshInfo.UserName, sshInfo.Password, opNameChk[j], false);
                                status = fileData.Contains("papermill-error-cell") ? "FAIL" : "SUCCESS";
                            }
                            else
                            {
                                status = "PENDING";
                            }
                        }


                        // Counts the paths processed, for the summary status written below.
                        i++;
                        using (NpgsqlCommand cmd = new NpgsqlCommand())
                        {
                            string subJobId = Guid.NewGuid().ToString();
                            // The schema, the new subjob id and both times are formatted into the
                            // SQL text. The times use the sortable ISO 8601 form, which reads the
                            // same under any culture and DateStyle. The other columns are
                            // copied from the job's scheduler row, so no history row is written
                            // when the jobid has no row.
                            cmd.CommandText = string.Format(@"INSERT INTO ""{0}"".""tbl_schdulerhistory""(jobid, jobname, triggerdate, opdir, status,tag,iswindow,subjobid,starttime,endtime,projectid)
                                        select jobid,tagname as jobname,triggerdate,@OpDir as opdir,@Status as status,tag,iswindow,'{1}' as subjobid,'{2:s}' as starttime,'{3:s}' as endtime,projectid from ""{4}"".""tbl_scheduler"" where jobid = @JobId", sSchema, subJobId, startTime, endTime, sSchema);
                            cmd.Parameters.Add(new NpgsqlParameter("@OpDir", opNameChk[j]));
                            cmd.Parameters.Add(new NpgsqlParameter("@Status", status));
                            cmd.Parameters.Add(new NpgsqlParameter("@JobId", jobId));
                            cmd.Connection = conn;
                            conn.Open();
                            int res = cmd.ExecuteNonQuery();
                            conn.Close();
                            if (res > 0)
                            {
                                writeInfoLogEntry("Add SchedulerHistory Psql " + res);
                            }
                        }
                    }
                    // With a single path the scheduler status is left unchanged. Example: three
                    // paths give i = 3 and status 3Files; this branch is reached only after at
                    // least two iterations, so i is at least 2 here.
                    if (opNameChk.Length > 1)
                    {
                        status = i > 0 ? i.ToString() + "Files" : status;
                        using (NpgsqlCommand cmd1 = new NpgsqlCommand())
                        {
                            cmd1.CommandText = "UPDATE \"" + sSchema + "\".\"tbl_scheduler\" SET status=@Status WHERE jobid = @JobId";
                            cmd1.Parameters.Add(new NpgsqlParameter("@Status", status));
                            cmd1.Parameters.Add(new NpgsqlParameter("@JobId", jobId));
                            cmd1.Connection = conn;
                            conn.Open();
                            int res = cmd1.ExecuteNonQuery();
                            conn.Close();
                            if (res > 0)
                            {
                                writeInfoLogEntry("Update Scheduler Status Psql " + res);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                writeInfoLogEntry("Update JobStatus Exception" + ex.Message);
            }
        }
        #endregion
        #region loadItems
        /// <summary>
        /// Fills the current _taskScheduler from the scheduler table by a round trip through XML; a
        /// parse failure is logged and leaves the scheduler without items.
        /// </summary>
        private void loadItems()
        {
            writeInfoLogEntry("4");
            string schedulerXml = string.Empty;
            try
            {
                schedulerXml = PsqlToXML();
                try
                {
                    writeInfoLogEntry("5");
                    var triggerItems = TaskScheduler.TriggerItemCollection.FromXML(schedulerXml);
                    // Every item gets OnTrigger as its handler.
                    _taskScheduler.TriggerItems.AddRange(triggerItems, OnTrigger);
                }
                catch (Exception ex)
                {
                    writeInfoLogEntry("Error: Can't parse config file: : " + ex.Message);
                    return;
                }

            }
            catch (Exception)
            {
                writeInfoLogEntry("Error: can't convert psql to xml ");
            }

        }

        #region PsqlToXML
        /// <summary>
        /// Reads all scheduler rows, maps each onto a TriggerItem, and serializes the whole
        /// collection with XmlSerializer so that loadItems can parse it back with FromXML. Returns
        /// an empty string when the table is empty or any error occurs.
        /// </summary>
        private string PsqlToXML()
        {
            TaskScheduler.TriggerItemCollection triggerItems = new TaskScheduler.TriggerItemCollection();
            try
            {
                conn.Open();
                NpgsqlDataAdapter da = new NpgsqlDataAdapter("SELECT * FROM \"" + sSchema + "\".\"tbl_scheduler\"", conn);
                DataTable tbl = new DataTable();
                da.Fill(tbl);
                conn.Close();

                if (tbl.Rows.Count > 0)
                {
                    foreach (DataRow row in tbl.Rows)
                    {
                        TaskScheduler.TriggerItem triggerItem = new TaskScheduler.TriggerItem();
                        // Tag is read back by OnTrigger through ToString as the comma-separated
                        // list of notebook paths.
                        triggerItem.TagName = row["tagname"];
                        triggerItem.Tag = row["tag"];
                        // These direct casts need non-null columns of exactly these types; a NULL
                        // (DBNull) throws InvalidCastException, and the catch below drops the
                        // whole load, not just this row.
                        triggerItem.StartDate = (DateTime)row["startdate"];
                        triggerItem.EndDate = (DateTime)row["enddate"];
                        triggerItem.TriggerTime = (DateTime)row["triggertime"];
                        triggerItem.Enabled = (bool)row["enabled"];
                        triggerItem.JobId = (string)row["jobid"];
                        // The array columns must hold boolean arrays, as PostgreSQL boolean[]
                        // columns do.
                        triggerItem.TriggerSettings.Monthly.Month = (bool[])row["months"];
                        triggerItem.TriggerSettings.Monthly.DaysOfMonth = (bool[])row["daysofmonth"];
                        triggerItem.TriggerSettings.Monthly.WeekDay.DayOfWeek = (bool[])row["dayofweek"];
                        triggerItem.TriggerSettings.Monthly.WeekDay.WeekNumber = (bool[])row["weeknumber"];
                        triggerItem.TriggerSettings.Weekly.DaysOfWeek = (bool[])row["weekly"];
                        var interval = row["dailyinterval"];
                        // Example: a value of 2 becomes (ushort)2; Convert.ToInt16 throws
                        // OverflowException above 32767, and a negative value wraps on the
                        // unchecked ushort cast, so -1 becomes 65535.
                        triggerItem.TriggerSettings.Daily.Interval = (ushort)Convert.ToInt16(interval);
                        triggerItem.TriggerSettings.OneTimeOnly.Active = (bool)row["onetimeonlyactive"];
                        triggerItem.TriggerSettings.OneTimeOnly.Date = (DateTime)row["onetimeonlydate"];
                        // Accepts True or False text in any case after trimming; DataRow column
                        // lookup ignores case, so this matches an isWindow or iswindow column.
                        triggerItem.IsWindow = Convert.ToBoolean(row["IsWindow"].ToString().Trim());
                        triggerItems.Add(triggerItem);
                    }
                    var _serializer = new System.Xml.Serialization.XmlSerializer(triggerItems.GetType());
                    using (var textwriter = new StringWriter())
                    {
                        _serializer.Serialize(textwriter, triggerItems);

                        return textwriter.ToString();
                    }


                }


            }
            catch (Exception exception)
            {
                writeInfoLogEntry("Error: loading Data: " + exception.Message);
            }
            return "";

        }
        #endregion

        #endregion
        #region OnTrigger
        #region GetWindowDrive
        /// <summary>
        /// Takes the text before the first volume separator in the Windows folder path, so
        /// C:\Windows gives C, whose DriveInfo name is C:\. Only the Windows branch of
        /// ExecPapermill calls it; if the path has no separator, IndexOf returns -1 and Substring
        /// throws.
        /// </summary>
        public static DriveInfo GetWindowDrive()
        {
            var driveLetter = Environment.GetFolderPath(Environment.SpecialFolder.Windows).Substring(0, Environment.GetFolderPath(Environment.SpecialFolder.Windows).IndexOf(Path.VolumeSeparatorChar));
            var drive = new DriveInfo(driveLetter);
            return drive;
        }
        #endregion
        #region QuoteArgument
        /// <summary>
        /// Wraps value in single quotes for the target shell. PowerShell doubles an inner quote, so
        /// it's becomes 'it''s'; bash cannot escape inside single quotes, so the quote is closed,
        /// an escaped quote added and reopened: 'it'\''s'.
        /// </summary>
        private static string QuoteArgument(string value, bool isWindow)
        {
            if (isWindow)
            {
                return "'" + value.Replace("'", "''") + "'";
            }
            return "'" + value.Replace("'", "'\\''") + "'";
        }
        #endregion
        #region ExecPapermill
        /// <summary>
        /// Builds, but does not run, the shell text that executes notebook s with papermill into
        /// OpFileDir/OpFilename and then converts that output to HTML in the same folder. The Unix
        /// form is a bash argument string starting with -c, the Windows form a PowerShell script
        /// block. Returns empty if building throws.
        /// </summary>
        private string ExecPapermill(string s, string OpFilename, string OpFileDir, bool isWindow)
        {
            try
            {
                string sFinal = string.Empty;
                OpFilename = Path.Combine(OpFileDir, OpFilename);

                if (isWindow == false)  // unix is running here
                {
                    // Both steps run under sudo, and && runs nbconvert only if papermill exits
                    // successfully.
                    sFinal = "-c \" sudo papermill " + QuoteArgument(s, false) + " " + QuoteArgument(OpFilename, false) + " && sudo jupyter nbconvert --output-dir=" + QuoteArgument(OpFileDir, false) + " " + QuoteArgument(OpFilename, false) + " --to html \"";
                }
                else
                {
                    var drive = GetWindowDrive();
                    var oPapermillRunner = Path.Combine(drive?.ToString()+ "Python36\\Scripts", "papermill.exe");

                    StringBuilder sb = new StringBuilder();
                    sb.Append("& " + QuoteArgument(oPapermillRunner, true) + " " + QuoteArgument(s, true) + " " + QuoteArgument(OpFilename, true) + ";");
                    // With drive C:\ the papermill path above is
                    // C:\Python36\Scripts\papermill.exe, while jupyter is resolved through PATH;
                    // the ; separator runs it even if papermill fails.
                    sb.Append("jupyter nbconvert --output-dir=" + QuoteArgument(OpFileDir, true) + " " + QuoteArgument(OpFilename, true) + " --to html;");
                    sFinal = "& {" + sb.ToString() + "}";
                }

                return sFinal;
            }
            catch (Exception ex)
            {
                writeInfoLogEntry("Error [ExecPapermill]: " + ex.Message);
            }
            return string.Empty;
        }
        #endregion
        /// <summary>
        /// Work runs on a new task, so the handler returns as soon as the task starts. For each
        /// .ipynb in the item's Tag it makes a timestamped output name in a JobsOpFiles folder
        /// beside the notebook, runs papermill and nbconvert, and collects the expected HTML path.
        /// Results are recorded only when every expected HTML exists; at the end it logs the next
        /// trigger time and clears lTaskRunning.
        /// </summary>
        private void OnTrigger(object? sender, TaskScheduler.OnTriggerEventArgs e)
        {
            new Task(() =>
            {
                try
                {
                    writeInfoLogEntry("On Trigger Task");
                    bool isWindow = e.Item.IsWindow;
                    // Entries without the .ipynb extension are skipped below and add no expected
                    // output.
                    string[] MultipleOpfiles = e.Item.Tag.ToString().Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                    if (MultipleOpfiles != null && MultipleOpfiles.Length > 0)
                    {
                        List<string> OpdirNames = new List<string>();
                        for (var i = 0; i < MultipleOpfiles.Length; i++)
                        {
                            // Example: /j/report.ipynb gives report_.ipynb, then the next line
                            // inserts a 14-digit local timestamp in yyyyMMddHHmmss form before
                            // .ipynb.
                            String OpFilename = Path.GetFileNameWithoutExtension(MultipleOpfiles[i]) + "_" + Path.GetExtension(MultipleOpfiles[i]);
                            OpFilename = Path.GetFileNameWithoutExtension(OpFilename) + DateTime.Now.ToString("yyyyMMddHHmmss") + Path.GetExtension(OpFilename);
                            // For a bare file name GetDirectoryName is empty, so the folder
                            // becomes JobsOpFiles relative to the current directory.
                            string OpFileDir = Path.Combine(Path.GetDirectoryName(MultipleOpfiles[i]), "JobsOpFiles");
                            string sCmd = string.Empty;

                            if (Path.GetExtension(MultipleOpfiles[i]) == ".ipynb")
                            {
                                // chmod runs only when this call creates the folder, not for one
                                // that already exists.
                                if (!Directory.Exists(OpFileDir))
                                {
                                    Directory.CreateDirectory(OpFileDir);
                                    if (isWindow == false) // unix is running here
                                    {
                                        GrantPermission("sudo chmod 755 " + QuoteArgument(OpFileDir, false));
                                    }
                                }
                                sCmd = ExecPapermill(MultipleOpfiles[i], OpFilename, OpFileDir, isWindow);
                                writeInfoLogEntry("Command>" + sCmd);

                                if (isWindow)
                                {
                                    writeInfoLogEntry("Is Windows" + sCmd);
                                    // sCmd is already a script block from ExecPapermill, so this
                                    // adds a second & { } layer around it.
                                    string fullcommand = "& {" + sCmd + "}";
                                    ProcessStartInfo startinfo = new ProcessStartInfo("powershell.exe", fullcommand);

                                    startinfo.CreateNoWindow = true;
                                    startinfo.WindowStyle = ProcessWindowStyle.Hidden;
                                    startinfo.UseShellExecute = false;
                                    startinfo.RedirectStandardError = true;
                                    startinfo.RedirectStandardOutput = true;
                                    startinfo.Verb = "runas";
                                    Process process = Process.Start(startinfo);

                                    // Handlers are attached before the asynchronous reads begin,
                                    // and the parameterless WaitForExit below also waits until
                                    // redirected output has been delivered to them.
                                    process.OutputDataReceived += ((sender1, e1) =>
                                    {
                                        if (e1.Data != null)
                                            writeInfoLogEntry("OutputDataReceived > " + e1.Data);
                                    });

                                    process.BeginOutputReadLine();

                                    process.ErrorDataReceived += ((sender1, e1) =>
                                    {
                                        if (e1.Data != null)
                                            writeInfoLogEntry(e1.Data);
                                    });

                                    process.BeginErrorReadLine();
                                    process.WaitForExit();
                                    process.Close();
                                }

                                else
                                {
                                    // bash receives sCmd as its raw argument string, which already
                                    // begins with -c.
                                    Process process = new Process();
                                    process.StartInfo = new ProcessStartInfo()
                                    {


                                        RedirectStandardOutput = true,
                                        RedirectStandardError = true,
                                        UseShellExecute = false,
                                        CreateNoWindow = true,
                                        WindowStyle = ProcessWindowStyle.Hidden,
                                        FileName = "bash",
                                        Arguments = sCmd,
                                        WorkingDirectory = Environment.CurrentDirectory
                                    };
                                    using (process)
                                    {
                                        process.Start();
                                        // Both streams are read to their end, then logged after
                                        // exit, with the error text prefixed.
                                        string output = process.StandardOutput.ReadToEnd();
                                        string err = process.StandardError.ReadToEnd();

                                        process.WaitForExit();
                                        if (!string.IsNullOrEmpty(output))
                                        {
                                            writeInfoLogEntry(output);
                                        }
                                        if (!string.IsNullOrEmpty(err))
                                        {
                                            writeInfoLogEntry("Error : " + err);
                                        }
                                    }
                                }
                                // nbconvert names its output after the output notebook with .html,
                                // so report_ plus timestamp .ipynb yields the same name ending in
                                // .html in OpFileDir.
                                string OpFile = Path.Combine(OpFileDir, (Path.GetFileNameWithoutExtension(OpFilename) + ".html"));
                                OpdirNames.Add(OpFile);
                                writeInfoLogEntry("opdir: " + OpFile);
                            }
                        }

                        // pathCheck ends true only if every expected HTML exists; an empty list,
                        // as when no Tag entry is a .ipynb, leaves it false and nothing is
                        // recorded.
                        bool pathCheck = false;
                        foreach (var name in OpdirNames)
                        {
                            writeInfoLogEntry("Path check >" + name);
                            if (File.Exists(name))
                            {
                                pathCheck = true;
                            }
                            else
                            {
                                pathCheck = false;
                                break;
                            }
                        }
                        if (pathCheck)
                        {
                            // The joined list is what AddSchedulerhistory later splits on commas.
                            Update_tbl_scheduler(string.Join(",", OpdirNames), e.Item.JobId);
                        }
                        else
                        {
                            writeInfoLogEntry("Task failed to run");
                        }
                    }
                }
                catch (Exception ex)
                {
                    writeInfoLogEntry("Error OnTrigger: Tag: " + e.Item.Tag.ToString() + Environment.NewLine + "Error: " + ex.Message);
                }
                // Runs whether or not the job succeeded; GetNextTriggerDateTime returning
                // DateTime.MaxValue is logged as Never.
                if (e.Item.GetNextTriggerDateTime() != DateTime.MaxValue)
                {
                    writeInfoLogEntry("OnTrigger: Tag: " + e.Item.Tag.ToString() + Environment.NewLine + "Next trigger: " + e.Item.GetNextTriggerDateTime().ToString());
                }
                else
                {
                    writeInfoLogEntry("OnTrigger: Tag: " + e.Item.Tag.ToString() + Environment.NewLine + "Next trigger: Never");
                }
                // Clearing the flag lets ExecuteAsync, if still in its delay, start another load
                // with a fresh scheduler.
                lTaskRunning = false;
            }).Start();


        }
        #endregion


        /// <summary>
        /// Appends a timestamped line to a per-day file under Logs/TaskScheduler in the app
        /// directory, named day_month_year without leading zeros or extension, so day 5 of month 3
        /// gives 5_3_ followed by the year. Any failure is swallowed, so logging never throws into
        /// the caller.
        /// </summary>
        private void writeInfoLogEntry(string Message)
        {

            try
            {

                string LogPath = Path.Combine(strAppPath, "Logs", "TaskScheduler");

                if (!Directory.Exists(LogPath))
                {
                    Directory.CreateDirectory(LogPath);
                }
                // Date and time formats follow the current culture.
                string logMsg = DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " ==> ";

                string fileName = DateTime.Now.Day.ToString() + "_" + DateTime.Now.Month.ToString() + "_" + DateTime.Now.Year.ToString();

                if (Directory.Exists(LogPath))
                {
                    StreamWriter sw = new StreamWriter(Path.Combine(LogPath, fileName), true);
                    sw.WriteLine(logMsg + Message);
                    sw.Flush();
                    sw.Close();
                }
            }
            catch (Exception)
            {

            }
        }
    }

    /// <summary>
    /// Shape of appsettings.json that the constructor deserializes: a WorkerOptions object whose
    /// values, except Port, hold Base64 text that Secure.Decrypt reads.
    /// </summary>
    public class conn
    {
        public WorkerOptions WorkerOptions { get; set; }

    }
    public class WorkerOptions
    {

        public string Host { get; set; }
        /// <summary>
        /// Passed to DbModel as read, without decryption.
        /// </summary>
        public string Port { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Database { get; set; }
    }
}
