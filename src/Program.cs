/*
 * Parses the command line to choose how patch file information is imported through
 * AddAllPatchFileInfos. When no switch matches, it rebuilds that information through
 * RepairInstallFileInfo instead. A leading "-install" followed by a patch name runs a full import
 * and then edits task-service configuration files, while the other switches each run a single
 * import step for the patch named in args[1]. During full imports a thread-pool worker prints
 * console progress until the shared static isImportDone flag turns true, so each import path sets
 * that flag on both success and failure.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.Xml;
using System.Threading;
using Microsoft.Win32;
using System.Windows.Forms;

namespace UFIDA.U8.Setup.SetPatchInfoToSqlLite
{
    public class Program
    {
        //导入是否结束，结束后进度提示停止
        public static Boolean isImportDone = false;
        /// <summary>
        /// AddSmartClientGuid runs on every invocation before any argument is inspected, whatever
        /// mode is chosen afterwards.
        /// </summary>
        private static void Main(string[] args)
        {
            string m_patchallfile = "";
            string m_patchincrease = "";
            string m_interfacechange = "";
            string m_smartclient = "";
            string m_install = "";
            AddAllPatchFileInfos addFileInfos = new AddAllPatchFileInfos();
            //添加智能客户端的Guid数据库
            addFileInfos.AddSmartClientGuid();

            string m_patchName = "";
            // args[1] becomes the patch name only when at least two arguments exist; otherwise
            // m_patchName stays "" and is passed to whichever step runs. The early "-install" test
            // is case-sensitive after trimming, so "-install CP-1" calls
            // GetFileInfoAllInfos("CP-1") and returns.
            if (args.Length >= 2)
            {
                m_patchName = args[1].Trim();
                m_install = args[0].Trim();
                if (m_install == "-install")
                {
                    GetFileInfoAllInfos(m_patchName);
                    return;
                }
            }
            // Switches match case-insensitively at any position, so "/PatchIncrease" counts. A
            // lone "-install", or "-INSTALL" in first place, reaches the install branch below with
            // an empty patch name.
            foreach (string argument in args)
            {
                if (argument.ToLower().Trim() == "/patchallfile")
                {
                    m_patchallfile = "/patchallfile";
                }
                else if (argument.ToLower().Trim() == "/patchincrease")
                {
                    m_patchincrease = "patchincrease";
                }

                else if (argument.ToLower().Trim() == "/interfacechange")
                {
                    m_interfacechange = "interfacechange";
                }
                else if (argument.ToLower().Trim() == "/smartclient")
                {
                    m_smartclient = "smartclient";
                }
                else if (argument.ToLower().Trim() == "-install")
                {
                    m_install = "install";
                }
            }
            // Only one mode runs, chosen in this fixed priority order: "/smartclient
            // /patchallfile" runs just ProgramGetFilinfo.
            if (m_patchallfile == "/patchallfile")
            {
                addFileInfos.ProgramGetFilinfo(m_patchName);
            }
            else if (m_patchincrease == "patchincrease")
            {
                addFileInfos.GetAllIncreaseFileInfo(m_patchName);
            }
            else if (m_interfacechange == "interfacechange")
            {
                addFileInfos.GetAllInterFaceChangeFileInfo(m_patchName);
            }
            else if (m_smartclient == "smartclient")
            {
                addFileInfos.ProgramGetSmartClientFilinfo(m_patchName);
            }
            else if (m_install == "install")
            {
                // AddSmartClientGuid runs a second time in this mode. The four imports then run in
                // a fixed order: full file info, increase, interface change and smart client.
                addFileInfos.AddSmartClientGuid();
                try
                {
                    // The progress writer loops until isImportDone is true, so that flag
                    // must be set on both success and failure or the background writer keeps
                    // printing.
                    ThreadPool.QueueUserWorkItem(new WaitCallback(o => { WriteWaitMessage(m_patchName); }));
                    addFileInfos.ProgramGetFilinfo(m_patchName);
                    addFileInfos.GetAllIncreaseFileInfo(m_patchName);
                    addFileInfos.GetAllInterFaceChangeFileInfo(m_patchName);
                    addFileInfos.ProgramGetSmartClientFilinfo(m_patchName);
                    isImportDone = true;
                }
                catch (Exception ex)
                {
                    isImportDone = true;
                    MessageBox.Show("安装失败，请卸载重装!" + Environment.NewLine + "错误原因：" + ex.Message);
                }
            }
            else //默认是修复方式 /OnlyAddatch
            {
                // This repair path runs when no recognised switch was given; deleting and
                // reimporting the databases comes before the client-only reset.
                RepairInstallFileInfo repairInstallFileInfo = new RepairInstallFileInfo();
                repairInstallFileInfo.DeleteAndReAddFilinfo();
                repairInstallFileInfo.ClientProductUpdateRepair();
            }
        }
        /// <summary>
        /// On machines that are not client-only, UpdateSmartClientFilinfo runs first, and its
        /// failure is only logged to debug output. Next come the 64-to-32 copy and the four imports
        /// under the progress writer; failures there are also only logged, never shown to the user.
        /// The configuration edit further down runs whether or not the imports succeeded.
        /// </summary>
        private static void GetFileInfoAllInfos(string m_patchName)
        {
            AddAllPatchFileInfos addFileInfos = new AddAllPatchFileInfos();
            Boolean isclient = AddAllPatchFileInfos.IsOnlyClient();
            if (!isclient)
            {
                try
                {
                    addFileInfos.UpdateSmartClientFilinfo();
                }
                catch (System.Exception ex)
                {
                    Debug.WriteLine("GetFileInfoAllInfos::" + ex.Message);
                }
            }
            try
            {
                ThreadPool.QueueUserWorkItem(new WaitCallback(o => { WriteWaitMessage(m_patchName); }));
                addFileInfos.CopySys64ToSys32();

                //智能安装
                addFileInfos.ProgramGetFilinfo(m_patchName);
                addFileInfos.GetAllIncreaseFileInfo(m_patchName);
                addFileInfos.GetAllInterFaceChangeFileInfo(m_patchName);
                addFileInfos.ProgramGetSmartClientFilinfo(m_patchName);
                isImportDone = true;
            }
            catch (Exception ex)
            {
                isImportDone = true;
                Debug.WriteLine("智能安装文件信息:" + ex.Message);
            }
            try
            {
                System.Diagnostics.Debug.WriteLine(" 增加修改 系统管理配置文件 ");
                // Any failure in this block, such as a missing registry value or XML file, is only
                // written to debug output. Both XML files are changed only when the stored version
                // string is exactly "16.000".
                String u8softMainDir = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\SelsaRo\WF\V8.700\Install\CurrentInstPath").GetValue("").ToString();

                String version = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\SelsaRo\WF\V8.700\Version").GetValue("").ToString();

                if (version == "16.000")
                {
                    String taskXmlPath = u8softMainDir + @"\U8TaskService.xml";
                    String taskExeConfigPath = u8softMainDir + @"\U8TaskService.exe.config";

                    // 修改任务计划
                    XmlDocument taskXmlDoc = new XmlDocument();
                    taskXmlDoc.Load(taskXmlPath);
                    // Only the first task whose name attribute equals "backupdb", ignoring case,
                    // is rewritten: its class path, method name and a TimeInterval start attribute
                    // of "30". The file is saved even when no such task is found.
                    XmlNodeList nodeList = taskXmlDoc.SelectNodes("U8TimerService/tasks/task");
                    foreach (XmlNode taskNode in nodeList)
                    {
                        if (taskNode.Attributes["name"].Value.ToLower() == "backupdb")
                        {
                            XmlNode clsNode = taskNode.SelectSingleNode("ClsPath");
                            clsNode.Attributes["type"].Value = "dotnet";
                            clsNode.InnerText = @"Admin\UFBackPlan4Net.dll";
                            XmlNode methodNameNode = taskNode.SelectSingleNode("MethodName");
                            methodNameNode.InnerText = "UFBackPlan.MainEntry::InitBackPlan";
                            XmlNode timeIntervalNode = taskNode.SelectSingleNode("TimeInterval");
                            timeIntervalNode.Attributes.Append(taskXmlDoc.CreateAttribute("start")).Value = "30";
                            break;
                        }
                    }
                    taskXmlDoc.Save(taskXmlPath);

                    // 修改配置文件
                    taskXmlDoc.Load(taskExeConfigPath);
                    XmlNode node = taskXmlDoc.SelectSingleNode("configuration/runtime");
                    if (node.ChildNodes.Count > 0)
                    {
                        XmlNode childNode = node.ChildNodes[0];
                        if (childNode.ChildNodes.Count > 0)
                        {
                            XmlNode childNode1 = childNode.ChildNodes[0];
                            if (!childNode1.Attributes["privatePath"].Value.EndsWith("Admin;"))
                                childNode1.Attributes["privatePath"].Value = childNode1.Attributes["privatePath"].Value + "Admin;";
                        }
                    }
                    taskXmlDoc.Save(taskExeConfigPath);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("16.0自动备份问题修复，修改U8TaskService.xml和U8TaskService.exe.config author by devuser" + ex.Message);
            }
        }
        //执行提示的延时
        public static void WriteWaitMessage(string m_patchName)
        {
            Console.Write("正在导入文件信息库 " + m_patchName + " ");
            do
            {
                for (int i = 0; i < 30; ++i)
                {
                    Thread.Sleep(1000);
                    Console.Write(">");
                }
            } while (!isImportDone);
            Console.WriteLine(Environment.NewLine + "\r\n");
        }
    }
}
