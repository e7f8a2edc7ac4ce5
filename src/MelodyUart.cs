/*
 * Sends carriage-return-terminated text commands through the shared Uart. "version" waits for a
 * reply ending in "Ready\n\r", while "DFU" is sent without waiting for a reply.
 */
using System;

namespace Melody_DFU
{
	class MelodyUart
	{
		Uart uart;

		public MelodyUart(ref Uart rUart)
		{
			uart = rUart;
		}

		public bool GetInfo(out string info)
		{
			string strIn = "version" + Convert.ToChar(13);

			byte[] buffer = uart.GetBytes(strIn);

			return uart.readFromUart(buffer, "Ready" + '\n' + '\r', out info);
		}

		public bool RestartToDfuMode()
		{
			string strIn = "DFU" + Convert.ToChar(13);

			byte[] buffer = uart.GetBytes(strIn);
			return uart.writeToUart(buffer, "");
		}
	}
}
