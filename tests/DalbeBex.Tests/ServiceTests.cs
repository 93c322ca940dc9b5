/*
 * Starts the service host, lets it load four one-time jobs whose notebooks the test writes to a
 * temporary folder, and then checks the scheduler and history rows, the output files and the
 * service log. One project is read over SSH on localhost and one from the local disk. Every
 * project and job id begins with a fresh per-run id, so the finally block removes only this run's
 * rows.
 */
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UIFunctionality;
using Xunit;

namespace DalbeBex.Tests
{
    /// <summary>
    /// Runs the service as Program starts it, against the database, sshd, Jupyter and the
    /// papermill stand-in that setup.sh prepares, with notebooks and rows of its own.
    /// </summary>
    public class ServiceTests
    {
        // The login that setup.sh gives sshd for the projects read over SSH.
        private const string SshUser = "dalbebex";
        private const string SshPassword = "dalbebex";

        private readonly string schema;
        private readonly DbModel dbModel;
        private readonly string runId = Guid.NewGuid().ToString("N");

        public ServiceTests()
        {
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // Host, username, password and database are kept encrypted in appsettings.json and
            // decrypted here, while the port is used as written.
            WorkerOptions options = JsonConvert.DeserializeObject<conn>(File.ReadAllText(Path.Combine(baseDirectory, "appsettings.json"))).WorkerOptions;
            dbModel = new DbModel(Secure.Decrypt(options.Host), options.Port, Secure.Decrypt(options.Username), Secure.Decrypt(options.Password), Secure.Decrypt(options.Database));
            schema = JsonConvert.DeserializeObject<Schema>(File.ReadAllText(Path.Combine(baseDirectory, "schema.json"))).SchemaName;
        }

