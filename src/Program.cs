/*
 * Sets up a Windows client from files kept in sibling folders of the executable's own folder. Main
 * first registers two camera filter files with regsvr32, but only if the registry does not already
 * point at this install. It then copies the uninstaller into the common application data folder.
 * CheckSystemEnvironments compares version numbers and sets the shared bIsDifferentVer flag, which
 * InitService reads to choose between updating and restarting the existing TbBoxService and
 * running a first install. The source folder is removed by a delayed cmd command after a
 * successful copy, or straight away when installation is skipped.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.IO;

namespace BoxClientInitService
{
    class Program
    {
        /// <summary>
        /// Per-user install target. Its version.txt is compared with the one in strTbBoxServicePath
        /// to decide whether to update.
        /// </summary>
        static string strAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\TbBoxService";
        static string strProgramDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\TbBoxService";
        /// <summary>
        /// BaseDirectory ends with a separator, so GetParent returns the executable's folder itself
        /// and Parent goes one level higher: for "C:\App\Init\" this gives "C:\App".
        /// </summary>
        static string strOtherDepPath = Directory.GetParent(System.AppDomain.CurrentDomain.BaseDirectory).Parent.FullName;
        static string strTbBoxServicePath = strOtherDepPath + "\\TbBoxService";
        static string strVcameraPath = strOtherDepPath + "\\vcamera";

        static readonly string BoxServiceName = "TbBoxService";
        /// <summary>
        /// Set only by CheckSystemEnvironments and read by InitService, so CheckSystemEnvironments
        /// must run first.
        /// </summary>
        static bool bIsDifferentVer = false;


        /// <summary>
        /// 初始化Tbbox客户端
        /// </summary>
        static void Main(string[] args)
        {
            //初始化VCamera
            InitVcamera();
            //拷贝卸载文件到programdata
            try
            {
                if (!Directory.Exists(strProgramDataPath))
                    Directory.CreateDirectory(strProgramDataPath);

                FileInfo TbBoxServiceUninstall = new FileInfo(strTbBoxServicePath + "\\TbBoxServiceUninstall.exe");
                if (TbBoxServiceUninstall != null)
                    TbBoxServiceUninstall.CopyTo(strProgramDataPath + "\\TbBoxServiceUninstall.exe", true);

                FileInfo TbBoxServiceUninstallConfig = new FileInfo(strTbBoxServicePath + "\\TbBoxServiceUninstall.exe.config");
                if (TbBoxServiceUninstallConfig != null)
                    TbBoxServiceUninstallConfig.CopyTo(strProgramDataPath + "\\TbBoxServiceUninstall.exe.config", true);
            }
            catch { }

            // Pauses for 2 milliseconds before the install checks.
            System.Threading.Thread.Sleep(2);

            try
            {
                if (CheckSystemEnvironments() == true)
                {
                    InitService();
                }
                else
                {
                    // When the checks fail, nothing is installed and the source folder is still
                    // removed.
                    DeleteBoxClientFile(strTbBoxServicePath);
                }
            }
            catch
            { }


        }

        /// <summary>
        /// 初始化VCamera
        /// </summary>
        private static void InitVcamera()
        {
            try
            {
                //检查Vcamera是否已注册
                if (!CheckRegistredOcx("CLSID\\{F1ACC04C-32D6-4C0F-A483-74074B63C245}"))
                {
                    //注册Vcamera
                    StartProcess("regsvr32.exe", new string[] { "\"" + strVcameraPath + "\\vcamera.ax\"", "/s" });
                    // StartProcess does not wait for exit, so both registrations may run at the
                    // same time.
                    StartProcess("regsvr32.exe", new string[] { "\"" + strVcameraPath + "\\vcamera64.ax\"", "/s" });
                }
            }
            catch { }
        }

        /// <summary>
        /// 检查OCX是否已经注册
        /// </summary>
        /// <param name="ClassId">ActiveX、ocx、dll的ClassId如{01F45FC3-7F46-467F-B16D-D4DAA24487C3}</param>
        /// <returns></returns>
        private static bool CheckRegistredOcx(string ClassId)
        {
            //打开注册表项HKEY_CLASSES_ROOT\CLSID\{XXXXXXX-XXXXXXX-XXXXXXX-XXXXXXXX-XXXXXXXXX}
            Microsoft.Win32.RegistryKey RegisterKey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(ClassId);
            //若果项不存在， RegisterKey 会为 null

            if (RegisterKey != null)
            {
                //注册项\InprocServer32的赋项的值，会记录这个ActiveX控件的绝对路径
                if (String.Compare(Path.GetDirectoryName(RegisterKey.OpenSubKey("InprocServer32")?.GetValue("") as string), strVcameraPath, true) == 0)
                    return true;
                else
                    return false;
            }
            else
            {
                // A missing key counts as not registered, so InitVcamera registers both files.
                return false;
            }
        }

        /// <summary>
        /// 检查安装环境
        /// </summary>
        /// <returns></returns>
        public static bool CheckSystemEnvironments()
        {
            bool isSeccess = true;
           
            // An existing service executable means this run is an update. Otherwise it is a first
            // install, which needs InstallUtil.exe from .NET Framework 4 under the system drive's
            // WINDOWS folder.
            if (File.Exists(strAppDataPath + "\\TbBoxService.exe"))
            {
                long tbServiceVer = GetVer(strTbBoxServicePath);
                long appDataVer = GetVer(strAppDataPath);
                // An update only goes ahead when the new version is strictly higher. For example,
                // a bundled 6 against an installed 5 sets bIsDifferentVer, while 6 against 6
                // returns false.
                if (tbServiceVer <= appDataVer)
                    isSeccess = false;
                else
                    bIsDifferentVer = true;
            }
            else if (!File.Exists(Environment.SystemDirectory.Substring(0, 3) + "WINDOWS\\Microsoft.NET\\Framework\\v4.0.30319\\InstallUtil.exe"))
            {
                isSeccess = false;
            }

            return isSeccess;
        }

        public static long GetVer(string strPath)
        {
            long ret = 0;
            try
            {
                // Reads the whole of version.txt as one 64-bit integer. A missing file,
                // non-numeric text or a read error all give 0, so an unreadable installed version
                // loses to any positive bundled version.
                strPath += "\\version.txt";
                if (File.Exists(strPath))
                {
                    using (StreamReader sr = new StreamReader(strPath))
                    {
                        Int64.TryParse(sr.ReadToEnd(), out ret);
                    }
                }
            }
            catch
            { ret = 0; }
            return ret;
        }

        /// <summary>
        /// 初始化服务
        /// </summary>
        public static void InitService()
        {
            //判断不同版本情况下，如果版本不同停止服务再更新
            if (bIsDifferentVer == true)
            {
                // The service is stopped first so that its files can be overwritten by the copy.
                StopService();
                if (CopyFolder(strTbBoxServicePath, strAppDataPath))
                {
                    // The restart and the source removal happen only when every file was copied.
                    StartService();
                    DeleteBoxClientFile(strTbBoxServicePath);
                }
            }
            else
            {
                if (CopyFolder(strTbBoxServicePath, strAppDataPath))
                {
                    // On a first install no service is running yet, so the install step is
                    // launched from the copied folder instead of starting the service.
                    StartProcess(strAppDataPath + "\\CalraLorServiceUpdate.exe", new string[] { "install" });
                    DeleteBoxClientFile(strTbBoxServicePath);
                }
            }
        }

        /// <summary>
        /// 拷贝文件夹
        /// </summary>
        /// <param name="sourceFolder"></param>
        /// <param name="destFolder"></param>
        /// <returns></returns>
        public static bool CopyFolder(string sourceFolder, string destFolder)
        {
            bool isSeccess = true;
            try
            {
                if (!Directory.Exists(destFolder))
                {
                    Directory.CreateDirectory(destFolder);
                }

                // Files are overwritten in place and files already in the destination are kept.
                // Subfolders are handled by recursion.
                var arrFiles = Directory.GetFiles(sourceFolder);
                foreach (string file in arrFiles)
                {
                    string fileName = Path.GetFileName(file);
                    string destFile = Path.Combine(destFolder, fileName);
                    File.Copy(file, destFile, true);
                }

                var arrFolders = Directory.GetDirectories(sourceFolder);
                foreach (string folder in arrFolders)
                {
                    string folderName = Path.GetFileName(folder);
                    string destSubFolder = Path.Combine(destFolder, folderName);
                    // A failed subfolder marks the whole copy as failed, but the remaining folders
                    // are still copied.
                    if (!CopyFolder(folder, destSubFolder))
                        isSeccess = false;
                }
            }
            catch
            {
                // An exception at this level stops the copying of the rest of this level's items.
                isSeccess = false;
            }
            return isSeccess;
        }

        /// <summary>
        /// 启动应用程序(不用设置工作目录)
        /// </summary>
        /// <param name="filename"></param>
        public static bool StartProcess(string filename, string[] args)
        {
            try
            {
                string s = "";
                foreach (string arg in args)
                {
                    // Arguments are joined with single spaces and not quoted here, so callers must
                    // add quotes around paths that contain spaces.
                    s += arg + " ";
                }
                s = s.Trim();
                // The "runas" verb with shell execute asks for elevation. Start returns without
                // waiting for the process to exit.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(filename, s)
                {
                    WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                    UseShellExecute = true,
                    CreateNoWindow = true,
                    Verb = "runas"
                });

                // True only means the process was launched, not that it succeeded.
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine("启动应用程序时出错！原因：" + e.Message);
            }
            return false;
        }

        /// <summary>
        /// 通过CMD删除文件夹
        /// </summary>
        /// <param name="strPath"></param>
        public static void DeleteBoxClientFile(string strPath)
        {
            try
            {
                Console.WriteLine(strPath);
                // Removing quotes and percent signs keeps the path inside the quoted RD argument
                // and stops cmd from expanding variables in it.
                string safePath = (strPath ?? "").Replace("\"", "").Replace("%", "");
                // The single ping with a 1000 ms timeout delays RD by about a second while this
                // process is still finishing. RD /S /Q then deletes the whole tree without
                // prompting.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    "cmd.exe",
                    "/C ping 1.1.1.1 -n 1 -w 1000 > Nul & RD \"" + safePath + "\" /S /Q"
                    )
                {
                    WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                    Verb = "runas",
                    CreateNoWindow = true
                });
            }
            catch
            { }
        }

        /// <summary>
        /// 启动服务
        /// </summary>
        public static void StartService()
        {
            try
            {
                ServiceController[] SC = ServiceController.GetServices();
                foreach (ServiceController S in SC)
                {
                    // Only an exact, case-sensitive match on the service name is started, and the
                    // wait lasts up to 30 seconds.
                    if (S.ServiceName == BoxServiceName)
                    {
                        S.Start();
                        // A timeout, or a service that is already running, throws here and is
                        // silently ignored.
                        S.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 30));
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// 停止服务
        /// </summary>
        public static void StopService()
        {
            try
            {
                ServiceController[] SC = ServiceController.GetServices();
                foreach (ServiceController S in SC)
                {
                    if (S.ServiceName == BoxServiceName)
                    {
                        // Stopping an already stopped service, or exceeding the 30-second wait,
                        // throws, and the empty catch ignores it.
                        S.Stop();
                        S.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 30));
                    }
                }
            }
            catch
            { 

            }
        }

    }
}
