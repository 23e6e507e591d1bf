/*
 * Runs plugin tasks, called eggs, that are described by XML definitions and loaded from assemblies
 * in the corefile\core directory. ReceiveCommand extracts a task's rar archive, reads its XML into
 * the shared definition list and can also stop a running task by name. LoopRunEggs polls that list
 * once per LoopInterval, starting one-shot definitions at once and scheduled ones when their
 * computed time falls inside the current window. EggManager either starts an EggRunWrapper on a
 * new thread or queues the definition per type, and the wrapper loads the assembly, creates the
 * IEgg and registers it in eggMgt and _eggMessage under the lock on eggMgt. Each pass then drops
 * finished or timed-out instances, starts at most one queued definition per type that has no
 * running instance, and data and message events from instances are forwarded through static
 * handlers.
 */
using System;
using System.Reflection;
using System.Windows.Forms; 
using Unrar;
using System.Text;
using System.Xml; 
using Taldanex.InterfaceFramework.Common;
using System.Collections;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.IO; 
using Taldanex.Util;

namespace Taldanex.InterfaceFramework
{
    /// <summary>
    /// One run of a definition, whose Run method executes on a thread created by EggManager and
    /// stays registered in eggMgt until removed.
    /// </summary>
    public class EggRunWrapper
    {
        public EggDefine _eggDefine;
        public XmlNode _eggParameter;
        /// <summary>
        /// Set in Run just before the wrapper is added to eggMgt, so every wrapper found in eggMgt
        /// has a live instance.
        /// </summary>
        public IEgg _eggInstance;

        public Thread _thread;
        public Guid _guid;
        /// <summary>
        /// Start of this run, which EggsRunResultCheck adds the definition's overtime to when
        /// deciding whether the run has timed out.
        /// </summary>
        public DateTime _runStartTime;

        public EggRunWrapper(EggDefine eggDefine, XmlNode eggParameter)
        {
            _eggDefine = eggDefine;
            _eggParameter = eggParameter;
        }
        public void Run()
        {
            try
            {
                Assembly asmbl = null;
                bool hasFind = false;
                // Same directory that ReleaseFile copies archive contents into, e.g. StartupPath
                // "C:\app" and Assembly "Job.dll" give "C:\app\corefile\core\Job.dll".
                string coreDllpath = System.Windows.Forms.Application.StartupPath
                    + "\\corefile\\core\\" + _eggDefine.Assembly.Trim();

                // Reuses an assembly already loaded from the same file, compared
                // case-insensitively, so repeated runs of a definition do not load it again; GAC
                // assemblies are skipped and any assembly whose Location access throws is ignored.
                Assembly[] asms = AppDomain.CurrentDomain.GetAssemblies();
                foreach (Assembly a in asms)
                {
                    try
                    {
                        if (false == a.GlobalAssemblyCache
                            && a.Location.ToUpper() == coreDllpath.ToUpper())
                        {
                            hasFind = true;
                            asmbl = a;
                            break;
                        }
                    }
                    catch { }
                }

                if (!hasFind)
                {
                    try
                    {                        
                        // A load failure is only logged and the method returns without raising
                        // exListener, so nothing is registered for this run.
                        asmbl = Assembly.LoadFrom(coreDllpath);
                    }
                    catch (Exception e)
                    {
                        TaskManager.writelog("load Assembly :" + _eggDefine.assempath + "\\" + _eggDefine.Assembly + " fail : " + e.Message);
                        return;
                    }
                }

                IEgg egg = null;
                try
                {  
                    // throwOnError true makes a missing type throw into the catch; the type needs
                    // a constructor taking the definition's Params node as its single argument.
                    Type type = asmbl.GetType(_eggDefine.type, true);
                    // The as cast gives null when the type does not implement IEgg, and the event
                    // subscription below then throws into the outer catch, which reports through
                    // exListener.
                    egg = Activator.CreateInstance(type, new object[] { _eggDefine.configXml }) as IEgg; 
                }
                catch (Exception e)
                {
                    TaskManager.writelog("creat instance:" + e.Message);
                    return;
                }

                // Routes the instance's data and message events to TaskManager's static forwarding
                // handlers.
                egg.EggDataEvent += TaskManager.EggDataEventHandlerInstance;
                egg.EggMessageEvent += TaskManager.EggMessageEventHandlerInstance;

                // Pairs the instance with its mesType so ReceiveMessage can deliver messages whose
                // prefix matches.
                QueueMessage queueMessage;
                queueMessage.egg = egg;
                queueMessage.messageType = _eggDefine.mesType;

                // The thread that runs Run becomes the task's thread and is named after taskid.
                this._thread = Thread.CurrentThread;
                this._thread.Name = _eggDefine.taskid;
                this._guid = Guid.NewGuid();
                this._runStartTime = System.DateTime.Now;
                this._eggInstance = egg;
                // Both lists change under the same lock that del, LoopStopEggs and ReceiveMessage
                // take, so the instance and its message entry appear together.
                lock (TaskManager.eggMgt)
                {
                    TaskManager._eggMessage.Add(queueMessage);
                    TaskManager.eggMgt.Add(this);
                }
                // Registration comes before _Start, so the instance can already receive messages
                // and be seen by the loop's checks; _Start runs on this thread, which stays busy
                // until it returns.
                egg.Basket = TaskManager.eggSupport;
                egg._Start(_eggParameter);
            }
            catch (Exception e)
            {
                // The message is cut to 190 characters, e.g. a 250-character message keeps its
                // first 190, then prefixed with taskname and reported as a "TaskExceptionRecord".
                string tempStr = e.Message;
                if (tempStr.Length > 190)
                {
                    tempStr = tempStr.Substring(0, 190);
                }
                Taldanex.InterfaceFramework.Common.EggDataEventArgs ex = new Taldanex.InterfaceFramework.Common.EggDataEventArgs(_eggDefine.taskname + ":" + tempStr, "TaskExceptionRecord");
                TaskManager.exListener(this, ex);
            }

        }

    }

