/*
 * Sends link content between two addresses, and gets back the frame that follows a send.
 */
using System;

namespace FieldLib.Comm
{
	public interface IChannel
	{
		void Send(byte[] bytes, uint uSrcAddr, uint uDestAddr);
		Frame ReceiveFrame();
	}
}
