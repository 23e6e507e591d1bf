/*
 * Runs the task manager as a console host. Main fills the shared EggSupport from the startup path,
 * product version, start time and app settings, hooks TaskManager's static events to log writers,
 * creates the corefile folders and starts the service. It then reads standard input line by line,
 * passing lines that contain '|' to ReceiveMessage and the rest to ReceiveCommand, and stops the
 * service when input ends.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Windows.Forms;
using Taldanex.InterfaceFramework.Common;

namespace Taldanex.InterfaceFramework
{
    public class Program
    {
        static void Main(string[] args)
        {
            EggSupport support = TaskManager.eggSupport;
            support.SetApplicationDirectory(Application.StartupPath);
            support.SetClientVersion(Application.ProductVersion);
            support.SetStartTime(DateTime.Now);
            support.SetBarcode(ConfigurationManager.AppSettings["Barcode"]);
            support.SetBarServerUdp(ReadEndPoint("NetbarServerUdp"));
            support.SetBarServerTcp(ReadEndPoint("NetbarServerTcp"));
            support.SetClientMainFormName(ConfigurationManager.AppSettings["ClientMainFormName"]);

            TaskManager.thEvent += new TaskManager.TaskHandler(WriteData);
            TaskManager._managerEvent += new EggDataEventHandler(WriteData);
            TaskManager.EggMessageEvent += new EggMessageEventHandler(WriteMessage);

            // CreateDirectory is a no-op for folders that already exist, so restarts do not fail
            // here.
            Directory.CreateDirectory(Path.Combine(Application.StartupPath, "corefile/rar"));
            Directory.CreateDirectory(Path.Combine(Application.StartupPath, "corefile/temp"));
            Directory.CreateDirectory(Path.Combine(Application.StartupPath, "corefile/core"));

            TaskManager manager = new TaskManager();
            manager.startService();
            string line;
            // ReadLine returns null once standard input is closed, which ends the loop and leads
            // to stopService.
            while ((line = Console.ReadLine()) != null)
            {
                if (line.IndexOf('|') >= 0)
                {
                    TaskManager.ReceiveMessage(line);
                }
                else
                {
                    TaskManager.ReceiveCommand(line);
                }
            }
            manager.stopService();
        }

        private static IPEndPoint ReadEndPoint(string key)
        {
            string[] hostPort = ConfigurationManager.AppSettings[key].Split(':');
            return new IPEndPoint(IPAddress.Parse(hostPort[0]), int.Parse(hostPort[1]));
        }

        private static void WriteData(object sender, EggDataEventArgs e)
        {
            TaskManager.writelog(e.DataType + ":" + e.Data);
        }

        private static void WriteMessage(object sender, EggMessageEventArgs e)
        {
            TaskManager.writelog("message " + e.MessageType + ":" + e.Message);
        }
    }
}
