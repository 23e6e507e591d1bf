/*
 * Expands ${date(base,offset,boundary,format)} placeholders relative to a given time. ReplaceDate
 * repeatedly lets ReplaceFirst rewrite the first match in the text with a formatted date, while
 * ParseToDateTime applies the same steps to the first match but returns the DateTime itself. Both
 * shift the date by the optional signed offset, then optionally snap it to the start or end of its
 * month, year, quarter or week. Only ParseToDateTime reads the base date, and only it can also
 * truncate to the hour or minute.
 */
using System;
using Microsoft.Win32;
using System.Text;
using System.Text.RegularExpressions;
using Taldanex.Util;
using Taldanex.InterfaceFramework.Common;

namespace Taldanex.Util
{
	public class DateReg
	{
		/// <summary>
		/// Groups: 1 is the base date, 3, 4 and 5 are the sign, count and unit of the offset, 7 and
		/// 8 are the sign and unit of the boundary, and 10 is the format; 2, 6 and 9 are the
		/// optional comma-led segments that nest inside each other. For
		/// "${date(,-1M,+M,yyyy-MM-dd)}" group 4 is "1", group 5 is "M", group 8 is "M" and group
		/// 10 is "yyyy-MM-dd".
		/// </summary>
		private static Regex reg = new Regex (@"\$\{date\(([^,)]*)(,([+-]?)([0-9]*)([^,)]*)(,([+-]?)([^,)]*)(,([^\)]*))?)?)?\)\}", RegexOptions.Compiled | RegexOptions.IgnoreCase);
		public DateReg ()
		{
		}
		public static string ReplaceDate (string src)
		{
			return ReplaceDate (src, DateTime.Now);
		}
		public static string ReplaceDate (string src, DateTime startTime)
		{
			// Stops as soon as ReplaceFirst returns null, so other ${ placeholders are left in
			// place once no date placeholder remains.
			while (src.IndexOf ("${") >= 0) {
				string replaced = ReplaceFirst (src, startTime);
				if (replaced == null) {
					break;
				}
				src = replaced;
			}
			return src;	
		}
		static string ReplaceFirst (string src)
		{
			return ReplaceFirst (src, DateTime.Now);
		}
		/// <summary>
		/// Group 1 is not read here, so the base is always in_date; the matched text is swapped for
		/// the formatted result.
		/// </summary>
		static string ReplaceFirst (string src, DateTime in_date)
		{
			Match match = reg.Match (src);
			if (match.Groups.Count > 1) {
				DateTime dt = in_date;
				
				//increase
				if (match.Groups [2].Value.Length > 0) {
					// Digits default to 0 and the unit to days. Naming a unit with no count or a
					// zero count means one unit, so ",-M" is one month back, ",3" is three days
					// ahead and ",+0" changes nothing. Only the unit's first letter counts and it
					// is case-sensitive: M months, m minutes, q three months, w seven days; other
					// letters leave the date as is.
					int value = 0;
					if (match.Groups [4].Value.Length > 0) {
						value = Int32.Parse (match.Groups [4].Value);									
					}
					char type = 'd';
					if (match.Groups [5].Value.Length > 0) {
						if (value == 0) {
							value = 1;
						}
						type = match.Groups [5].Value [0];										
					}
					if (match.Groups [3].Value.Length > 0 && match.Groups [3].Value [0] == '-') {
						value = -value;
					}
					if (value != 0) {
						switch (type) {
						case 'M':						
							dt = dt.AddMonths (value);
							break;
						case 'y':		
							dt = dt.AddYears (value);
							break;
						case 'd':
							dt = dt.AddDays (value);
							break;
						case 'm':
							dt = dt.AddMinutes (value);
							break;
						case 'h':
							dt = dt.AddHours (value);
							break;
						case 'q':		
							dt = dt.AddMonths (value * 3);
							break;
						case 'w':
							dt = dt.AddDays (value * 7);
							break;
						}
						
					}
				}
				
				//lamda block
				if (match.Groups [6].Value.Length > 0) {
					// Only a leading '+' selects the end of the period; anything else gives its
					// start. The time of day is kept.
					bool forward = match.Groups [7].Value.Length > 0 && match.Groups [7].Value [0] == '+';
					if (match.Groups [8].Value.Length > 0) {
						switch (match.Groups [8].Value [0]) {
						case 'M':						
							// Forward adds a month first, goes to day 1 and steps back a day,
							// giving the last day of the original month: Jan 31 becomes Feb 28 or
							// 29, then Feb 1, then Jan 31.
							if (forward) {
								dt = dt.AddMonths (1);
							}
							dt = dt.AddDays (1 - dt.Day);
							if (forward) {
								dt = dt.AddDays (-1);
							}
							break;
						case 'y':
							//first day of the year
							int days = dt.DayOfYear;
							dt = dt.AddDays (1 - days);
					
							//last day of the year
							if (forward) {
								dt = dt.AddYears (1);
								dt = dt.AddDays (-1);
							}
							break;
						case 'q':
							//find the first day of the quarter
							int q_m = dt.Month - 1;
							q_m %= 3;
							if (forward) {
								dt = dt.AddMonths (3 - q_m);
								dt = dt.AddDays (-dt.Day);
							} else {
								dt = dt.AddMonths (-q_m);
								dt = dt.AddDays (1 - dt.Day);
							}
							break;
						case 'w':
							// Weeks run Monday to Sunday: a Wednesday moves -2 days to Monday or
							// +4 days to Sunday.
							switch (dt.DayOfWeek) {
							case DayOfWeek.Sunday:							
								if (!forward) {
									dt = dt.AddDays (-6);
								}
								break;
							case DayOfWeek.Monday:
								if (forward) {
									dt = dt.AddDays (6);
								}
								break;
							case DayOfWeek.Tuesday:			
								dt = dt.AddDays (forward ? 5 : -1);
								break;
							case DayOfWeek.Wednesday:
								dt = dt.AddDays (forward ? 4 : -2);
								break;
							case DayOfWeek.Thursday:

								dt = dt.AddDays (forward ? 3 : -3);
								break;
							case DayOfWeek.Friday:
								dt = dt.AddDays (forward ? 2 : -4);
								break;
							case DayOfWeek.Saturday:
								dt = dt.AddDays (forward ? 1 : -5);
								break;
							}
							break;
						}
					}
				}
				
				//final date format
				string format = "yyyyMMdd";
				if (match.Groups [9].Value.Length > 0) {
					format = match.Groups [10].Value;					
				}
				StringBuilder sb = new StringBuilder (src);
				sb.Remove (match.Index, match.Length);
				sb.Insert (match.Index, dt.ToString (format));
				return sb.ToString ();
			}
			return null;
		}
		
