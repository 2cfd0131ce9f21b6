/*
 * Rebuilds the patch file-information databases from the per-patch XML files under
 * 3rdPrograms\UFFileInformation and resets client-side SmartClient databases.
 * DeleteAndReAddFilinfo first waits up to about five minutes to delete the machine-record
 * database. Then, on machines that are not client-only, it deletes the full-info and
 * machine-record databases and reimports every CP-*.xml and KB-*.xml through one shared
 * AddAllPatchFileInfos instance, using Program's progress flag. ClientProductUpdateRepair acts
 * only on client-only machines, deleting the installed-info and machine-record databases and
 * re-adding the smart client GUID. Every path is built from GetU8softroot when an instance is
 * created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SQLite;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using System.IO;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace UFIDA.U8.Setup.SetPatchInfoToSqlLite
{
    public class RepairInstallFileInfo
    {

        [DllImportAttribute("Kernel32.dll", SetLastError = true)]
        public static extern bool Wow64DisableWow64FsRedirection(ref IntPtr ptr);

        [DllImportAttribute("Kernel32.dll", SetLastError = true)]
        public static extern bool Wow64RevertWow64FsRedirection(IntPtr ptr);
        /// <summary>
        /// This single instance serves every reimport and GUID call made by this object.
        /// </summary>
        AddAllPatchFileInfos m_addFileInfos = new AddAllPatchFileInfos();
        string m_myPatchFileInfo = AddAllPatchFileInfos.GetU8softroot() + "\\Admin\\MyPatchFileInfo.db";
        /// <summary>
        ///U8安装路径下SmartClient中保存着安装方案的安装文件的信息
        /// </summary>
        string m_setuppathfile = AddAllPatchFileInfos.GetU8softroot() + "\\SmartClient\\InstallFiles.db";

        //修复智能客户端数据库的路径
        string m_myInstalledState = AddAllPatchFileInfos.GetU8softroot() + "\\SmartClient\\InstalledState.db";
        string m_myPatchInstalledInfos = AddAllPatchFileInfos.GetU8softroot() + "\\SmartClient\\PatchInstalledInfos.db";
        string m_myPatchMachineRecordInfo = AddAllPatchFileInfos.GetU8softroot() + "\\SmartClient\\PatchMachineRecordInfo.db";
        ///UFIDA\U8\U8EnterpriseEdition\3rdPrograms\UFFileInformation
        string m_UFFileInformationXml = AddAllPatchFileInfos.GetU8softroot() + "\\3rdPrograms\\UFFileInformation";
        /// <summary>
        /// 数据库恢复的方式
        /// </summary>
        public void DeleteAndReAddFilinfo()
        {
            // The 300000 ms limit means about five minutes of retries if the file stays locked. A
            // missing file counts as success, and giving up is silent.
            DeleteFileWaitTimeInterVal(m_myPatchMachineRecordInfo, 300000);
            Boolean isclient = AddAllPatchFileInfos.IsOnlyClient();
            // Client-only machines keep their databases here; their reset happens in
            // ClientProductUpdateRepair.
            if (isclient)
            {
            }
            else
            {
                #region  记录文件全信息的数据库
                if (File.Exists(m_myPatchFileInfo))
                {
                    // The read-only attribute is cleared first because File.Delete fails on
                    // read-only files.
                    File.SetAttributes(m_myPatchFileInfo, FileAttributes.Normal);
                    File.Delete(m_myPatchFileInfo);
                }
                #endregion

                #region 删除机器记录数据库
                // This second delete has no retry, so if the file is locked again, the exception
                // leaves this method.
                if (File.Exists(m_myPatchMachineRecordInfo))
                {
                    File.SetAttributes(m_myPatchMachineRecordInfo, FileAttributes.Normal);
                    File.Delete(m_myPatchMachineRecordInfo);
                }
                #endregion


                List<string> allPatchXmlFileNames = new List<string>();
                // Directory.GetFiles throws when the UFFileInformation directory does not exist.
                // CP files are queued before KB files.
                string[] cpFiles = Directory.GetFiles(m_UFFileInformationXml, "CP-*.xml", SearchOption.TopDirectoryOnly);
                string[] kbFiles = Directory.GetFiles(m_UFFileInformationXml, "KB-*.xml", SearchOption.TopDirectoryOnly);
                foreach (string aCPFile in cpFiles)
                {
                    if (File.Exists(aCPFile) && !allPatchXmlFileNames.Contains(aCPFile))
                    {
                        allPatchXmlFileNames.Add(aCPFile);
                    }
                }
                foreach (string aKBFile in kbFiles)
                {
                    if (File.Exists(aKBFile) && !allPatchXmlFileNames.Contains(aKBFile))
                    {
                        allPatchXmlFileNames.Add(aKBFile);
                    }
                }
                // Resetting the flag before queuing each patch's writer lets that writer keep
                // printing until this patch finishes, instead of seeing the previous patch's true.
                foreach (string aPath in allPatchXmlFileNames)
                {
                    //智能客户端设置
                    Program.isImportDone = false;
                    string aFileName = Path.GetFileName(aPath);
                    // This strips the four-character extension, so "CP-123.xml" is imported as
                    // patch "CP-123".
                    string m_FileNameNoExtension = aFileName.Substring(0, aFileName.Length - ".xml".Length);
                    ThreadPool.QueueUserWorkItem(new WaitCallback(o => { Program.WriteWaitMessage(m_FileNameNoExtension); }));
                    // A patch that fails to import is skipped so the other patches are still rebuilt.
                    try
                    {
                        m_addFileInfos.ProgramGetFilinfo(m_FileNameNoExtension);
                        m_addFileInfos.GetAllIncreaseFileInfo(m_FileNameNoExtension);
                        m_addFileInfos.GetAllInterFaceChangeFileInfo(m_FileNameNoExtension);
                        m_addFileInfos.ProgramGetSmartClientFilinfo(m_FileNameNoExtension);
                        Program.isImportDone = true;
                    }
                    catch (Exception ex)
                    {
                        Program.isImportDone = true;
                        Debug.WriteLine("DeleteAndReAddFilinfo::" + m_FileNameNoExtension + " " + ex.Message);
                    }
                }

                // The smartclient table is refreshed from this file only after all patch files are
                // imported, and only if it exists.
                string aU8softSmart_xml = m_UFFileInformationXml + "\\U8ERP-SmartClient.xml";
                if (File.Exists(aU8softSmart_xml))
                {
                    m_addFileInfos.UpdateSmartclientTable(aU8softSmart_xml);
                }

            }
        }
        /// <summary>
        /// 等待文件删除，在指定时间后就删除成功
        /// </summary>
        /// <param name="FilePath">文件路径</param>
        /// <param name="TimeOutInterVal">时间毫秒数</param>
        private void DeleteFileWaitTimeInterVal(string FilePath, int TimeOutInterVal)
        {
            // Each failed attempt adds 5000 ms and sleeps 5 s; the loop gives up once the total
            // exceeds the limit. With 300000, the 61st failure brings it to 305000 and ends the
            // loop, leaving the file in place.
            Boolean ifexistsDeleteFile = false;
            int waitedTime = 0;
            do
            {
                try
                {
                    if (File.Exists(FilePath))
                    {
                        File.SetAttributes(FilePath, FileAttributes.Normal);
                        File.Delete(FilePath);
                        ifexistsDeleteFile = true;
                    }
                    else
                    {
                        ifexistsDeleteFile = true;
                    }
                }
                catch (System.Exception ex)
                {
                    ifexistsDeleteFile = false;
                    waitedTime = waitedTime + 5000;
                    Debug.WriteLine("DeleteFileWaitTimeInterVal" + ex.Message);
                    Thread.Sleep(5000);
                    if (TimeOutInterVal < waitedTime)
                    {
                        ifexistsDeleteFile = true;
                    }
                }
            } while (!ifexistsDeleteFile);
        }


        /// <summary>
        /// 对客户端的smartclient时间修复
        /// </summary>
        public void ClientProductUpdateRepair()
        {
            //版本升级的时候，如果是纯客户端的时候，那么需要添加一个Guid到表
            Boolean isclient = AddAllPatchFileInfos.IsOnlyClient();
            //客户端的升级
            if (isclient)
            {
                //清空表的操作,先清空数据库，然后添加补丁的服务器名称
                if (File.Exists(m_myPatchInstalledInfos))
                {
                    File.SetAttributes(m_myPatchInstalledInfos, FileAttributes.Normal);
                    File.Delete(m_myPatchInstalledInfos);
                }

                if (File.Exists(m_myPatchMachineRecordInfo))
                {
                    File.SetAttributes(m_myPatchMachineRecordInfo, FileAttributes.Normal);
                    File.Delete(m_myPatchMachineRecordInfo);
                }
                //重新得到智能恢复安装的时间
                m_addFileInfos.AddSmartClientGuid();
            }

        }
    }
}