    /// <summary>
    /// Both methods remove every Everyone deny entry from a directory's or file's ACL and add a
    /// full-control allow entry for the current Windows user; all errors are swallowed, so a caller
    /// cannot tell whether the change took effect.
    /// </summary>
    public class CheckFileRule1
    {
        /// <summary>
        /// 设置路径的访问权限
        /// </summary>
        /// <param name="filePath">路径地址&quot;D&quot;</param>
        public static void SetRule(string filePath)
        {
            try
            {
                DirectoryInfo dInfo = new DirectoryInfo(filePath);
                DirectorySecurity dSecurity = dInfo.GetAccessControl();
                try
                {
                    // RemoveAccessRuleAll drops every deny rule for Everyone whatever its rights;
                    // the changed ACL is only applied by SetAccessControl, and the outer catch
                    // absorbs failures such as a path that does not exist.
                    dSecurity.RemoveAccessRuleAll(new FileSystemAccessRule("Everyone", FileSystemRights.FullControl, AccessControlType.Deny));
                    dSecurity.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().User, FileSystemRights.FullControl, AccessControlType.Allow));
                    dInfo.SetAccessControl(dSecurity);
                }
                catch (Exception)
                {
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 设置路径的访问权限
        /// </summary>
        /// <param name="filePath">路径地址&quot;D&quot;</param>
        public static void SetRuleFile(string filePath)
        {
            try
            {
                // A missing file is a no-op; ReleaseFile calls both methods on the same path, so
                // only the one matching what actually exists can change anything.
                if (File.Exists(filePath) == true)
                {
                    FileInfo dInfo = new FileInfo(filePath);
                    FileSecurity dSecurity = dInfo.GetAccessControl();
                    try
                    {
                        dSecurity.RemoveAccessRuleAll(new FileSystemAccessRule("Everyone", FileSystemRights.FullControl, AccessControlType.Deny));
                        dSecurity.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().User, FileSystemRights.FullControl, AccessControlType.Allow));
                        dInfo.SetAccessControl(dSecurity);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Holds all scheduler state in static members except RunCtrl, which belongs to the instance
    /// whose startService and stopService drive the loop.
    /// </summary>
    public class TaskManager
    {
        internal static ArrayList EggDefines { get { return TaskManager._eggDefines; } }
        /// <summary>
        /// One QueueMessage per registered instance; it is not a synchronized list and is updated
        /// under the lock on eggMgt in Run, del, LoopStopEggs and ReceiveMessage.
        /// </summary>
        public static ArrayList _eggMessage = new ArrayList();

        private static ArrayList tempEggs { get { return TaskManager._tempEggs; } }

        /// <summary>
        /// Synchronized because ReceiveCommand adds definitions from the caller's thread while the
        /// loop thread reads a clone of it and DelTaskFormList removes from it.
        /// </summary>
        private static ArrayList _eggDefines = ArrayList.Synchronized(new ArrayList());
        /// <summary>
        /// Collects one-shot definitions after they are started so DelTaskFormList can take them
        /// out of _eggDefines.
        /// </summary>
        private static ArrayList _tempEggs = new ArrayList();

        public static event EggDataEventHandler _managerEvent;

        internal static EggManager eggMgt { get { return TaskManager._eggMgt; } }
        /// <summary>
        /// List of EggRunWrapper objects that also serves as the lock object guarding it and
        /// _eggMessage.
        /// </summary>
        private static EggManager _eggMgt = new EggManager();

        internal static Hashtable Queues { get { return TaskManager._queues; } }
        /// <summary>
        /// Maps a definition type name to a Queue of QueueElement for definitions whose concurrent
        /// value is "0".
        /// </summary>
        private static Hashtable _queues = new Hashtable();

        /// <summary>
        /// Milliseconds between loop passes, and also the width of the window in which a scheduled
        /// time counts as due.
        /// </summary>
        private static int LoopInterval = 5000;
        public delegate void TaskHandler(object sender, EggDataEventArgs e);
        public static event TaskHandler thEvent;

        public static event EggMessageEventHandler EggMessageEvent;
        /// <summary>
        /// Handler given to every instance; it forwards to EggMessageEvent only when something has
        /// subscribed.
        /// </summary>
        internal static EggMessageEventHandler EggMessageEventHandlerInstance = new EggMessageEventHandler(EggMessageEventReponse);
        internal static void EggMessageEventReponse(object sender, EggMessageEventArgs e)
        {
            if (TaskManager.EggMessageEvent != null)
            {
                TaskManager.EggMessageEvent(sender, e);
            }
        }


        /// <summary>
        /// True while any wrapper is registered; LoopStopEggs keeps working while this holds.
        /// </summary>
        private static bool Running
        {
            get
            {
                if (TaskManager._eggMgt.Count > 0)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// One shared object that Run assigns as Basket to every instance.
        /// </summary>
        public static EggSupport eggSupport = new EggSupport();

        internal static EggDataEventHandler EggDataEventHandlerInstance = new EggDataEventHandler(EggDataEventReponse);

        /// <summary>
        /// Expects "type|payload": a prefix of "0" is ignored, otherwise each registered instance
        /// whose mesType equals the prefix receives the second part, e.g. "A|hello" sends "hello"
        /// to mesType "A" instances and "A|x|y" sends only "x"; delivery runs while the eggMgt lock
        /// is held.
        /// </summary>
        public static void ReceiveMessage(string s)
        {            
            string[] ss = s.Split('|');
            if (ss[0] != "0")
            {
                lock (TaskManager.eggMgt)
                {
                    foreach (QueueMessage q in _eggMessage)
                    {
                        if (q.messageType == ss[0] && q.egg != null)
                        {
                            q.egg._ProcessMessage(ss[1]);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Expects "code:taskname"; codes "0" and "3" both add a task from its archive, "1" stops a
        /// running task and other codes are ignored, e.g. "1:Report" stops the task named Report;
        /// exceptions, including those rethrown by ReleaseFile and ReadTaskXml, are only logged.
        /// </summary>
        public static void ReceiveCommand(string command)
        {
            writelog("Receivecommand:" + command);
            try
            {
                string[] ss = command.Split(':');
                switch (ss[0])
                {
                    case "0":
                        add(ss[1]);
                        break;
                    case "1":
                        del(ss[1]);
                        break;
                    case "3":
                        add(ss[1]);
                        break;
                    default:
                        break;
                }
            }
            catch (Exception e)
            {
                writelog("ReceiveCommane:" + e.ToString());
            }
        }

        #region run
        /// <summary>
        /// Guards startService so only one loop thread is started while it is true; LoopStopEggs
        /// clears it, which ends LoopRunEggs after its current pass.
        /// </summary>
        private bool RunCtrl;

        #region release
        /// <summary>
        /// Returns false without extracting when a registered wrapper already has this taskname or
        /// the archive is missing; otherwise extracts into temp, copies the top-level files into
        /// core, deletes the temp files and the archive and returns true.
        /// </summary>
        private static bool ReleaseFile(string filename)
        {
            bool result = true;
            // Doubled forward slashes are appended to StartupPath, e.g.
            // "C:\app//corefile//rar//Report.rar", and Windows path handling reads them as
            // separators.
            string rarfile = "//corefile//rar//" + filename + ".rar";
            string tempfile = "//corefile//temp//";
            string corefile = "//corefile//core//";

            rarfile = Application.StartupPath + rarfile;
            corefile = Application.StartupPath + corefile;
            tempfile = Application.StartupPath + tempfile;
            
            // The duplicate check compares the archive name with taskname, so it only matches when
            // the archive is named after the taskname in its XML.
            for (int i = 0; i < eggMgt.Count; i++)
            {
                EggRunWrapper erw = (EggRunWrapper)eggMgt[i];
                if (erw._eggDefine.taskname == filename)
                {                   
                    writelog(filename + "已经在运行!");
                    return false;
                }
            }
            
                        

            //复制到公用内核
            if (File.Exists(rarfile) != true)
            {
                return false;
            }
            try
            {                
                UnRarOperator.ExtractToDirectory(rarfile, tempfile, true);
                // Directory.GetFiles lists only top-level files, so subdirectories in the archive
                // are not copied into core.
                string[] files = Directory.GetFiles(tempfile);
                FileInfo fi;
                foreach (string ss in files)
                {
                    fi = new FileInfo(ss);
                    try
                    {
                        try
                        {                            
                            // Before overwriting, the ACL of an existing target is relaxed and any
                            // file or empty directory with that name is deleted; errors here and
                            // in the copy are swallowed so one file does not stop the rest.
                            CheckFileRule1.SetRuleFile(corefile + fi.Name);
                            CheckFileRule1.SetRule(corefile + fi.Name);
                            if (File.Exists(corefile + fi.Name) == true)
                            {
                                File.Delete(corefile + fi.Name);
                            }
                            if (Directory.Exists(corefile + fi.Name) == true)
                            {
                                Directory.Delete(corefile + fi.Name);
                            }
                        }
                        catch { }
                        File.Copy(tempfile + fi.Name, corefile + fi.Name, true);
                    }
                    catch 
                    { 
                     
                    }
                }               
                // Temp files and the archive are deleted whether or not each copy succeeded, and
                // failed deletes are ignored.
                foreach (string ss in files)
                {
                    try
                    {
                        File.Delete(ss);
                    }
                    catch { }
                }
                try
                {
                    File.Delete(rarfile);
                }
                catch (Exception)
                { }
            }
            catch (System.Exception e)
            {
                result = false;
                // Extraction and listing failures leave the method as an exception prefixed
                // "taskmanager|", which ReceiveCommand logs.
                throw new Exception("taskmanager|" + e.Message);
            }            
            return result;
        }
        #endregion release

        #region read Xml from file and add to list
        /// <summary>
        /// Needs corefile\core\&lt;taskfile&gt;.xml with a task element under the root; each known
        /// child is copied trimmed, missing ones keep their defaults (null strings, 0 numbers), and
        /// overtime and cyctype must parse as int or the whole read throws.
        /// </summary>
        private static EggDefine ReadTaskXml(string taskfile)
        {
            EggDefine tr = new EggDefine();

            XmlDocument doc = new XmlDocument();
            // With no resolver, parsing does not fetch any external DTD or entity.
            doc.XmlResolver = null;
            //读取taskxml数据
            try
            {               
                string fullname = "corefile\\core\\" + taskfile + ".xml";
                fullname = Application.StartupPath + "\\" + fullname;                                                
                StreamReader sr = new StreamReader(fullname, System.Text.Encoding.UTF8);                
                // Every '&' is escaped before parsing so raw ampersands load, e.g. "a&b" reads
                // back as "a&b", while an already escaped "&amp;" becomes "&amp;amp;" and reads
                // back as "&amp;".
                string s = sr.ReadToEnd().Replace("&","&amp;");
                doc.LoadXml(s);
                sr.Close();
                XmlNode root = doc.DocumentElement;
                XmlNode nodeTask = root.SelectSingleNode("task");

                XmlNode node = nodeTask.SelectSingleNode("taskid");
                if (node != null)
                {
                    tr.taskid = node.InnerText.Trim();
                }
                node = nodeTask.SelectSingleNode("taskname");
                if (node != null)
                {
                    tr.taskname = node.InnerText.Trim();
                }
                node = nodeTask.SelectSingleNode("provider");
                if (node != null)
                {
                    tr.provider = node.InnerText.Trim();
                }
                node = nodeTask.SelectSingleNode("tel");
                if (node != null)
                {
                    tr.tel = node.InnerText.Trim();
                }
                node = nodeTask.SelectSingleNode("overtime");
                if (node != null)
                {
                    tr.overtime = int.Parse(node.InnerText.Trim());
                }
                node = nodeTask.SelectSingleNode("overtimeUnit");
                if (node != null)
                {
                    tr.overtimeUnit = node.InnerText.Trim();
                }
                node = nodeTask.SelectSingleNode("cyctype");
                if (node != null)
                {
                    tr.cyctype = int.Parse(node.InnerText.Trim());
                }
                node = nodeTask.SelectSingleNode("cyc");
                if (node != null)
                {
                    tr.cyc = node.InnerText.Trim();
                }
                node = nodeTask.SelectSingleNode("Params");
                if (node != null)
                {
                    // Keeps the Params node itself, which Run passes to the egg's constructor.
                    tr.configXml = node;
                }
                node = nodeTask.SelectSingleNode("Assembly");
                if (node != null)
                {
                    tr.Assembly = node.InnerText.Trim(); //File path
                }
                node = nodeTask.SelectSingleNode("type");
                if (node != null)
                {
                    tr.type = node.InnerText.Trim();  //class name
                }
                node = nodeTask.SelectSingleNode("concurrent");
                if (node != null)
                {
                    tr.concurrent = node.InnerText.Trim();
                }
                node = nodeTask.SelectSingleNode("mesType");
                if (node != null)
                {
                    tr.mesType = node.InnerText.Trim();
                }
                // The XML is deleted only after every field parsed, so a file that fails to parse
                // stays on disk.
                File.Delete(fullname); //delete task  file
            }
            catch (Exception e)
            {
                tr = null;
                // Failures are rethrown with the full exception text, so a returned definition is
                // never null.
                throw new Exception("ReadTaskXml:" + e.ToString());
            }
            return tr;
        }

        /// <summary>
        /// 将任务添加到运行列表
        /// </summary>
        /// <param name="filename">压缩的任务文件名</param>
        private static void add(string filename)
        {
            // On success the definition joins EggDefines and is picked up by the next LoopRunEggs
            // pass.
            EggDefine task = null;
            if (ReleaseFile(filename))
            {
                task = ReadTaskXml(filename);
                if (task != null)
                {
                    writelog("add:"+task.taskname);
                    EggDefines.Add(task);
                }
                else
                {
                    writelog("T " + task.taskname + "读取xml文件出现问题!");
                }
            }
            else
            {
                writelog("T " + filename + "解压出现问题!");
            }
        }
        #endregion read Xml from file and add to list

        private static string ReadRegistry(string p)
        {
            // Opens the HKLM subkey for writing and returns its "Path" value as a string, "" when
            // the key is absent and null when the value is absent.
            Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(p, true);
            if (rk == null)
            {
                return "";
            }
            return (string)rk.GetValue("Path");
        }
		#region del Tasks
		/// <summary>
		/// Stops and unregisters the first running wrapper with this taskname together with its
		/// message entries; the definition stays in EggDefines, so a scheduled one can start again
		/// at its next due time.
		/// </summary>
		private static void del(string taskname)
		{
			lock (TaskManager.eggMgt)
			{
				for (int i = 0; i < eggMgt.Count; i++)
				{
					EggRunWrapper erw = (EggRunWrapper)eggMgt[i];
					if (erw._eggDefine.taskname == taskname)
					{
						erw._eggInstance._Stop();
						TaskManager.eggMgt.Remove(erw);
						for (int j = 0; j < _eggMessage.Count; j++)
						{
							QueueMessage q = (QueueMessage)_eggMessage[j];
							if (erw._eggInstance == q.egg)
							{
								_eggMessage.RemoveAt(j);
							}
						}
						break;
					}
				}
			}
		}
		#endregion

        #region servce Start and Stop
        public void startService()
        {
            if (!this.RunCtrl)
            {
                this.RunCtrl = true;
                Thread thread = new Thread(new ThreadStart(this.LoopRunEggs));
                thread.Start();
            }
        }


        /// <summary>
        /// Runs LoopStopEggs on its own thread so the caller does not wait for instances to stop.
        /// </summary>
        public void stopService()
        {
            Thread thread = new Thread(new ThreadStart(this.LoopStopEggs));            
            thread.Start();
        }
        /// <summary>
        /// Clears RunCtrl first so the run loop ends, then repeats passes that stop and unregister
        /// registered wrappers, sleeping LoopInterval between passes, until none remain.
        /// </summary>
        private void LoopStopEggs()
        {
            this.RunCtrl = false;
            while (TaskManager.Running)
            {
                if (TaskManager.eggMgt.Count == 0)
                {
                    return;
                }
				lock (TaskManager.eggMgt)
				{
                    for (int i = 0; i < eggMgt.Count; i++)
					{
                        EggRunWrapper erw = (EggRunWrapper)eggMgt[i];
						erw._eggInstance._Stop();
                        TaskManager.eggMgt.Remove(erw);
                        for (int j = 0; j < _eggMessage.Count; j++)
                        {
                            QueueMessage q = (QueueMessage)_eggMessage[j];
                            if (erw._eggInstance == q.egg)
                            {
                                _eggMessage.RemoveAt(j);
                            }
                        }
					}
                    Thread.Sleep(LoopInterval);  
				}
            }
        }


        public static void writelog(string s)
        {
            Console.WriteLine(s);
        }

        #region loop run
        /// <summary>
        /// Each pass walks a clone of EggDefines so additions from ReceiveCommand do not disturb
        /// enumeration; a cyctype 1 definition starts when now minus the DateTime from
        /// CrontabExpr.Parse is in [0, LoopInterval), e.g. parsed 10:00:00 and pass at 10:00:03
        /// gives 3000 and starts, a pass at 10:00:06 gives 6000 and does not.
        /// </summary>
        private void LoopRunEggs()
		{
			int takeTime = 0;
            writelog("主框架服务启动!");
            while (this.RunCtrl)
            {
                #region
                DateTime dt = DateTime.Now;
				foreach (EggDefine ed in (ArrayList)TaskManager.EggDefines.Clone())
				{                   
                    if (ed.cyctype == 1)
                    {
                        DateTime dt2;
                        try
                        {
                            dt2 = CrontabExpr.Parse(ed.cyc);
                        }
                        catch (Exception e)
                        {
                            writelog("run task: " + ed.taskname + " appand error:" + e.Message);
                            continue;
                        }
                        TimeSpan ts = dt - dt2;
                        takeTime = (int)ts.TotalMilliseconds;
                        if (takeTime >= 0 && takeTime < LoopInterval)
                        {
                            TaskManager.eggMgt.RunEgg(ed);
                        }
                    }
                    else if (ed.cyctype == 0)
                    {
                        // cyctype 0 starts at once and is recorded so DelTaskFormList removes it,
                        // making it run only once.
                        TaskManager.eggMgt.RunEgg(ed);
                        TaskManager.tempEggs.Add(ed);   //删除一次性任务列表
                    }
                    else
                    {
                        writelog("出现其他类型T:"+ed.taskname);
                    }
				}
                #endregion
                {
                    {
                        try
                        {
                            // Order per pass is removal of one-shot definitions, cleanup of
                            // finished or timed-out runs, then queued starts; any exception is
                            // reported through _managerEvent with its message cut to 190
                            // characters.
                            DelTaskFormList();
                            EggsRunResultCheck();
                        
                            /////////////////////////Queue Concurrent=0 Run/////////////////////////
                            EggsQueueRun();
                        }
                        catch (Exception e)
                        {
                            string tempStr = e.Message;
                            if (tempStr.Length > 190)
                            {
                                tempStr = tempStr.Substring(0, 190);
                            }
                            Taldanex.InterfaceFramework.Common.EggDataEventArgs ex = new Taldanex.InterfaceFramework.Common.EggDataEventArgs(DateTime.Now.ToString()+" LoopRunEggs:"+tempStr, "TaskExceptionRecord");
                            TaskManager._managerEvent(this, ex);
                        }

                        // Sleeps what is left of the interval, e.g. a 1200 ms pass sleeps 3800 ms
                        // and a pass over 5000 ms does not sleep.
                        takeTime = (int)(DateTime.Now - dt).TotalMilliseconds;
                        Thread.Sleep(Math.Max(0, TaskManager.LoopInterval - takeTime));                        
                    }
                }
            }            
		}       

        /// <summary>
        /// 删除TaskList中的临时任务记录
        /// </summary>
        private static void DelTaskFormList()
        {           
            // Removes each recorded one-shot definition from EggDefines by reference equality.
            foreach (EggDefine ed in tempEggs)
            {
                for (int i = 0; i < EggDefines.Count; i++)
                {
                    EggDefine ef = (EggDefine)EggDefines[i];
                    if (ef == ed)
                    {
                        EggDefines.RemoveAt(i);
                    }
                }
            }
        }

        /// <summary>
        /// Unregisters wrappers whose instance reports normalEnd or emergencyend, and stops and
        /// unregisters those past their limit: overtime 30 with unit "m" and start 09:00 gives a
        /// deadline of 09:30, after which the run is stopped; overtime 0 or less means no limit.
        /// </summary>
        private static void EggsRunResultCheck()
        {
            for (int i = 0; i < TaskManager._eggMgt.Count; i++)
            {
                EggRunWrapper wraper = (EggRunWrapper)TaskManager._eggMgt[i];
                if (wraper._eggInstance.Status == EggStatus.normalEnd)
                {
                    lock (TaskManager.eggMgt)
                    {
                        TaskManager.eggMgt.Remove(wraper);
                        for (int j = 0; j < TaskManager._eggMessage.Count; j++)
                        {
                            QueueMessage q = (QueueMessage)_eggMessage[j];
                            if (wraper._eggInstance == q.egg)
                            {
                                _eggMessage.RemoveAt(j);
                            }
                        }
                    }
                }//end of if 
                else if (wraper._eggInstance.Status == EggStatus.emergencyend)
                {
                    lock (TaskManager.eggMgt)
                    {
                        TaskManager.eggMgt.Remove(wraper);
                        for (int j = 0; j < TaskManager._eggMessage.Count; j++)
                        {
                            QueueMessage q = (QueueMessage)_eggMessage[j];
                            if (wraper._eggInstance == q.egg)
                            {
                                _eggMessage.RemoveAt(j);
                            }
                        }
                    }
                }//end of elseif
                else
                {
                    bool overTimeDelete = false;//是否超时删除
                    DateTime dtRunOverTime = DateTime.Now;
                    if (wraper._eggDefine.overtime > 0)
                    {
                        if (wraper._eggDefine.overtimeUnit == "h")
                        {
                            dtRunOverTime = wraper._runStartTime.AddHours(wraper._eggDefine.overtime);
                        }
                        else if (wraper._eggDefine.overtimeUnit == "m")
                        {
                            dtRunOverTime = wraper._runStartTime.AddMinutes(wraper._eggDefine.overtime);
                        }
                        else if (wraper._eggDefine.overtimeUnit == "s")
                        {
                            dtRunOverTime = wraper._runStartTime.AddSeconds(wraper._eggDefine.overtime);
                        }
                        if (DateTime.Compare(DateTime.Now, dtRunOverTime) > 0)
                        {
                            overTimeDelete = true;
                        }
                    }
                    
                    if (overTimeDelete)
                    {
                        try
                        {
                            wraper._eggInstance._Stop();
                            TaskManager._eggMgt.Remove(wraper);
                            for (int j = 0; j < TaskManager._eggMessage.Count; j++)
                            {
                                QueueMessage q = (QueueMessage)_eggMessage[j];
                                if (wraper._eggInstance == q.egg)
                                {
                                    _eggMessage.RemoveAt(j);
                                }
                            }
                        }
                        catch{}
                    }
                }//end of else
            }//end of for
        }

        /// <summary>
        /// 检查本appdomain中运行的Core中的是否有配置中指定的dll　　
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        private static bool hasInstanceInAppDomain(string e)
        {
            // True when any registered wrapper's definition type equals e, compared
            // case-sensitively.
            bool result = false;
            foreach (EggRunWrapper ersp in TaskManager._eggMgt)
            {
                if (ersp._eggDefine != null && ersp._eggDefine.type.Equals(e) == true)
                {
                    result = true;
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Starts at most one queued definition per type per pass and only when no wrapper of that
        /// type is registered, so concurrent "0" definitions of one type run one after another; a
        /// wrapper counts only once its thread has registered it.
        /// </summary>
        private static void EggsQueueRun()
        {
            object o;
            foreach (string s in TaskManager._queues.Keys)
            {
                try
                {
                    if (hasInstanceInAppDomain(s) == false && ((Queue)TaskManager._queues[s]).Count > 0)
                    {
                        o = ((Queue)TaskManager._queues[s]).Dequeue();
                        EggDefine ed = ((QueueElement)o).define;
                        XmlNode eggParam = ((QueueElement)o).define.configXml;
                        // The run parameter comes from the definition's configXml, not from the
                        // node stored in the QueueElement.
                        TaskManager._eggMgt.RunEgg(ed, eggParam, true);
                    }
                }
                catch { }
            }
            try
            {
                // Types whose queues are empty are dropped from _queues.
                foreach (string s in TaskManager._queues.Keys)
                {
                    if (((Queue)TaskManager._queues[s]).Count == 0)
                    {
                        TaskManager._queues.Remove(s);
                    }
                }
            }
            catch { }
        }
        #endregion
        #endregion run services

        internal static void EggDataEventReponse(object sender, EggDataEventArgs ed)
        {
            // Both handlers forward to thEvent with a null sender; exListener carries start
            // failures reported by Run.
            TaskManager.thEvent(null, ed);
        }
        internal static void exListener(object sender, EggDataEventArgs ed)
        {
            TaskManager.thEvent(null, ed);
        }        
        #endregion        
    }


    #region EggManager
    /// <summary> 
    /// egg管理列表
    /// </summary>
    public class EggManager : ArrayList
    {
        #region function
        /// <summary>
        /// 运行
        /// </summary>
        /// <param name="e">需要运行的定义信息</param>
        public void RunEgg(EggDefine e)
        {
            // Runs with a null parameter node, so the instance's _Start receives null.
            RunEgg(e, null);
        }
        /// <summary>
        /// 运行
        /// </summary>
        /// <param name="e"></param>
        /// <param name="p">运行时参数</param>
        public void RunEgg(EggDefine e, System.Xml.XmlNode p)
        {
            // A definition with concurrent "0" is only queued under its type, a new queue being
            // created on first use, and EggsQueueRun starts it later; others start at once, and
            // exceptions are only logged.
            try
            {
                if (e != null && e.concurrent.Equals("0"))
                {
                    if (TaskManager.Queues.Contains(e.type))
                    {
                        QueueElement qe;
                        qe.define = e;
                        qe.node = p;
                        ((Queue)TaskManager.Queues[e.type]).Enqueue(qe);
                    } 
                    else
                    {
                        QueueElement qe;
                        qe.define = e;
                        qe.node = p;
                        Queue queue = new Queue();
                        queue.Enqueue(qe);
                        TaskManager.Queues.Add(e.type, queue);
                    }
                }
                else
                {
                    RunEgg(e, p, true);
                }
            }
            catch (Exception  c)
            {
                TaskManager.writelog("运行出现异常：" + c.Message);
            }
        }
        /// <summary>
        /// 运行
        /// </summary>
        /// <param name="e"></param>
        /// <param name="p"></param>
        /// <param name="b"></param>
        public void RunEgg(EggDefine e, System.Xml.XmlNode p, bool b)
        {
            // Every call creates a new thread running the wrapper; the bool argument is not used
            // and the wrapper registers itself only when its Run reaches the eggMgt lock.
            EggRunWrapper eggWrapper = new EggRunWrapper(e, p);
            Thread thread = new Thread(new ThreadStart(eggWrapper.Run));
            thread.Start();
        }
        #endregion
    }
    #endregion

    #region EggDefine
    /// <summary>
    /// 定义类
    /// /// </summary>
    public class EggDefine 
    {
        #region Properties
        private string _taskid;
        private int _tasktype;
        private string _taskname;
        private string _provider;
        private string _tel;
        /// <summary>
        /// Run time limit counted from the run start, in the unit given by overtimeUnit ("h", "m"
        /// or "s").
        /// </summary>
        private int _overtime;
        private string _overtimeUnit;
        /// <summary>
        /// 0 means run once when added, 1 means run when the time computed from cyc is due;
        /// ReadTaskXml leaves it 0 when the XML has no cyctype.
        /// </summary>
        private int _cyctype;
        private string _cyc;
        private XmlNode _configXml;
        private string _Assembly;
        private string _type;
        private string _mesType;
        private string _assempath;
        /// <summary>
        /// The value "0" makes EggManager queue runs by type instead of starting them at once.
        /// </summary>
        private string _concurrent;

        public EggDefine()
        {

        }
        public string taskid
        {
            get { return _taskid; }
            set { _taskid = value; }
        }
        public int tasktype
        {
            get { return _tasktype; }
            set { _tasktype = value; }
        }
        public string taskname
        {
            get { return _taskname; }
            set { _taskname = value; }
        }
        public string provider
        {
            get { return _provider; }
            set { _provider = value; }
        }
        public string tel
        {
            get { return _tel; }
            set { _tel = value; }
        }
        public int overtime
        {
            get { return _overtime; }
            set { _overtime = value; }
        }
        public string overtimeUnit
        {
            get { return _overtimeUnit; }
            set { _overtimeUnit = value; }
        }
        public int cyctype
        {
            get { return _cyctype; }
            set { _cyctype = value; }
        }
        public string cyc
        {
            get { return _cyc; }
            set { _cyc = value; }
        }
        public XmlNode configXml
        {
            get { return _configXml; }
            set { _configXml = value; }
        }
        public string Assembly
        {
            get { return _Assembly; }
            set { _Assembly = value; }
        }
        public string type
        {
            get { return _type; }
            set { _type = value; }
        }
        public string mesType
        {
            get { return _mesType; }
            set { _mesType = value; }
        }

        public string assempath
        {
            get { return _assempath; }
            set { _assempath = value; }
        }
        public string concurrent
        {
            get { return _concurrent; }
            set { _concurrent = value; }
        }
        #endregion
        /// <summary>
        /// Returns a new list of definitions from a snapshot of EggDefines whose type matches after
        /// trimming, ignoring case, empty when none match; it uses no state of the instance it is
        /// called on.
        /// </summary>
        public ArrayList findEggDefines(string type)
        {
            ArrayList eggDefines = new ArrayList();
            foreach (EggDefine ed in (ArrayList)TaskManager.EggDefines.Clone())
            {
                if (ed.type.Trim().ToUpper() == type.Trim().ToUpper())
                {
                    eggDefines.Add(ed);
                }
            }
            return eggDefines;
        }

    }      

    #endregion
}
