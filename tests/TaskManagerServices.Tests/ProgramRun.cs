/*
 * Runs the program once under mono in a fresh temporary folder and drives it through standard
 * input. Every stdout and stderr line is kept with the time it arrived. The constructor packs one
 * package per case, types add, delete and message lines in a fixed order, and waits for chosen
 * output lines between steps. It then closes input and waits for exit, after which the tests only
 * query the kept lines. WaitFor stops only on time or exit and never fails, so a step that did not
 * happen shows up later as a missing line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace TaskManagerServices.Tests
{
	/// <summary>
	/// Starts the built program as the README does, in a folder of its own, adds the packages
	/// that the tests need, types the lines of each job and keeps every line that it prints.
	/// </summary>
	public class ProgramRun : IDisposable
	{
		public string Dir;
		/// <summary>
		/// This is the number of lines kept just before input was closed; lines at or past it came
		/// during shutdown.
		/// </summary>
		public int CloseIndex;
		public bool Exited;
		List<string> _lines = new List<string>();
		List<DateTime> _times = new List<DateTime>();
		Process _process;
		const string EggDll = "TaskManagerServices.Tests.dll";

		public ProgramRun()
		{
			Dir = Path.Combine(Path.GetTempPath(), "tms" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Path.Combine(Dir, "corefile/rar"));
			// Everything except the egg assembly is copied, so that assembly reaches the program
			// only inside the packages.
			foreach (string f in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
			{
				if (Path.GetFileName(f) != EggDll)
				{
					File.Copy(f, Path.Combine(Dir, Path.GetFileName(f)));
				}
			}
			Pack("once", "ProbeEgg", "normal", "");
			Pack("three", "ProbeEgg", "normal", "");
			Pack("sched", "SchedEgg", "tasks", "<cyctype>1</cyctype><cyc>${sch(*,*,*,*,*,*)}</cyc>");
			Pack("unknown", "ProbeEgg", "normal", "<cyctype>2</cyctype>");
			Pack("throw", "ProbeEgg", "throw", "");
			Pack("notype", "NoSuchEgg", "normal", "");
			Pack("nodll", "ProbeEgg", "normal", "<Assembly>missing.dll</Assembly>");
			Pack("msgA", "ProbeEgg", "wait", "<mesType>m1</mesType>");
			Pack("msgB", "ProbeEgg", "wait", "<mesType>m2</mesType>");
			Pack("del", "ProbeEgg", "wait", "<mesType>d</mesType>");
			Pack("endN", "ProbeEgg", "normal", "<mesType>n</mesType>");
			Pack("endE", "ProbeEgg", "emergency", "<mesType>e</mesType>");
			Pack("qA", "QueuedEgg", "hold", "<concurrent>0</concurrent>");
			Pack("qB", "QueuedEgg", "hold", "<concurrent>0</concurrent>");
			Pack("cA", "ProbeEgg", "hold", "");
			Pack("cB", "ProbeEgg", "hold", "");
			Pack("stopme", "ProbeEgg", "wait", "<overtime>1</overtime><overtimeUnit>h</overtimeUnit>");
			Pack("tos", "ProbeEgg", "wait", "<overtime>2</overtime><overtimeUnit>s</overtimeUnit>");
			Pack("tom", "ProbeEgg", "wait", "<overtime>1</overtime><overtimeUnit>m</overtimeUnit>");

			ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Dir, "TaskManagerServices.exe") + "\"");
			psi.UseShellExecute = false;
			psi.RedirectStandardInput = true;
			psi.RedirectStandardOutput = true;
			psi.RedirectStandardError = true;
			psi.StandardOutputEncoding = Encoding.UTF8;
			psi.EnvironmentVariables["MONO_IOMAP"] = "all";
			psi.EnvironmentVariables["LANG"] = "C.UTF-8";
			_process = Process.Start(psi);
			_process.OutputDataReceived += new DataReceivedEventHandler(OnOutput);
			_process.ErrorDataReceived += new DataReceivedEventHandler(OnOutput);
			_process.BeginOutputReadLine();
			_process.BeginErrorReadLine();

			// two eggs alone in one turn of the loop, as the messages job needs
			Send("0:msgA");
			Send("0:msgB");
			WaitFor("egg:msgA begin", 30);
			WaitFor("egg:msgB begin", 5);
			// nothere has no package, which the tests expect to be reported as a failed unpack.
			foreach (string name in new string[] { "once", "sched", "unknown", "throw", "notype", "nodll", "del",
				"endN", "endE", "qA", "qB", "cA", "cB", "stopme", "tos", "tom", "nothere" })
			{
				Send("0:" + name);
			}
			Send("3:three");
			WaitFor("egg:del begin", 30);
			// These are typed only once del has begun, so msgA, msgB and del are all running when
			// the messages arrive.
			Send("m1|hello");
			Send("m2|world");
			Send("1:del");
			// This is typed after del was deleted; the tests expect del never to report got.
			Send("d|after");
			// Added packages are consumed, so msgA is packed again in order to be added while its
			// egg still runs, which the tests expect to be refused.
			Pack("msgA", "ProbeEgg", "wait", "<mesType>m1</mesType>");
			Send("0:msgA");
			// This gives endN and endE, which end at once, time to be removed before messages of
			// their types are typed.
			Thread.Sleep(11000);
			Send("n|late");
			Send("e|late");
			WaitFor("egg:sched begin", 120);
			// tom's overtime is one minute, so a two-minute wait leaves room for it to be stopped.
			WaitFor("egg:tom stopped", 120);
			WaitFor("egg:qB end", 60);
			// a schedule that takes the loop a while to read, and lines typed while it reads
			Pack("slow", "ProbeEgg", "normal", "<cyctype>1</cyctype><cyc>${sch(" + Numbers(0, 59) + "," + Numbers(0, 23) + ","
				+ Numbers(1, 31) + "," + Numbers(1, 12) + ",*," + Numbers(2001, 2030) + ")}</cyc>");
			Pack("late", "ProbeEgg", "normal", "");
			Send("0:slow");
			WaitFor("add:slow", 30);
			// the second turn from here reads the list with slow in it, just after this line
			WaitFor("出现其他类型T:unknown", Count("出现其他类型T:unknown") + 2, 30);
			Send("0:late");
			// msgB sleeps ten seconds on slow, so again is handled only after that.
			Send("m2|slow");
			Send("m2|again");
			WaitFor("egg:msgB got again", 60);
			WaitFor("egg:late begin", 30);
			// Lines at or past CloseIndex were printed once input was closed, which lets the tests
			// tell stops at shutdown from earlier ones.
			lock (_lines)
			{
				CloseIndex = _lines.Count;
			}
			_process.StandardInput.Close();
			// Exited is false if the program still runs after a minute, and Dispose then kills it.
			Exited = _process.WaitForExit(60000);
		}

		/// <summary>
		/// Writes corefile/rar/NAME.rar holding NAME.xml and this assembly; the elements in settings
		/// come first, so they stand before the defaults that they replace.
		/// </summary>
		void Pack(string name, string type, string mode, string settings)
		{
			string dll = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, EggDll);
			string xml = "<tasks><task>" + settings + "<taskid>" + name + "</taskid><taskname>" + name + "</taskname>"
				+ "<overtime>0</overtime><overtimeUnit>s</overtimeUnit><cyctype>0</cyctype><cyc></cyc>"
				+ "<Params><name>" + name + "</name><mode>" + mode + "</mode></Params><Assembly>" + EggDll + "</Assembly>"
				+ "<type>TaskManagerServices.Tests." + type + "</type><concurrent>1</concurrent><mesType>x</mesType></task></tasks>";
			RarWriter.Write(Path.Combine(Dir, "corefile/rar/" + name + ".rar"), new string[] { name + ".xml", EggDll },
				new byte[][] { Encoding.UTF8.GetBytes(xml), File.ReadAllBytes(dll) });
		}

		/// <summary>
		/// This builds a space-separated run of whole numbers with both ends included; for example,
		/// Numbers(1, 3) gives 1 2 3.
		/// </summary>
		static string Numbers(int from, int to)
		{
			string[] numbers = new string[to - from + 1];
			for (int i = 0; i < numbers.Length; i++)
			{
				numbers[i] = (from + i).ToString();
			}
			return string.Join(" ", numbers);
		}

		/// <summary>
		/// Both streams land here on background threads, so the line and its time are added under
		/// one lock and stay index-aligned. A null Data marks the end of a stream and is skipped.
		/// </summary>
		void OnOutput(object sender, DataReceivedEventArgs e)
		{
			if (e.Data != null)
			{
				lock (_lines)
				{
					_lines.Add(e.Data);
					_times.Add(DateTime.Now);
				}
			}
		}

		void Send(string line)
		{
			_process.StandardInput.WriteLine(line);
			_process.StandardInput.Flush();
		}

		void WaitFor(string text, int seconds)
		{
			WaitFor(text, 1, seconds);
		}

		/// <summary>
		/// Polls every 50 ms until count lines start with text, the time runs out, or the program
		/// exits, and returns in every case without failing.
		/// </summary>
		void WaitFor(string text, int count, int seconds)
		{
			DateTime end = DateTime.Now.AddSeconds(seconds);
			while (Count(text) < count && DateTime.Now < end && !_process.HasExited)
			{
				Thread.Sleep(50);
			}
		}

		/// <summary>
		/// Where the first line that starts with text stands in the output, or -1.
		/// </summary>
		public int Index(string text)
		{
			lock (_lines)
			{
				return _lines.FindIndex(delegate(string l) { return l.StartsWith(text); });
			}
		}

		public int Count(string text)
		{
			lock (_lines)
			{
				return _lines.FindAll(delegate(string l) { return l.StartsWith(text); }).Count;
			}
		}

		public string Line(string text)
		{
			int i = Index(text);
			return i < 0 ? null : _lines[i];
		}

		/// <summary>
		/// Gives the time between the first lines starting with first and second. If either is
		/// absent, Index gives -1 and the list indexer throws.
		/// </summary>
		public TimeSpan Between(string first, string second)
		{
			lock (_lines)
			{
				return _times[Index(second)] - _times[Index(first)];
			}
		}

		public string Output()
		{
			lock (_lines)
			{
				return string.Join("\n", _lines.ToArray());
			}
		}

		/// <summary>
		/// Kills the program if it still runs, then deletes the folder with everything unpacked
		/// into it.
		/// </summary>
		public void Dispose()
		{
			if (!_process.HasExited)
			{
				_process.Kill();
			}
			Directory.Delete(Dir, true);
		}
	}
}
