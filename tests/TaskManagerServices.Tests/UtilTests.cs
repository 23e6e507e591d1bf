/*
 * Tests the schedule and date expressions of Taldanex.Util. CrontabExpr.Parse is compared with the
 * nearest matching minute of the current hour. DateReg is compared with fixed expected strings
 * built from one start time.
 */
using System;
using Taldanex.Util;
using Xunit;

namespace TaskManagerServices.Tests
{
	public class CrontabExprTests
	{
		// Parse keeps the ticks below a millisecond of now
		static TimeSpan Precision = TimeSpan.FromMilliseconds(1);

		// the minute of the hour nearest to now's minute
		static DateTime Nearest(DateTime now, int[] minutes)
		{
			// Cuts now to its whole minute, then picks from minutes the one in the same hour
			// closest to it, with the first listed winning a tie. For example, at 10:44 with 0 and
			// 30, 30 is 14 minutes away and 0 is 44, so it returns 10:30.
			DateTime hour = now.Date.AddHours(now.Hour);
			now = hour.AddMinutes(now.Minute);
			DateTime best = hour.AddMinutes(minutes[0]);
			foreach (int m in minutes)
			{
				if (Math.Abs((now - hour.AddMinutes(m)).TotalMinutes) < Math.Abs((now - best).TotalMinutes))
				{
					best = hour.AddMinutes(m);
				}
			}
			return best;
		}

		[Fact]
		public void ParseAcceptsTheLastValueOfAField()
		{
			Assert.Equal(DateTime.Today.AddHours(23).AddMinutes(59), CrontabExpr.Parse("${sch(59,23,*,*,*,*)}"), Precision);
		}

		[Fact]
		public void ParseGivesTheNearestMatchingMinute()
		{
			DateTime now = DateTime.Now;
			Assert.Equal(Nearest(now, new int[] { 0, 30 }), CrontabExpr.Parse("${sch(0 30,*,*,*,*,*)}"), Precision);
			Assert.Equal(Nearest(now, new int[] { 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20 }), CrontabExpr.Parse("${sch(10-20,*,*,*,*,*)}"), Precision);
			Assert.Equal(now.Date.AddHours(now.Hour).AddMinutes(now.Minute), CrontabExpr.Parse("${sch(*,*,*,*,*,*)}"), Precision);
			// Text that is not a complete schedule expression gives a time just after now.
			Assert.InRange(CrontabExpr.Parse("every day"), now, now.AddSeconds(5));
			Assert.InRange(CrontabExpr.Parse("${sch(0,8,*,*,*,*"), now, now.AddSeconds(5));
		}
	}

	public class DateRegTests
	{
		// a Wednesday
		static DateTime start = new DateTime(2024, 5, 15, 10, 30, 45);

		[Fact]
		public void ReplaceDateAppliesOffsetsAndKeepsTheText()
		{
			// From the Wednesday start: +1q adds three months (20240815), -1w gives 20240508, +90m
			// gives 12:00, and a bare 3 adds three days (20240518).
			Assert.Equal("a20240615b20250515c20240815d20240508e1200f12g20240518h",
				DateReg.ReplaceDate("a${date(,+1M)}b${date(,+1y)}c${date(,+1q)}d${date(,-1w)}e${date(,+90m,,HHmm)}f${date(,+2h,,HH)}g${date(,3)}h", start));
		}

		[Fact]
		public void ReplaceDateMovesToTheFirstOrLastDay()
		{
			// The third argument moves to the first or last day of the period, with weeks running
			// Monday to Sunday. In the last expression, -1M first gives 15 April, then +q moves to
			// the end of that quarter, 30 June.
			Assert.Equal("20240501 20240531 20240401 20240630 20240101 20241231 20240513 20240519 2024-06-30",
				DateReg.ReplaceDate("${date(,,-M)} ${date(,,+M)} ${date(,,-q)} ${date(,,+q)} ${date(,,-y)} ${date(,,+y)} ${date(,,-w)} ${date(,,+w)} ${date(,-1M,+q,yyyy-MM-dd)}", start));
		}

		[Fact]
		public void ParseToDateTimeCutsTheTime()
		{
			// -h and -m drop everything below the hour or minute after the offset is applied:
			// 8:30:45 becomes 8:30:00.
			Assert.Equal(new DateTime(2024, 5, 16, 10, 0, 0), DateReg.ParseToDateTime("${date(2024-05-15 10:30:45,+1d,-h)}"));
			Assert.Equal(new DateTime(2024, 5, 15, 8, 30, 0), DateReg.ParseToDateTime("${date(,-2h,-m)}", start));
		}
	}
}
