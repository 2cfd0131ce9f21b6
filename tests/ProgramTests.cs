using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Xunit;

namespace SetPatchInfoToSqlLite.Tests
{
    /// <summary>
    /// Each test lays out its own install folder and registry with stubs/install.sh, starts the
    /// built program under mono as a user would, and reads what it wrote.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        readonly string m_dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        string Root => Path.Combine(m_dir, "root");
        string FileInfoDb => Path.Combine(Root, "Admin", "MyPatchFileInfo.db");

        public void Dispose() => Directory.Delete(m_dir, true);

        void Install(string arguments = "", [CallerFilePath] string testFile = "")
        {
            string script = Path.Combine(Path.GetDirectoryName(testFile), "..", "stubs", "install.sh");
            Assert.Equal(0, Start("bash", $"\"{script}\" \"{m_dir}\" {arguments}"));
        }

        int Run(string arguments) => Start("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SetPatchInfoToSqlLite.exe")}\" {arguments}");

        int Start(string fileName, string arguments)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            startInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(m_dir, "registry");
            startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            startInfo.EnvironmentVariables["windir"] = Path.Combine(m_dir, "Windows");
            using (Process process = Process.Start(startInfo))
            {
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        static List<string> Rows(string db, string sql)
        {
            List<string> rows = new List<string>();
            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + db))
            {
                conn.Open();
                using (SQLiteDataReader reader = new SQLiteCommand(sql, conn).ExecuteReader())
                    while (reader.Read())
                        rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(reader.GetValue)));
            }
            return rows;
        }

        [Fact]
        public void PatchAllFileImportsTheAllFilesEntries()
        {
            Install();
            Assert.Equal(0, Run("/patchallfile CP-1"));
            Assert.Equal(new[] { @"CP-1|UFSystem.dll|bin\UFSystem.dll|16.0.0.1", @"CP-1|UFReport.dll|bin\UFReport.dll|16.0.0.1" },
                Rows(FileInfoDb, "SELECT * FROM PatchFileInfo"));
        }
    }
}
