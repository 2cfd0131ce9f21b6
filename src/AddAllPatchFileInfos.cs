/*
 * Copies file lists from patch description XML files into local SQLite tables, records one
 * installation Guid, and copies the UF*.dll files from System32 into SysWOW64. Every database and
 * folder path is built once, when the object is constructed, from the install root read out of the
 * registry. The public import methods only choose a description file, an XML section and a target
 * table, and then hand the work to ImportPatchFiles. That method opens the database through
 * OpenDatabase and replaces the patch's rows inside one transaction.
 */
using System;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Xml;
using Microsoft.Win32;

namespace UFIDA.U8.Setup.SetPatchInfoToSqlLite
{
    /// <summary>
    /// Reads the patch description files of the install folder and records their file
    /// information in the local SQLite databases.
    /// </summary>
    public class AddAllPatchFileInfos
    {
        //安装信息的注册表路径
        const string m_installKey = @"SOFTWARE\SelsaRo\WF\V8.700\Install";
        //记录文件全信息的数据库
        string m_myPatchFileInfo = GetU8softroot() + "\\Admin\\MyPatchFileInfo.db";
        //智能客户端的安装文件信息
        string m_setuppathfile = GetU8softroot() + "\\SmartClient\\InstallFiles.db";
        /// <summary>
        /// Holds the installation Guid table that AddSmartClientGuid fills.
        /// </summary>
        string m_myPatchInstalledInfos = GetU8softroot() + "\\SmartClient\\PatchInstalledInfos.db";
        //补丁描述文件所在的目录
        string m_UFFileInformationXml = GetU8softroot() + "\\3rdPrograms\\UFFileInformation";

        /// <summary>
        /// 安装路径：CurrentInstPath 的默认值
        /// </summary>
        public static string GetU8softroot()
        {
            // Every path field above calls this during construction, so the registry key must be
            // readable before an instance can be created.
            return Registry.LocalMachine.OpenSubKey(m_installKey + "\\CurrentInstPath").GetValue("").ToString();
        }
        /// <summary>
        /// 是否纯客户端：OnlyClient 的默认值为 "1"
        /// </summary>
        public static Boolean IsOnlyClient()
        {
            RegistryKey onlyClientKey = Registry.LocalMachine.OpenSubKey(m_installKey + "\\OnlyClient");
            return onlyClientKey != null && "1".Equals(onlyClientKey.GetValue(""));
        }

        //补丁的全部文件
        public void ProgramGetFilinfo(string m_patchName)
        {
            // The patch name becomes the description file name: for "CP-1" it reads
            // "<root>\3rdPrograms\UFFileInformation\CP-1.xml". For an unknown name the file does
            // not exist, so nothing is imported.
            ImportPatchFiles(m_UFFileInformationXml + "\\" + m_patchName + ".xml", "AllFiles", m_myPatchFileInfo, "PatchFileInfo");
        }
        //补丁的增量文件
        public void GetAllIncreaseFileInfo(string m_patchName)
        {
            ImportPatchFiles(m_UFFileInformationXml + "\\" + m_patchName + ".xml", "IncreaseFiles", m_myPatchFileInfo, "PatchIncreaseFileInfo");
        }
        //补丁中接口改变的文件
        public void GetAllInterFaceChangeFileInfo(string m_patchName)
        {
            ImportPatchFiles(m_UFFileInformationXml + "\\" + m_patchName + ".xml", "InterfaceChangeFiles", m_myPatchFileInfo, "PatchInterfaceChangeFileInfo");
        }
        //补丁中智能客户端的文件
        public void ProgramGetSmartClientFilinfo(string m_patchName)
        {
            // Reads the same description file as the other imports, but writes into
            // InstallFiles.db instead of MyPatchFileInfo.db.
            ImportPatchFiles(m_UFFileInformationXml + "\\" + m_patchName + ".xml", "SmartClientFiles", m_setuppathfile, "SmartClientFileInfo");
        }
        //把智能客户端描述文件的文件信息导入智能客户端的表
        public void UpdateSmartclientTable(string aU8softSmart_xml)
        {
            // The patch name stored with each row comes from the file name, so rows from
            // U8ERP-SmartClient.xml are saved under "U8ERP-SmartClient".
            ImportPatchFiles(aU8softSmart_xml, "SmartClientFiles", m_setuppathfile, "SmartClientFileInfo");
        }
        //更新智能客户端的文件信息
        public void UpdateSmartClientFilinfo()
        {
            UpdateSmartclientTable(m_UFFileInformationXml + "\\U8ERP-SmartClient.xml");
        }