        [Fact]
        public async Task ScheduledJobsRunTheirNotebooksAndRecordTheResults()
        {
            // A day-first culture with its own calendar year, which the service and its tasks take
            // over from this test.
            CultureInfo.CurrentCulture = new CultureInfo("th-TH");
            string folder = Path.Combine(Path.GetTempPath(), "dalbebex-" + runId);
            Directory.CreateDirectory(folder);
            string first = WriteNotebook(folder, "first", "print(6 * 7)");
            string second = WriteNotebook(folder, "second", "print('second')");
            string local = WriteNotebook(folder, "local", "print('local')");
            string failing = WriteNotebook(folder, "failing", "raise ValueError('broken notebook')");
            string sshJob = runId + "-ssh", localJob = runId + "-local", failingJob = runId + "-failing", goneJob = runId + "-gone";
            // The name is day_month_year from DateTime's Gregorian fields without zero padding, so
            // the th-TH culture set above does not change it.
            string logFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", "TaskScheduler", DateTime.Now.Day + "_" + DateTime.Now.Month + "_" + DateTime.Now.Year);
            // The log is appended to across runs, so reading starts at its length before this run,
            // or at 0 when the file does not exist yet.
            long logStart = File.Exists(logFile) ? new FileInfo(logFile).Length : 0;

            DateTime start = DateTime.Now;
            // With iswindows 'N' the first project is read over SSH to localhost with the sshd
            // login, and with 'Y' the second is read from disk, so its SSH fields stay empty.
            Execute("INSERT INTO \"" + schema + "\".tbl_projectdetails (projectid, projectname, iswindows, sship, sshusername, sshpwd) VALUES (@Ssh, 'over ssh', 'N', 'localhost', @User, @Password), (@Local, 'local', 'Y', '', '', '')",
                ("Ssh", runId + "-ssh"), ("Local", runId + "-local"), ("User", SshUser), ("Password", SshPassword));
            AddOneTimeJob(failingJob, failing, runId + "-ssh", start.AddSeconds(5));
            // Tag holds two notebook paths joined by a comma, so this one job should produce two
            // outputs and two history rows.
            AddOneTimeJob(sshJob, first + "," + second, runId + "-ssh", start.AddSeconds(8));
            // The gone job's row is deleted once the schedule is loaded, so its updates find no row.
            AddOneTimeJob(goneJob, second, runId + "-ssh", start.AddSeconds(12));
            // Due after the service reloads its schedule, 30 s after the start.
            AddOneTimeJob(localJob, local, runId + "-local", start.AddSeconds(40));

            IHost host = Program.CreateHostBuilder(new string[0]).Build();
            try
            {
                await host.StartAsync();
                // One deadline bounds both waits below, so a service that never logs or records
                // enough reaches the asserts after about 90 seconds instead of hanging.
                DateTime deadline = DateTime.Now.AddSeconds(90);
                // The first wait polls every 100 ms until the new part of the log has a line
                // ending in "==> 5".
                while (DateTime.Now < deadline && !ReadLog(logFile, logStart).Contains("==> 5" + Environment.NewLine))
                {
                    await Task.Delay(100);
                }
                Execute("DELETE FROM \"" + schema + "\".tbl_scheduler WHERE jobid = @JobId", ("JobId", goneJob));
                // The second wait polls every 500 ms until the SSH job has two history rows, the
                // local job has one, and "Task failed to run" appears in the log.
                while (DateTime.Now < deadline && !(History(sshJob).Rows.Count == 2 && History(localJob).Rows.Count == 1 && ReadLog(logFile, logStart).Contains("Task failed to run")))
                {
                    await Task.Delay(500);
                }
                // Time for a second firing of the local job to show.
                await Task.Delay(3000);
                Task stopping = host.StopAsync();
                // Assert.Same passes only if StopAsync ended before the 15 second delay, since
                // WhenAny returns whichever task ended first.
                Assert.Same(stopping, await Task.WhenAny(stopping, Task.Delay(15000)));

                DataRow job = dbModel.ExecuteSelectCommand("SELECT opdir, triggerdate, status FROM \"" + schema + "\".tbl_scheduler WHERE jobid = @JobId", new[] { new NpgsqlParameter("JobId", sshJob) }).Rows[0];
                string[] outputs = job["opdir"].ToString().Split(',');
                Assert.Equal(2, outputs.Length);
                Assert.Equal("2Files", job["status"]);
                Assert.InRange((DateTime)job["triggerdate"], start, DateTime.Now);
                DataTable sshHistory = History(sshJob);
                Assert.Equal(2, sshHistory.Rows.Count);
                foreach (string output in outputs)
                {
                    // Each output must lie directly in JobsOpFiles beside the notebooks, and that
                    // folder must lack the other-write bit; File.GetUnixFileMode throws on
                    // Windows, so this test needs a Unix host.
                    Assert.Equal(Path.Combine(folder, "JobsOpFiles"), Path.GetDirectoryName(output));
                    Assert.False(File.GetUnixFileMode(Path.GetDirectoryName(output)).HasFlag(UnixFileMode.OtherWrite));
                    Assert.True(File.Exists(output));
                    // The executed notebook sits next to the output with the .ipynb extension, and
                    // its papermill metadata gives the times that the history row must match.
                    JToken papermill = JObject.Parse(File.ReadAllText(Path.ChangeExtension(output, ".ipynb")))["metadata"]["papermill"];
                    DataRow row = sshHistory.Select("opdir = '" + output + "'").Single();
                    Assert.Equal("SUCCESS", row["status"]);
                    Assert.Equal(ToSeconds(papermill["start_time"]), row["starttime"]);
                    Assert.Equal(ToSeconds(papermill["end_time"]), row["endtime"]);
                }
                Assert.Equal("SUCCESS", History(localJob).Rows.Cast<DataRow>().Single()["status"]);
                // The failing notebook leaves no history row; only the log records its failure.
                Assert.Equal(0, History(failingJob).Rows.Count);
                string log = ReadLog(logFile, logStart);
                Assert.Contains("SCHEMA FOUND : " + schema, log);
                Assert.Contains("Task failed to run", log);
            }
            finally
            {
                host.Dispose();
                foreach (string table in new[] { "tbl_scheduler", "tbl_schdulerhistory", "tbl_projectdetails" })
                {
                    // Matching projectid on the run prefix clears this run's rows in all three
                    // tables and leaves other runs' rows alone.
                    Execute("DELETE FROM \"" + schema + "\"." + table + " WHERE projectid LIKE @RunId", ("RunId", runId + "%"));
                }
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// Treats the papermill time as UTC and converts it to local time with the fraction of a
        /// second dropped, so 10:15:07.8 UTC becomes the local time of 10:15:07 UTC.
        /// </summary>
        private static DateTime ToSeconds(JToken isoTime)
        {
            DateTime local = DateTime.SpecifyKind(DateTime.Parse(isoTime.ToString()), DateTimeKind.Utc).ToLocalTime();
            // TicksPerSecond is 10,000,000, so subtracting Ticks modulo it cuts 7.8 s down to 7 s.
            return local.AddTicks(-(local.Ticks % TimeSpan.TicksPerSecond));
        }

        /// <summary>
        /// Returns the log text past logStart, or an empty string until the file exists;
        /// FileShare.ReadWrite lets the file open while it is still open for writing.
        /// </summary>
        private static string ReadLog(string logFile, long logStart)
        {
            if (!File.Exists(logFile))
            {
                return string.Empty;
            }
            using (FileStream stream = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader reader = new StreamReader(stream))
            {
                stream.Seek(logStart, SeekOrigin.Begin);
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Writes a minimal nbformat 4.5 notebook with one code cell holding source and a python3
        /// kernelspec, and returns its path; the cell id that 4.5 requires is the notebook's name.
        /// </summary>
        private static string WriteNotebook(string folder, string name, string source)
        {
            string path = Path.Combine(folder, name + ".ipynb");
            JObject notebook = new JObject(
                new JProperty("cells", new JArray(new JObject(
                    new JProperty("cell_type", "code"), new JProperty("id", name), new JProperty("metadata", new JObject()),
                    new JProperty("execution_count", null), new JProperty("outputs", new JArray()), new JProperty("source", source)))),
                new JProperty("metadata", new JObject(new JProperty("kernelspec", new JObject(
                    new JProperty("name", "python3"), new JProperty("display_name", "Python 3"), new JProperty("language", "python"))))),
                new JProperty("nbformat", 4),
                new JProperty("nbformat_minor", 5));
            File.WriteAllText(path, notebook.ToString());
            return path;
        }

        /// <summary>
        /// Adds a job that fires once: its start date, end date and one-time date are all due's
        /// date, triggertime carries due's time of day, tagname is the job id and tag holds the
        /// comma-separated notebook paths.
        /// </summary>
        private void AddOneTimeJob(string jobId, string notebooks, string projectId, DateTime due)
        {
            Execute("INSERT INTO \"" + schema + "\".tbl_scheduler (jobid, tagname, tag, startdate, enddate, triggertime, onetimeonlyactive, onetimeonlydate, projectid) VALUES (@JobId, @JobId, @Tag, @Day, @Day, @Due, true, @Day, @ProjectId)",
                ("JobId", jobId), ("Tag", notebooks), ("Day", due.Date), ("Due", due), ("ProjectId", projectId));
        }

        private DataTable History(string jobId)
        {
            return dbModel.ExecuteSelectCommand("SELECT opdir, status, starttime, endtime FROM \"" + schema + "\".tbl_schdulerhistory WHERE jobid = @JobId", new[] { new NpgsqlParameter("JobId", jobId) });
        }

        /// <summary>
        /// Runs one statement on its own connection; AddWithValue infers each parameter's
        /// PostgreSQL type from its .NET value.
        /// </summary>
        private void Execute(string sql, params (string Name, object Value)[] parameters)
        {
            using (NpgsqlConnection connection = new NpgsqlConnection(dbModel.ConnectionString()))
            using (NpgsqlCommand command = new NpgsqlCommand(sql, connection))
            {
                foreach ((string name, object value) in parameters)
                {
                    command.Parameters.AddWithValue(name, value);
                }
                connection.Open();
                command.ExecuteNonQuery();
            }
        }
    }
}
