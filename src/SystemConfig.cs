using System;

namespace FieldLib
{
	public class SystemConfig
	{
		public enum EnumScheduleManner
		{
			BackThread,
		}

		public static SystemConfig GlobalSystemConfig = new SystemConfig();

		//no link checksum: a frame is taken on its end flag
		public bool EnableLinkCheck = false;
		public EnumScheduleManner ScheduleManner = EnumScheduleManner.BackThread;
	}
}
