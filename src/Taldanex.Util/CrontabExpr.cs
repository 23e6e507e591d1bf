/*
 * Turns a ${sch(...)} schedule expression into one DateTime near the current time. Parse cuts out
 * the comma list, ParseParameter turns each entry into a Value constraint, and LastestTime
 * searches the six constraints from year down to minute for a date close to the reference time.
 */
using System;
using Taldanex.Util;
using Taldanex.InterfaceFramework.Common;

namespace Taldanex.Util
{
	public class CrontabExpr
	{
		#region crontab expr
		public static DateTime Parse(string expr){
			DateTime dt = DateTime.Now;
			string exprs = "${sch(";
			expr = expr.ToLower ();
			int startIdx = expr.IndexOf (exprs);
			if (startIdx < 0) {
				return dt;
			}
			startIdx += exprs.Length;

			// Seconds and milliseconds are dropped so candidates are compared on whole minutes;
			// the missing ')}' exit below returns the untruncated clock instead.
			dt = dt.AddSeconds (-dt.Second);
			dt = dt.AddMilliseconds (-dt.Millisecond);
		
			int endIdx = expr.IndexOf (")}", startIdx);
			if (endIdx < 0) {
				return DateTime.Now;
			}
			if (startIdx == endIdx) {
				return dt;
			}
			string param = expr.Substring (startIdx, endIdx - startIdx);
		
			// Entries arrive as minute, hour, day, month, weekday, year, but vals runs year to
			// minute, hence the crossed indexes below; the limit of 6 leaves any extra commas
			// inside the year entry.
			string[] parmarr = param.Split (new char[] { ',' }, 6);
			Value[] vals = new Value[] {new YearField (), new MonthField (), new DayField (), new WeekdayField (), new HourField (), new MinuteField ()};

			if (parmarr.Length >= 1 &&  parmarr [0] != null) {
				ParseParameter (parmarr [0].Trim (), vals [5]);
			}
			if (parmarr.Length >= 2 && parmarr [1] != null) {
				ParseParameter (parmarr [1].Trim (), vals [4]);
			}
			if (parmarr.Length >= 3 && parmarr [2] != null) {
				ParseParameter (parmarr [2].Trim (), vals [2]);
			}
			if (parmarr.Length >= 4 && parmarr [3] != null) {
				ParseParameter (parmarr [3].Trim (), vals [1]);
			}
			if (parmarr.Length >= 5 && parmarr [4] != null) {
				ParseParameter (parmarr [4].Trim (), vals [3]);
			}
			if (parmarr.Length >= 6 && parmarr [5] != null) {
				ParseParameter (parmarr [5].Trim (), vals [0]);
			}
			return LastestTime (dt, dt, vals, 0);
		}
		/// <summary>
		/// Each level handles one field and recurses: Value fixes it, Arbitrary leaves it, and List
		/// tries every entry and keeps the result nearest now in absolute minutes, with ties
		/// keeping the earlier one. Past the last field the built date ct comes back.
		/// </summary>
		static DateTime LastestTime (DateTime now, DateTime ct, Value[] vals, int start)
		{		
			DateTime tmp, dt = ct;
			double dev, df = double.MaxValue;
			if (start < vals.Length) {
				Value cur = vals [start];
				if (cur._type == ValueType.Value) {
					return LastestTime (now, cur.SetField(ct, cur._values[0]), vals, start + 1);
				} else if (cur._type == ValueType.List) {
					foreach (int i in cur._values) {
						tmp = LastestTime (now, cur.SetField(ct, i), vals, start + 1);
						dev = Math.Abs((now - tmp).TotalMinutes);
						if (dev < df) {
							df = dev;
							dt = tmp;
						}
					}
					return dt;
				} else if (vals [start]._type == ValueType.Range) {
					// Walks upward from the low bound and stops at the first candidate no nearer
					// than the best so far.
					for (int i = cur._values[0]; i <= cur._values[1]; i++) {
						tmp = LastestTime (now, cur.SetField(ct, i), vals, start + 1);
						dev = Math.Abs((now - tmp).TotalMinutes);
						if (dev < df) {
							df = dev;
							dt = tmp;
						} else {
							break;
						}
					}
					return dt;
				} else if(cur._type == ValueType.Arbitrary){
					return LastestTime (now, ct, vals, start + 1);
				}
			} 
			return dt;
		}		
		/// <summary>
		/// Empty text or a leading '*' leaves v untouched. A space selects a list, else a hyphen
		/// after the first character selects a range, else a single value. So "1-3 5" is a list
		/// whose "1-3" entry fails to parse and is dropped, and "-5" is parsed as minus five.
		/// </summary>
		private static void ParseParameter(string param, Value v)
		{
			if (param.Length > 0 && param[0] != '*')	{
				if(param.IndexOf(' ') > 0) {
					string[] parms = param.Split (' ');
					v._type = ValueType.List;
					int[] Tvs = new int[parms.Length];
					int c = 0;
					foreach(string s in parms){
						int val = -1;
						try{
							val = int.Parse (s); 
						}
						catch{
							continue;
						}
						if(val >= v.Start && val <= v.End){
							Tvs[c++] = val;
						}
					}
					// _values changes only when some entry survived; "3 x 7" keeps 3 and 7 in a
					// new two-slot array.
					if(c > 0) {
						if(c == parms.Length){
							v._values = Tvs;
						}
						else{
							v._values = new int[c];
							for(int i = 0; i < c; i++) {
								v._values [i] = Tvs [i];
							}
						}
					}
				} else if(param.IndexOf ('-') > 0) {
					string[] parms = param.Split ('-');
					v._type = ValueType.Range;
					v._values = new int[2];
					int cc = 0;
					// cc advances only on a successful parse, so a bad piece is skipped and the
					// next number takes its place; out-of-bounds ends fall back to Start and End.
					foreach(string s in parms){
						int bv = -1;
						try{
							bv = int.Parse (s);
						}
						catch{
							continue;
						}
						if(cc == 0) {
							v._values[0] = (bv >= v.Start && bv <= v.End ? bv : v.Start);
						} else if(cc == 1) {
							v._values[1] = (bv >= v.Start && bv <= v.End ? bv : v.End);
						}
						cc++;
					}
				} else {
					v._type = ValueType.Value;
					int val = -1;
					bool ok = true;
					try {
						val = int.Parse (param);
					}
					catch {
						ok = false;
					}
					if (ok && val >= v.Start && val <= v.End) {
						v._values = new int[1];
						v._values [0] = val;
					}
				}
			}
		}
	}
	#endregion
}