		public static DateTime ParseToDateTime (string expr)
		{
			return ParseToDateTime (expr, DateTime.Now);	
		}
		public static DateTime ParseToDateTime (string expr, DateTime in_date)
		{
			DateTime target = in_date;	
			Match match = reg.Match (expr);
			if (match.Groups.Count > 1) {
				// An unparsable base date is ignored and in_date stays the base.
				if (match.Groups [1].Value.Length > 0) {
					try {
						target = DateTime.Parse (match.Groups [1].Value);
					} catch {
					}
				}
				//increase
				if (match.Groups [2].Value.Length > 0) {

					int value = 0;
					if (match.Groups [4].Value.Length > 0) {
						value = Int32.Parse (match.Groups [4].Value);									
					}
					char type = 'd';
					if (match.Groups [5].Value.Length > 0) {
						if (value == 0) {
							value = 1;
						}
						type = match.Groups [5].Value [0];										
					}
					if (match.Groups [3].Value.Length > 0 && match.Groups [3].Value [0] == '-') {
						value = -value;
					}
					if (value != 0) {
						switch (type) {
						case 'M':						
							target = target.AddMonths (value);
							break;
						case 'y':		
							target = target.AddYears (value);
							break;
						case 'd':
							target = target.AddDays (value);
							break;
						case 'm':
							target = target.AddMinutes (value);
							break;
						case 'h':
							target = target.AddHours (value);
							break;
						case 'q':		
							target = target.AddMonths (value * 3);
							break;
						case 'w':
							target = target.AddDays (value * 7);
							break;
						}
					}
				}
				//lamda block
				if (match.Groups [6].Value.Length > 0) {
					bool forward = match.Groups [7].Value.Length > 0 && match.Groups [7].Value [0] == '+';
					if (match.Groups [8].Value.Length > 0) {
						switch (match.Groups [8].Value [0]) {
						case 'M':						
							if (forward) {
								target = target.AddMonths (1);
							}
							target = target.AddDays (1 - target.Day);
							if (forward) {
								target = target.AddDays (-1);
							}
							break;
						case 'y':
							//first day of the year
							int days = target.DayOfYear;
							target = target.AddDays (1 - days);
					
							//last day of the year
							if (forward) {
								target = target.AddYears (1);
								target = target.AddDays (-1);
							}
							break;
						case 'q':
							//find the first day of the quarter
							int q_m = target.Month - 1;
							q_m %= 3;
							if (forward) {
								target = target.AddMonths (3 - q_m);
								target = target.AddDays (-target.Day);
							} else {
								target = target.AddMonths (-q_m);
								target = target.AddDays (1 - target.Day);
							}
							break;
						case 'w':
							switch (target.DayOfWeek) {
							case DayOfWeek.Sunday:							
								if (!forward) {
									target = target.AddDays (-6);
								}
								break;
							case DayOfWeek.Monday:
								if (forward) {
									target = target.AddDays (6);
								}
								break;
							case DayOfWeek.Tuesday:			
								target = target.AddDays (forward ? 5 : -1);
								break;
							case DayOfWeek.Wednesday:
								target = target.AddDays (forward ? 4 : -2);
								break;
							case DayOfWeek.Thursday:
								target = target.AddDays (forward ? 3 : -3);
								break;
							case DayOfWeek.Friday:
								target = target.AddDays (forward ? 2 : -4);
								break;
							case DayOfWeek.Saturday:
								target = target.AddDays (forward ? 1 : -5);
								break;
							}
							break;
						// These units, unknown to ReplaceFirst, cut the time down to the hour or
						// the minute.
						case 'H':
							target = target.AddMinutes (-target.Minute);
							target = target.AddSeconds (-target.Second);
							target = target.AddMilliseconds (-target.Millisecond);
							break;
						case 'h':
							target = target.AddMinutes (-target.Minute);
							target = target.AddSeconds (-target.Second);
							target = target.AddMilliseconds (-target.Millisecond);
							break;
						case 'm':
							target = target.AddSeconds (-target.Second);
							target = target.AddMilliseconds (-target.Millisecond);
							break;
						}
					}
				}
			}
			return target;	
		}
		
	}
}
