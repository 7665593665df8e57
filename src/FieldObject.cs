using System;

namespace FieldLib
{
	/// <summary>
	/// Base of the field objects: writes their log lines through Trace.
	/// </summary>
	public class FieldObject
	{
		public enum LogLevel
		{
			Warning,
			Error,
		}

		public void Log(LogLevel level, string message)
		{
			System.Diagnostics.Trace.WriteLine(System.DateTime.Now + " " + level + ": " + message);
		}

		public void Error(object sender, string message)
		{
			Log(LogLevel.Error, sender + ": " + message);
		}
	}
}
