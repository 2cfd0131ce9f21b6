/*
 * Runs the built program end to end under Mono against a throwaway install. Each test instance
 * gets its own temporary folder, and Install runs the stub script to fill that folder with files
 * and a registry. Run starts the program with environment variables that point the registry, path
 * mapping and windir at the folder. The tests then check the SQLite rows and task XML the program
 * leaves behind, and Dispose deletes the folder. Row checks compare order as well as content, so
 * they rely on rows being inserted in document order.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml;
using Xunit;

namespace SetPatchInfoToSqlLite.Tests
{
    /// <summary>
    /// Each test lays out its own install folder and registry with stubs/install.sh, starts the
    /// built program under mono as a user would, and reads what it wrote.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets a fresh random folder.
        /// </summary>
        readonly string m_dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// Mirrors the layout that the program builds from the install root the stub writes into
        /// the registry.
        /// </summary>
        string Root => Path.Combine(m_dir, "root");
        string FileInfoDb => Path.Combine(Root, "Admin", "MyPatchFileInfo.db");
        string InstallFilesDb => Path.Combine(Root, "SmartClient", "InstallFiles.db");
        string InstalledInfosDb => Path.Combine(Root, "SmartClient", "PatchInstalledInfos.db");
        string MachineRecordDb => Path.Combine(Root, "SmartClient", "PatchMachineRecordInfo.db");
        string TaskXml => Path.Combine(Root, "U8TaskService.xml");
        string TaskConfig => Path.Combine(Root, "U8TaskService.exe.config");
        /// <summary>
        /// Rows expected from the smart-client description file, whose patch name is its file name
        /// without the extension.
        /// </summary>
        static readonly string[] SmartClientXmlRows = { "U8ERP-SmartClient|UFSmartClient.exe", "U8ERP-SmartClient|UFUpdate.dll" };

        /// <summary>
        /// Recursive delete of the folder and everything under it.
        /// </summary>
        public void Dispose() => Directory.Delete(m_dir, true);

        void Install(string arguments = "", [CallerFilePath] string testFile = "")
        {
            // CallerFilePath is filled in at compile time with the source path of this file, so
            // the script is found relative to the sources rather than the build output.
            string script = Path.Combine(Path.GetDirectoryName(testFile), "..", "stubs", "install.sh");
            // Asserting exit code 0 stops the test when setup fails, instead of letting it fail
            // later with a misleading message.
            Assert.Equal(0, Start("bash", $"\"{script}\" \"{m_dir}\" {arguments}"));
        }

        /// <summary>
        /// Expects the program's executable to sit next to the test assembly.
        /// </summary>
        int Run(string arguments) => Start("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SetPatchInfoToSqlLite.exe")}\" {arguments}");

        int Start(string fileName, string arguments)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            // Points Mono's registry at the test folder, where the stub script has written the
            // install keys.
            startInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(m_dir, "registry");
            // Lets Mono resolve the program's backslash paths and mixed-case names on this file
            // system.
            startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Gives the SysWOW64 copy step a Windows folder inside the test area.
            startInfo.EnvironmentVariables["windir"] = Path.Combine(m_dir, "Windows");
            using (Process process = Process.Start(startInfo))
            {
                // Output is read to the end before WaitForExit, so the child cannot block on a
                // full output pipe.
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        static List<string> Rows(string db, string sql, params object[] values)
        {
            List<string> rows = new List<string>();
            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + db))
            {
                conn.Open();
                SQLiteCommand command = new SQLiteCommand(sql, conn);
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                using (SQLiteDataReader reader = command.ExecuteReader())
                    while (reader.Read())
                        rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(reader.GetValue)));
            }
            return rows;
        }

        /// <summary>
        /// Only SmartClientFileInfo lives in InstallFiles.db; the other tables are in
        /// MyPatchFileInfo.db.
        /// </summary>
        List<string> Names(string table) =>
            Rows(table == "SmartClientFileInfo" ? InstallFilesDb : FileInfoDb, $"SELECT PatchName, Name FROM {table}");

        void AssertCp1Imported(params string[] smartClientXmlRows)
        {
            Assert.Equal(new[] { "CP-1|UFSystem.dll", "CP-1|UFReport.dll" }, Names("PatchFileInfo"));
            Assert.Equal(new[] { "CP-1|UFSystem.dll", "CP-1|UFLogin.dll" }, Names("PatchIncreaseFileInfo"));
            Assert.Equal(new[] { "CP-1|UFReport.dll", "CP-1|UFPortal.exe" }, Names("PatchInterfaceChangeFileInfo"));
            // Rows from the smart-client description are expected before CP-1's own rows. With no
            // arguments, only CP-1's rows may be present.
            Assert.Equal(smartClientXmlRows.Concat(new[] { "CP-1|UFLogin.dll", "CP-1|UFPortal.exe" }), Names("SmartClientFileInfo"));
        }

        void AssertTaskSettingsChanged()
        {
            XmlDocument taskXmlDoc = new XmlDocument();
            taskXmlDoc.Load(TaskXml);
            XmlNode task = taskXmlDoc.SelectSingleNode("U8TimerService/tasks/task[@name='BackupDB']");
            Assert.Equal("dotnet", task["ClsPath"].GetAttribute("type"));
            Assert.Equal(@"Admin\UFBackPlan4Net.dll", task["ClsPath"].InnerText);
            Assert.Equal("UFBackPlan.MainEntry::InitBackPlan", task["MethodName"].InnerText);
            Assert.Equal("30", task["TimeInterval"].GetAttribute("start"));
            taskXmlDoc.Load(TaskConfig);
            // The probing path must list both bin and Admin.
            Assert.Equal("bin;Admin;", taskXmlDoc.GetElementsByTagName("probing")[0].Attributes["privatePath"].Value);
        }

        [Fact]
        public void PatchAllFileImportsTheAllFilesEntries()
        {
            Install();
            Assert.Equal(0, Run("/patchallfile CP-1"));
            Assert.Equal(new[] { @"CP-1|UFSystem.dll|bin\UFSystem.dll|16.0.0.1", @"CP-1|UFReport.dll|bin\UFReport.dll|16.0.0.1" },
                Rows(FileInfoDb, "SELECT * FROM PatchFileInfo"));
        }

        [Theory]
        [InlineData("/patchincrease CP-1", "PatchIncreaseFileInfo", "CP-1|UFSystem.dll", "CP-1|UFLogin.dll")]
        [InlineData("/interfacechange CP-1", "PatchInterfaceChangeFileInfo", "CP-1|UFReport.dll", "CP-1|UFPortal.exe")]
        [InlineData("/smartclient CP-1", "SmartClientFileInfo", "CP-1|UFLogin.dll", "CP-1|UFPortal.exe")]
        public void EachSwitchImportsItsSection(string arguments, string table, params string[] rows)
        {
            Install();
            Assert.Equal(0, Run(arguments));
            Assert.Equal(rows, Names(table));
        }

        [Fact]
        public void FullInstallImportsCopiesSystemFilesAndChangesTheBackupTask()
        {
            Install();
            Assert.Equal(0, Run("-install CP-1"));
            AssertCp1Imported(SmartClientXmlRows);
            Assert.True(File.Exists(Path.Combine(m_dir, "Windows", "SysWOW64", "UFSample.dll")));
            AssertTaskSettingsChanged();
        }

        [Fact]
        public void InstallSwitchAfterOtherArgumentsImportsAllSections()
        {
            Install();
            Assert.Equal(0, Run("/x CP-1 -install"));
            AssertCp1Imported();
        }

        [Fact]
        public void RepairOnServerRebuildsFromAllPatchFiles()
        {
            Install();
            // Seeds a row for a patch that has no description file. The later check shows it is
            // gone, so repair does more than the per-patch delete.
            Rows(FileInfoDb, "CREATE TABLE PatchFileInfo (PatchName, Name, Path, Version); INSERT INTO PatchFileInfo VALUES (@p0, @p0, @p0, @p0)", "stale");
            File.WriteAllText(MachineRecordDb, "");
            // Empty arguments start a repair.
            Assert.Equal(0, Run(""));
            Assert.False(File.Exists(MachineRecordDb));
            Assert.Equal(new[] { "CP-1|UFSystem.dll", "CP-1|UFReport.dll", "KB-1|UFGL.dll", "KB-1|UFAP.dll" }, Names("PatchFileInfo"));
            // The first four rows come from the patch files, and the description rows follow them.
            Assert.Equal(SmartClientXmlRows, Names("SmartClientFileInfo").Skip(4));
        }

        [Fact]
        public void RepairSkipsABrokenPatchAndRebuildsTheOthers()
        {
            Install();
            // An unclosed root element makes XML loading fail for CP-1 only.
            File.WriteAllText(Path.Combine(Root, "3rdPrograms", "UFFileInformation", "CP-1.xml"), "<PatchFileInfo>");
            Assert.Equal(0, Run(""));
            Assert.Equal(new[] { "KB-1|UFGL.dll", "KB-1|UFAP.dll" }, Names("PatchFileInfo"));
            // Only KB-1's two rows come before the description rows once CP-1 is skipped.
            Assert.Equal(SmartClientXmlRows, Names("SmartClientFileInfo").Skip(2));
        }

        [Fact]
        public void RepairOnClientKeepsFileInfoAndRenewsTheInstalledGuid()
        {
            // The extra arguments make the stub set up a client-only install.
            Install("16.000 client");
            Rows(FileInfoDb, "CREATE TABLE PatchFileInfo (PatchName, Name, Path, Version); INSERT INTO PatchFileInfo VALUES (@p0, @p0, @p0, @p0)", "kept");
            Rows(InstalledInfosDb, "CREATE TABLE PatchInstalledInfos (Guid, MachineName, InstallTime); INSERT INTO PatchInstalledInfos VALUES (@p0, @p0, @p0)", "known");
            File.WriteAllText(MachineRecordDb, "");
            Assert.Equal(0, Run(""));
            Assert.Equal(new[] { "kept|kept" }, Names("PatchFileInfo"));
            Assert.False(File.Exists(MachineRecordDb));
            List<string> guids = Rows(InstalledInfosDb, "SELECT Guid FROM PatchInstalledInfos");
            Assert.Single(guids);
            // A single Guid that differs from the seeded one shows the table was cleared, because
            // AddSmartClientGuid inserts only into an empty table.
            Assert.NotEqual("known", guids[0]);
        }

        [Fact]
        public void StartingTwiceKeepsOneGuidAndOneSetOfRows()
        {
            Install();
            Assert.Equal(0, Run("/patchallfile CP-1"));
            // The second run must neither add a second Guid nor duplicate the patch rows.
            Assert.Equal(0, Run("/patchallfile CP-1"));
            Assert.Single(Rows(InstalledInfosDb, "SELECT * FROM PatchInstalledInfos"));
            Assert.Equal(new[] { "CP-1|UFSystem.dll", "CP-1|UFReport.dll" }, Names("PatchFileInfo"));
        }

        [Theory]
        [InlineData("/patchallfile")]
        [InlineData("/patchallfile CP-9")]
        public void MissingOrUnknownPatchImportsNothing(string arguments)
        {
            Install();
            Assert.Equal(0, Run(arguments));
            // The import returns before opening the database, so the file is never created.
            Assert.False(File.Exists(FileInfoDb));
        }

        [Fact]
        public void FullInstallOfAnotherVersionOnClientKeepsTaskSettingsAndSkipsSmartClientXml()
        {
            Install("15.000 client");
            string taskFiles = File.ReadAllText(TaskXml) + File.ReadAllText(TaskConfig);
            Assert.Equal(0, Run("-install CP-1"));
            // With this version on a client, both task files must stay byte-for-byte unchanged.
            Assert.Equal(taskFiles, File.ReadAllText(TaskXml) + File.ReadAllText(TaskConfig));
            // No smart-client description rows are expected here.
            AssertCp1Imported();
        }

        [Fact]
        public void FullInstallWithBrokenPatchXmlStillChangesTaskSettings()
        {
            Install();
            File.WriteAllText(Path.Combine(Root, "3rdPrograms", "UFFileInformation", "CP-1.xml"), "<PatchFileInfo>");
            // The broken patch file must not stop the task changes or change the exit code.
            Assert.Equal(0, Run("-install CP-1"));
            AssertTaskSettingsChanged();
        }
    }
}