        /// <summary>
        /// 添加智能客户端的Guid：表中没有记录时加一条
        /// </summary>
        public void AddSmartClientGuid()
        {
            using (SQLiteConnection conn = OpenDatabase(m_myPatchInstalledInfos))
            {
                new SQLiteCommand("CREATE TABLE IF NOT EXISTS PatchInstalledInfos (Guid TEXT, MachineName TEXT, InstallTime TEXT)", conn).ExecuteNonQuery();
                // A row is inserted only when the table is empty, so calling this again keeps the
                // single existing Guid. A new Guid appears only after some other step empties the
                // table.
                if (Convert.ToInt64(new SQLiteCommand("SELECT COUNT(*) FROM PatchInstalledInfos", conn).ExecuteScalar()) == 0)
                {
                    SQLiteCommand insertCmd = new SQLiteCommand("INSERT INTO PatchInstalledInfos (Guid, MachineName, InstallTime) VALUES (@Guid, @MachineName, @InstallTime)", conn);
                    insertCmd.Parameters.AddWithValue("@Guid", Guid.NewGuid().ToString());
                    insertCmd.Parameters.AddWithValue("@MachineName", Environment.MachineName);
                    // Stores local time as sortable 24-hour text with seconds.
                    insertCmd.Parameters.AddWithValue("@InstallTime", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    insertCmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// 64位系统中把System32下的UF*.dll复制到32位的SysWOW64
        /// </summary>
        public void CopySys64ToSys32()
        {
            string windir = Environment.GetEnvironmentVariable("windir");
            string sysWow64Dir = windir + "\\SysWOW64";
            // Concatenating a null windir does not throw, so the null check can follow the
            // concatenation. A machine without SysWOW64 has no 32-bit folder to copy into, and the
            // method returns.
            if (windir == null || !Directory.Exists(sysWow64Dir))
            {
                return;
            }
            // 32位进程访问System32时会被重定向到SysWOW64，复制期间关闭重定向
            Boolean isRedirected = !Environment.Is64BitProcess;
            IntPtr oldValue = IntPtr.Zero;
            if (isRedirected)
            {
                // The disable call hands back a previous state in oldValue, which must be passed
                // unchanged to the revert call in the finally block.
                RepairInstallFileInfo.Wow64DisableWow64FsRedirection(ref oldValue);
            }
            try
            {
                foreach (string aDllFile in Directory.GetFiles(windir + "\\System32", "UF*.dll", SearchOption.TopDirectoryOnly))
                {
                    // Overwrites any existing copy. Only the top level of System32 is searched.
                    File.Copy(aDllFile, sysWow64Dir + "\\" + Path.GetFileName(aDllFile), true);
                }
            }
            finally
            {
                // Runs even when a copy throws, so the process does not keep redirection switched
                // off.
                if (isRedirected)
                {
                    RepairInstallFileInfo.Wow64RevertWow64FsRedirection(oldValue);
                }
            }
        }

        /// <summary>
        /// 把描述文件中一个节点下的File导入表中，补丁名称是去掉 .xml 的文件名：先删除该补丁原有的记录，
        /// 再逐条插入；描述文件不存在时不导入
        /// </summary>
        private void ImportPatchFiles(string xmlPath, string sectionName, string dbPath, string tableName)
        {
            // Returning before OpenDatabase means a missing description file does not create the
            // database file.
            if (!File.Exists(xmlPath))
            {
                Debug.WriteLine("ImportPatchFiles::没有找到 " + xmlPath);
                return;
            }
            string patchName = Path.GetFileNameWithoutExtension(xmlPath);
            XmlDocument patchXmlDoc = new XmlDocument();
            // Malformed XML throws here, before the database is opened, so the tables stay
            // unchanged.
            patchXmlDoc.Load(xmlPath);
            using (SQLiteConnection conn = OpenDatabase(dbPath))
            using (SQLiteTransaction tran = conn.BeginTransaction())
            {
                // The table is created on the first import, so a freshly created database file
                // works without any setup.
                new SQLiteCommand("CREATE TABLE IF NOT EXISTS " + tableName + " (PatchName TEXT, Name TEXT, Path TEXT, Version TEXT)", conn, tran).ExecuteNonQuery();
                // Deleting the patch's earlier rows first makes repeated imports replace the rows
                // instead of duplicating them. Rows of other patches are left alone.
                SQLiteCommand deleteCmd = new SQLiteCommand("DELETE FROM " + tableName + " WHERE PatchName = @PatchName", conn, tran);
                deleteCmd.Parameters.AddWithValue("@PatchName", patchName);
                deleteCmd.ExecuteNonQuery();
                // The path starts at the document root, so only a root element named PatchFileInfo
                // matches. Rows are inserted in document order. An empty or missing section leaves
                // the patch with no rows.
                foreach (XmlElement fileNode in patchXmlDoc.SelectNodes("PatchFileInfo/" + sectionName + "/File"))
                {
                    SQLiteCommand insertCmd = new SQLiteCommand("INSERT INTO " + tableName + " (PatchName, Name, Path, Version) VALUES (@PatchName, @Name, @Path, @Version)", conn, tran);
                    insertCmd.Parameters.AddWithValue("@PatchName", patchName);
                    insertCmd.Parameters.AddWithValue("@Name", fileNode.GetAttribute("Name"));
                    insertCmd.Parameters.AddWithValue("@Path", fileNode.GetAttribute("Path"));
                    insertCmd.Parameters.AddWithValue("@Version", fileNode.GetAttribute("Version"));
                    insertCmd.ExecuteNonQuery();
                }
                // If an insert throws, the transaction is disposed without this commit and rolls
                // back, so the delete is undone as well.
                tran.Commit();
            }
        }
        //打开数据库，文件不存在时创建
        private static SQLiteConnection OpenDatabase(string dbPath)
        {
            // GetFullPath 把路径交给 SQLite 之前统一成本机的写法
            SQLiteConnection conn = new SQLiteConnection("Data Source=" + Path.GetFullPath(dbPath));
            // The caller owns the open connection and disposes it with using.
            conn.Open();
            return conn;
        }
    }
}
