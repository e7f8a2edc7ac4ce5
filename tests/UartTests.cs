using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace Melody_DFU.Tests
{
	/// <summary>
	/// Uart keeps one static SerialPort, so every test that makes one runs in this collection.
	/// The module stand-in's port and output file come from tests/run.sh.
	/// </summary>
	[Collection("Serial port")]
	public class UartTests
	{
		internal static readonly string ModulePort = Environment.GetEnvironmentVariable("MODULE_PORT");

		internal static int ModuleReceived(string command)
		{
			string log = Environment.GetEnvironmentVariable("MODULE_LOG");
			using (StreamReader reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
			{
				return reader.ReadToEnd().Split('\n').Count(line => line == command);
			}
		}

		[Fact]
		public void RefreshComPortsHandsOnThePortNames()
		{
			Uart uart = new Uart((isStatus, str) => { }, ports => { });
			string[] listed = null;
			uart.RefreshComPorts(ports => listed = ports);
			Assert.Equal(SerialPort.GetPortNames(), listed);
		}

		[Fact]
		public void GetInfoReadsTheModulesNameAndBuild()
		{
			Uart uart = new Uart((isStatus, str) => { }, ports => { });
			MelodyUart melody = new MelodyUart(ref uart);
			uart.SetPortName(ModulePort);
			uart.SetPortBaudRate(Uart.BAUDS[4]);

			string info;
			Assert.True(melody.GetInfo(out info));
			string[] entries = info.Replace("\r", string.Empty).Split('\n');
			Assert.Contains(entries, row => row.Contains("Melody"));
			Assert.Contains(entries, row => row.StartsWith("Build: 20240101_120000"));
		}

		[Fact]
		public void GetInfoThrowsAndLogsWhenThePortDoesNotOpen()
		{
			string logged = null;
			Uart uart = new Uart((isStatus, str) => logged = str, ports => { });
			MelodyUart melody = new MelodyUart(ref uart);
			uart.SetPortName("/nonexistent/port");

			string info;
			Exception ex = Assert.ThrowsAny<Exception>(() => melody.GetInfo(out info));
			Assert.Equal("Failed to open COM port /nonexistent/port", ex.Message);
			Assert.Contains("Failed to open COM port with", logged);
		}

		[DllImport("libc")]
		static extern int posix_openpt(int flags);
		[DllImport("libc")]
		static extern int grantpt(int fd);
		[DllImport("libc")]
		static extern int unlockpt(int fd);
		[DllImport("libc")]
		static extern IntPtr ptsname(int fd);
		[DllImport("libc")]
		static extern int close(int fd);
		[DllImport("libc")]
		static extern IntPtr write(int fd, byte[] buffer, IntPtr count);

		[Fact]
		public void AFailedWriteClosesThePort()
		{
			// A pseudo-terminal that nobody reads: once its buffer is full, a write times out.
			// It keeps sending "Ready", so each reader ends by itself: under Mono, aborting a reader
			// that is still polling the port can crash the runtime.
			int master = posix_openpt(0x102); // O_RDWR | O_NOCTTY
			grantpt(master);
			unlockpt(master);
			string port = Marshal.PtrToStringAnsi(ptsname(master));
			Uart uart = new Uart((isStatus, str) => { }, ports => { });
			MelodyUart melody = new MelodyUart(ref uart);
			byte[] data = new byte[1 << 20];
			byte[] ready = uart.GetBytes("Ready");
			bool feeding = true;
			Thread feed = new Thread(() =>
			{
				while (feeding)
				{
					write(master, ready, (IntPtr)ready.Length);
					Thread.Sleep(20);
				}
			});
			feed.Start();
			string info;

			// SetPortName throws while the port is still open.
			uart.SetPortName(port);
			Assert.ThrowsAny<Exception>(() => uart.readFromUart(data, "Ready", out info));
			uart.SetPortName(port);
			Assert.False(uart.writeToUart(data, "Ready"));
			uart.SetPortName(port);
			Assert.False(uart.writeToUart(data, ""));
			feeding = false;
			feed.Join();
			close(master);

			uart.SetPortName(ModulePort);
			Assert.True(melody.GetInfo(out info));
		}

		[Fact]
		public void RestartToDfuModeSendsTheRebootCommand()
		{
			Uart uart = new Uart((isStatus, str) => { }, ports => { });
			MelodyUart melody = new MelodyUart(ref uart);
			uart.SetPortName(ModulePort);
			int before = ModuleReceived("DFU");

			Assert.True(melody.RestartToDfuMode());
			Assert.Equal(before + 1, ModuleReceived("DFU"));
		}
	}
}
