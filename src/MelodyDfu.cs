/*
 * Owns one native DFU session handle, created at construction from the given callback and released
 * by Dispose. Connect and Disconnect track the link in isConnected. StartDownload runs the
 * enter-mode and download calls on a new thread so the caller returns at once, and results arrive
 * only through the callback.
 */
using System;


namespace Melody_DFU
{
	class MelodyDfu : IDisposable
	{
		string port;
		public bool isConnected;
		System.IntPtr inst = System.IntPtr.Zero;
		// Held for the session's life, so the garbage collector cannot reclaim what native code calls.
		NativeMethods.dfu_callback callback;

		public MelodyDfu(NativeMethods.dfu_callback callback)
		{
			// need to have callback handler already body here
			this.callback = callback;
			inst = NativeMethods.libdfu_start(callback);
		}

		public void Dispose()
		{
			NativeMethods.libdfu_exit(inst);
			inst = System.IntPtr.Zero;
		}

		public void Connect(string com_port)
		{
			// already started
			if (inst != System.IntPtr.Zero &&
				!isConnected)
			{
				port = com_port;
				// isConnected becomes true only when the native call returns 0. Any other value
				// leaves it false, so StartDownload will refuse.
				if (NativeMethods.libdfu_connect(inst, port) == 0)
				{
					isConnected = true;
				}
			}
		}

		public void Disconnect()
		{
			if (inst != System.IntPtr.Zero &&
				isConnected)
			{
				NativeMethods.libdfu_disconnect(inst);
				isConnected = false;
			}
		}

		public bool StartDownload(string filename)
		{
			if (inst != System.IntPtr.Zero &&
				isConnected)
			{
				System.Threading.Thread thread = new System.Threading.Thread(delegate () {
					DownloadThread(filename);
				});
				thread.Start();
				// true only means the thread has started, not that the download succeeded.
				return true;
			}

			return false;
		}

		public void DownloadThread(string filename)
		{
			NativeMethods.libdfu_enter_dfu_mode(inst);
			NativeMethods.libdfu_start_download(inst, filename);
		}
	}
}
