/*
 * Kinds of constraint a Value holds: none, one value, list or inclusive range.
 */
using System;

namespace Taldanex.Util
{
	internal enum ValueType : int
	{
		Arbitrary = 0,
		Value = 1,
		List = 2,
		Range = 3,
	}
}
