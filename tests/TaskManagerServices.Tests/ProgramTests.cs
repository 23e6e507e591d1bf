/*
 * Checks the program only through the output of one shared ProgramRun, which xUnit builds once for
 * this class before its first test. Each test asserts that lines starting with given text are
 * present or absent, or compares where they stand. On failure it prints the whole output.
 */
using System;
using System.IO;
using Xunit;

namespace TaskManagerServices.Tests
{
	/// <summary>
	/// The jobs of the program, read from the output of one started program (see ProgramRun).
	/// </summary>
	public class ProgramTests : IClassFixture<ProgramRun>
	{
		ProgramRun run;

		public ProgramTests(ProgramRun run)
		{
			this.run = run;
		}

		void Has(string text)
		{
			Assert.True(run.Index(text) >= 0, "no line starts with '" + text + "' in:\n" + run.Output());
		}

		[Fact]
		public void AddUnpacksThePackageAndRefusesARunningName()
		{
			Has("add:once");
			Has("add:three");
			Assert.False(File.Exists(Path.Combine(run.Dir, "corefile/rar/once.rar")));
			Assert.False(File.Exists(Path.Combine(run.Dir, "corefile/core/once.xml")));
			Assert.True(File.Exists(Path.Combine(run.Dir, "corefile/core/TaskManagerServices.Tests.dll")));
			// msgA was added a second time while running, and a single begin shows the second add
			// was refused.
			Has("msgA已经在运行!");
			Assert.Equal(1, run.Count("egg:msgA begin"));
			Has("T nothere解压出现问题!");
			Has("egg:late begin");
		}

		[Fact]
		public void RunOnceHandsParamsAndBasketToTheEgg()
		{
			// 0001 is the barcode of the basket handed to the egg, which ProbeEgg puts after
			// begin.
			Assert.StartsWith("egg:once begin 0001 ", run.Line("egg:once begin"));
			Assert.Equal(1, run.Count("egg:once begin"));
			Has("egg:three begin");
		}

		[Fact]
		public void ScheduleRunsInTheFirstSecondsOfTheMinute()
		{
			string[] words = run.Line("egg:sched begin").Split(' ');
			// The last word is the second at start. The schedule matches every minute, so a start
			// in seconds 0 to 9 shows it fires near the start of the minute.
			Assert.InRange(int.Parse(words[words.Length - 1]), 0, 9);
			Has("出现其他类型T:unknown");
		}

		[Fact]
		public void QueueRunsEggsOfOneTypeOneAfterTheOther()
		{
			// qA and qB share the QueuedEgg type and must not overlap, while cA and cB, both
			// ProbeEgg, must overlap.
			Assert.True(run.Index("egg:qB begin") > run.Index("egg:qA end"), run.Output());
			Assert.True(run.Index("egg:cB begin") < run.Index("egg:cA end"), run.Output());
			Assert.True(run.Index("egg:cA begin") < run.Index("egg:cB end"), run.Output());
		}

		[Fact]
		public void MessagesReachTheEggsOfTheirType()
		{
			Has("egg:msgA got hello");
			Has("egg:msgB got world");
			Assert.Equal(-1, run.Index("egg:msgA got world"));
			Assert.Equal(-1, run.Index("egg:msgB got hello"));
			Has("message reply:hello from msgA");
			Has("egg:msgB got again");
		}

		[Fact]
		public void DeleteStopsAndRemovesTheEgg()
		{
			// del must report stopped before input was closed, so the stop comes from the delete
			// and not from shutdown.
			Assert.InRange(run.Index("egg:del stopped"), 0, run.CloseIndex - 1);
			Assert.Equal(-1, run.Index("egg:del got"));
		}

		[Fact]
		public void EndedAndOvertimeEggsAreRemoved()
		{
			Assert.Equal(-1, run.Index("egg:endN got"));
			Assert.Equal(-1, run.Index("egg:endE got"));
			// tos has a two-second overtime and tom a one-minute one; the bounds leave room for
			// the program's own delays.
			Assert.InRange(run.Between("egg:tos begin", "egg:tos stopped").TotalSeconds, 1, 15);
			Assert.InRange(run.Between("egg:tom begin", "egg:tom stopped").TotalSeconds, 55, 75);
			// stopme's hour of overtime never ran out, so it stops only once input is closed.
			Assert.True(run.Index("egg:stopme stopped") >= run.CloseIndex, run.Output());
		}

		[Fact]
		public void FaultsAreReportedAndTheLoopGoesOn()
		{
			Has("TaskExceptionRecord:throw:egg fault");
			Has("creat instance:");
			Has("load Assembly :");
		}

		[Fact]
		public void EndOfInputStopsEveryEggAndEndsTheProgram()
		{
			Assert.True(run.Exited, run.Output());
			Assert.True(run.Index("egg:msgB stopped") >= run.CloseIndex, run.Output());
		}

		[Fact]
		public void BasketLogsRunningTasksAndFindsDefinesOfAType()
		{
			Has("sched正在运行!!");
			Has("egg:sched find 1");
		}
	}
}
