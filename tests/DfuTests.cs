/*
 * Runs DFU sessions through a callback that records every event and signals a wait handle when a
 * session ends, either on a failed completion or on a completed manifest step. Each test gets a
 * fresh temporary file holding a comment line and zero bytes, and disposal releases the session
 * and deletes that file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Xunit;

namespace Melody_DFU.Tests
{
	/// <summary>
	/// Runs MelodyDfu and NativeMethods on the lib_dfu stand-in, with the module stand-in's port.
	/// </summary>
	[Collection("Serial port")]
	public class DfuTests : IDisposable
	{
		const string Comment = "Melody Audio 20240101_120000";
		readonly string file = Path.GetTempFileName();
		readonly List<int[]> events = new List<int[]>();
		readonly ManualResetEvent finished = new ManualResetEvent(false);
		readonly NativeMethods.dfu_callback callback;
		readonly MelodyDfu dfu;

		public DfuTests()
		{
			// The file is the comment, a newline and 1000 zero bytes, so its length is the
			// comment's length plus 1001.
			File.WriteAllBytes(file, Encoding.ASCII.GetBytes(Comment + "\n").Concat(new byte[1000]).ToArray());
			callback = (e, op, bytes_done, bytes_total, percent, result) =>
			{
				lock (events)
				{
					// The percent argument is not stored, so index 4 holds the result that Has
					// checks.
					events.Add(new int[] { e, op, bytes_done, bytes_total, result });
				}
				// A successful reconfigure or download completion does not end the wait; only a
				// failure or the manifest completion does.
				if (e == (int)NativeMethods.dfu_event.dfu_event_complete && (result != 0 || op == (int)NativeMethods.dfu_operation.dfu_operation_manifest))
				{
					finished.Set();
				}
			};
			dfu = new MelodyDfu(callback);
		}

		public void Dispose()
		{
			dfu.Dispose();
			File.Delete(file);
		}

		/// <summary>
		/// Reads the list without taking its lock, so tests call this only after the wait has
		/// ended.
		/// </summary>
		bool Has(NativeMethods.dfu_event e, NativeMethods.dfu_operation op, int result)
		{
			return events.Any(ev => ev[0] == (int)e && ev[1] == (int)op && ev[4] == result);
		}

		[Fact]
		public void DownloadRebootsTheModuleAndLoadsTheFile()
		{
			Uart uart = new Uart((isStatus, str) => { }, ports => { });
			MelodyUart melody = new MelodyUart(ref uart);
			uart.SetPortName(UartTests.ModulePort);
			Assert.True(melody.RestartToDfuMode());

			dfu.Connect(UartTests.ModulePort);
			Assert.True(dfu.StartDownload(file));
			Assert.True(finished.WaitOne(5000));
			dfu.Disconnect();

			long size = new FileInfo(file).Length;
			Assert.True(Has(NativeMethods.dfu_event.dfu_event_complete, NativeMethods.dfu_operation.dfu_operation_reconfigure, 0));
			int[][] progress = events.Where(ev => ev[0] == (int)NativeMethods.dfu_event.dfu_event_in_progress).ToArray();
			Assert.NotEmpty(progress);
			// Every progress event reports the whole file length as its total, and the last one
			// reports all of those bytes as done.
			Assert.All(progress, ev => Assert.Equal(size, ev[3]));
			Assert.Equal(size, progress.Last()[2]);
			Assert.True(Has(NativeMethods.dfu_event.dfu_event_complete, NativeMethods.dfu_operation.dfu_operation_manifest, 0));
			Assert.False(dfu.StartDownload(file));
		}

		[Fact]
		public void DownloadFailsOnAMissingPortOrFile()
		{
			dfu.Connect("/nonexistent/port");
			Assert.False(dfu.isConnected);
			Assert.False(dfu.StartDownload(file));

			dfu.Connect(UartTests.ModulePort);
			// A missing file still starts the download; the failure only arrives later, as a
			// completed download event carrying fail_file_open.
			Assert.True(dfu.StartDownload(file + ".missing"));
			Assert.True(finished.WaitOne(5000));
			dfu.Disconnect();
			Assert.True(Has(NativeMethods.dfu_event.dfu_event_complete, NativeMethods.dfu_operation.dfu_operation_download, (int)NativeMethods.dfu_result.fail_file_open));
		}

		/// <summary>
		/// Without inlining, the delegate's only strong reference ends with this frame, so after it
		/// returns only the session can keep the delegate alive.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		static MelodyDfu StartWithAFreshCallback(out WeakReference handed)
		{
			int calls = 0;
			NativeMethods.dfu_callback fresh = (e, op, bytes_done, bytes_total, percent, result) => calls++;
			handed = new WeakReference(fresh);
			return new MelodyDfu(fresh);
		}

		[Fact]
		public void TheSessionKeepsItsCallbackAlive()
		{
			WeakReference handed;
			MelodyDfu session = StartWithAFreshCallback(out handed);
			GC.Collect();
			GC.WaitForPendingFinalizers();
			Assert.True(handed.IsAlive);
			session.Dispose();
		}

		[Fact]
		public void GetFileInfoReadsTheComment()
		{
			StringBuilder sb_data = new StringBuilder(new string(' ', 4096));
			UInt16 vendor = 0;
			UInt16 product = 0;
			UInt16 device = 0;

			NativeMethods.libdfu_get_file_info(file, sb_data, ref vendor, ref product, ref device);
			Assert.Equal(Comment, sb_data.ToString());
		}
	}
}
