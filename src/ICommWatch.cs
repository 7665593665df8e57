using System;

namespace FieldLib.Comm
{
	public enum CommDirection
	{
		In,
		Out,
	}

	/// <summary>
	/// Watches the traffic of a port; the caller implements it.
	/// </summary>
	public interface ICommWatch
	{
		void Watch(CommDirection direction, byte[] bytes);
		void Watch(CommDirection direction, byte[] bytes, int offset, int count);
	}
}
