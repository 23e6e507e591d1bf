/*
 * Defines calendar fields for a schedule, each giving an inclusive value range through Start and
 * End and a SetField that moves a DateTime by the offset needed to make that field equal a given
 * value. Each subclass fixes its own range and moving rule, while the base class also holds
 * per-field _type and _values.
 */
using System;

namespace Taldanex.Util {	

    /// <summary> 
	/// 值
	/// </summary>
	abstract class Value{
        public ValueType _type;
        public int[] _values;


        public abstract int Start{get;}
		public abstract int End{get;}
        public abstract DateTime SetField(DateTime t, int v);
    }

	/// <summary>
	/// 分钟域
	/// </summary>
    class MinuteField : Value{
		
		public override int Start{
			get{return 0;}
		}
		public override int End{
			get{return 59;}
		}
		
		public override DateTime SetField(DateTime t, int v){
			// Shifting by the difference keeps hours and seconds; minutes outside 0 to 59 roll
			// into adjacent hours.
			return t.AddMinutes(v - t.Minute);
		}
	}
	/// <summary>
	/// 小时域
	/// </summary>
    class HourField : Value
    {
		
		public override int Start{
			get{return 0;}
		}
		public override int End{
			get{return 23;}
		}
		
		public override DateTime SetField(DateTime t, int v){
			return t.AddHours(v - t.Hour);
		}
	}

	/// <summary>
	/// 天域
	/// </summary>
    class DayField : Value
    {
		
		public override int Start{
			get{return 0;}
		}

		public override int End{
			get{return 31;}
		}
		public override DateTime SetField(DateTime t, int v){
			// Adding a month and then subtracting that date's day yields the last day of t's
			// month, e.g. February 10, 2023 gives February 28.
			DateTime tmp = t.AddMonths(1);
			tmp = tmp.AddDays(-tmp.Day);
			// Clamps v to the month length, so 31 becomes 28 in that February.
			v = v > tmp.Day ? tmp.Day : v;
			return t.AddDays(v - t.Day);
		}
	}
	/// <summary>
	/// 星期域
	/// </summary>
    class WeekdayField : Value
    {
		
		public override int Start{
			get{return 0;}
		}
		public override int End{
			get{return 6;}
		}
		public override DateTime SetField(DateTime t, int v){
			// Moves within t's Sunday-based week, e.g. Wednesday with v 0 goes back three days.
			return t.AddDays(v - (int)t.DayOfWeek);
		}
	}
	/// <summary>
	/// 月域
	/// </summary>
    class MonthField : Value
    {
		
		public override int Start{
			get{return 1;}
		}
		public override int End{
			get{return 12;}
		}
		public override DateTime SetField(DateTime t, int v){
			// AddMonths clamps the day, e.g. January 31 set to month 2 gives February 28 or 29.
			return t.AddMonths(v - t.Month);
		}
	}
	/// <summary>
	/// 年域
	/// </summary>
    class YearField : Value
    {
		
		public override int Start{
			get{return 1900;}
		}
		
		public override int End{
			get{return 2200;}
		}

		public override DateTime SetField(DateTime t, int v){
			return t.AddYears(v - t.Year);
		}
	}
}
