using System;

namespace FieldLib.Comm
{
	public class Statistics
	{
		public static Statistics s_Statistics = new Statistics();

		//bytes dropped by the link, in all and by port
		public uint m_dChecksumErrorByte;
		public uint[] m_dPortChecksumErrorByte = new uint[256];
	}
}
