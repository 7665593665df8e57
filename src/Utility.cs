/*
 * Joins two bytes big-endian: 0x01 and 0x02 give 0x0102, which is 258.
 */
using System;

namespace FieldLib
{
	public class Utility
	{
		public static ushort BytesToUShort(byte high, byte low)
		{
			return (ushort)((high << 8) | low);
		}
	}
}
