/*
 * Drives a serial firmware update of a Melody device from a WPF window. The constructor builds a
 * Uart, a MelodyUart that shares it, and a MelodyDfu whose native session reports back through
 * dfu_handler, which a GCHandle keeps alive. Connect sends a version query and shows the device's
 * name and build stamp beside the information read from the chosen .dfu file. Download and recover
 * disable the buttons and start an asynchronous download. dfu_handler then drives the status text
 * and progress bar, both of which marshal themselves onto the UI thread, and a call to
 * update_status with complete set re-enables the controls.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.IO.Ports;
using System.Text;
using System.Reflection;
using Melody_DFU;
using System.Runtime.InteropServices;
using System.Diagnostics;
using Microsoft.Win32;
using System.Globalization;
using System.Linq;
using System.IO;

namespace Melody_DFU
{
	/// <summary>
	/// Used to re-invoke progress on the progress bar's dispatcher when it is called from another
	/// thread.
	/// </summary>
	public delegate void ProgressDelegate(int percent);
	/// <summary>
	/// Used by update_status to re-invoke itself on the dispatcher of the status label.
	/// </summary>
	public delegate void StatusDelegate(string str, bool complete);

	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
		/// <summary>
		/// The same Uart instance is handed to MelodyUart, so the port name and baud rate set here
		/// also apply to its commands.
		/// </summary>
		private Uart uart;
		private MelodyUart melody;
		private MelodyDfu dfu;
		private GCHandle gch;
		/// <summary>
		/// Last whole percent passed to progress. dfu_handler moves the bar only when the truncated
		/// percent differs from it, and each download start resets it to 0.
		/// </summary>
		int per = 0;
		/// <summary>
		/// Raw last word of an Audio file's info text, kept before any date parsing.
		/// </summary>
		string dfu_date;
		/// <summary>
		/// Raw build stamp from the device's build line, kept as received.
		/// </summary>
		string dev_date;
		/// <summary>
		/// Chosen by UpdateFileInfo from whether the file info contains "Audio", which is checked
		/// first, or "Data".
		/// </summary>
		private enum MelodyType {Unknown, Audio, Data };

		public MainWindow()
		{
			// Must run before any named control below is touched, since it creates them.
			InitializeComponent();

			// configure the pull down list of baud rates
			baud_rates.IsEnabled = false;
			download.IsEnabled = false;
			quit.IsEnabled = true;

			// configure progress bar
			dfu_progress.Minimum = 0;
			dfu_progress.Maximum = 100;

			// Can already fill file_info when a .dfu file sits in the working folder. This runs
			// before uart exists, which is fine because UpdateFileInfo only uses the native call
			// and file_info.
			dfu_file.Text = GetFileName();

			// The Uart constructor calls listPorts synchronously with the current port names. That
			// fills com_ports and enables baud_rates again after it was disabled above.
			uart = new Uart(new LogDelegate(log), new AvailableComPorts(listPorts));
			melody = new MelodyUart(ref uart);

			NativeMethods.dfu_callback callback = new NativeMethods.dfu_callback(dfu_handler);
			// this should prevent GC from removing the callback..
			// if the caller doesn't exit cleanly this will never get collected
			gch = GCHandle.Alloc(callback);
			// MelodyDfu starts its native session here, so the handler can be called from this
			// point on.
			dfu = new MelodyDfu(callback);

			// populate the bauds
			baud_rates.Items.Clear();
			// Index 0 is 9600, the same rate the Uart constructor configures.
			Uart.BAUDS.ToList().ForEach(item => baud_rates.Items.Add(item));
			baud_rates.SelectedIndex = 0;

			Assembly assembly = Assembly.GetExecutingAssembly();
			FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(assembly.Location);
			ver_info.Content = "v" + fileVersionInfo.FileVersion;

			status.Content = "Ready";
		}

		/// <summary>
		/// Returns the full path of the first *.dfu file in the current working folder and loads
		/// its information into file_info. With no such file it returns the placeholder label text
		/// and leaves file_info untouched.
		/// </summary>
		private string GetFileName()
		{
			string[] files = Directory.GetFiles(@".\", "*.dfu");
			string filename = "Melody DFU File";
			if (files.Length > 0)
			{
				// The file found in the working folder, with its full path.
				filename = Path.GetFullPath(files[0]);
				UpdateFileInfo(filename);
			}

			return filename;
		}

		/// <summary>
		/// Releases the callback pin and ends the native session when the window closes.
		/// </summary>
		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			gch.Free();
			dfu.Dispose();
		}

		private static readonly DateTime UnixEpoch =
					 new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		/// <summary>
		/// About 2.5e11 seconds, the largest count AddSeconds can add to the epoch.
		/// UnixTimeStampToDateTime treats anything larger as milliseconds.
		/// </summary>
		private static readonly double MaxUnixSeconds =
			(DateTime.MaxValue - UnixEpoch).TotalSeconds;

		/// <summary>
		/// Fills file_info from the native file description, which is split on single spaces. The
		/// raw text is shown first. It is rewritten with a "Build:" line only when it has a word
		/// containing "Melody" and one containing "Audio" or "Data". Audio files keep their stamp
		/// in the last word, and Data files keep a Unix time in the fourth word.
		/// </summary>
		private void UpdateFileInfo(string name)
		{
			// query the file
			StringBuilder sb_data = new StringBuilder(new string(' ', 4096));
			UInt16 vendor = 0;
			UInt16 product = 0;
			UInt16 device = 0;


			// The StringBuilder's 4096-space content gives the native call room to write into, and
			// whatever it leaves there is split below.
			NativeMethods.libdfu_get_file_info(name,
				sb_data, ref vendor, ref product, ref device);

			file_info.Text = string.Format("{0}\n", sb_data);

			string[] data_entries = sb_data.ToString().Split(new char[] { ' '});

			// Contains matches substrings, so a word only has to include "Melody" or "Audio" to
			// count.
			int nPosDevName = Array.FindIndex(data_entries, row => row.Contains("Melody"));
			int nPosType = Array.FindIndex(data_entries, row => row.Contains("Audio"));
			MelodyType type = MelodyType.Unknown;

			if (nPosType < 0)
			{
				nPosType = Array.FindIndex(data_entries, row => row.Contains("Data"));
				if (nPosType >= 0)
				{
					type = MelodyType.Data;
				}
			}
			else
			{
				type = MelodyType.Audio;
			}

			// this hack checks that we at least have a device name
			if (nPosDevName >= 0 && type != MelodyType.Unknown)
			{
				file_info.Text = sb_data.ToString() + '\n';
				if (type == MelodyType.Audio)
				{
					// The last word is tried as yyyyMMdd_Hmmss, then as yyyyMMdd. If neither fits,
					// it is shown unchanged after "Build: ".
					dfu_date = data_entries[data_entries.Length - 1];
					string dfu_updated = data_entries[data_entries.Length - 1];
					DateTime parse_dt;
					if (DateTime.TryParseExact(data_entries[data_entries.Length - 1], "yyyyMMdd_Hmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out parse_dt))
					{
						dfu_updated = parse_dt.ToString();
					}
					else if (DateTime.TryParseExact(data_entries[data_entries.Length - 1], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out parse_dt))
					{
						dfu_updated = parse_dt.ToString();
					}
					file_info.Text += "Build: " + dfu_updated + '\n';
					// With exactly seven words, words 5 and 6 are appended raw. Word 6 is the same
					// stamp parsed above.
					if (data_entries.Length == 7)
					{
						file_info.Text += data_entries[5] + ' ' + data_entries[6];
					}
				}
				else
				{
					// Data files carry a Unix time in the fourth entry; a missing entry is shown
					// empty and a non-numeric one as it stands.
					string dfu_updated = data_entries.Length > 3 ? data_entries[3] : string.Empty;
					double seconds;
					if (double.TryParse(dfu_updated, out seconds))
					{
						dfu_updated = UnixTimeStampToDateTime(seconds).ToString();
					}
					file_info.Text += "Build: " + dfu_updated + '\n';
				}
			}
		}

		//called from thread
		public void log(bool isStatus, string str)
		{
			// Status messages go to update_status, which marshals to the UI thread. All other
			// messages only go to Trace output.
			if (isStatus)
			{
				update_status(str, false);
			}
			else
			{
				Trace.WriteLine(str);
			}
		}

		/// <summary>
		/// Fills com_ports and selects the first port. When called off the UI thread, it re-runs
		/// itself through Dispatcher.Invoke, which blocks the caller until the list is updated.
		/// </summary>
		private void listPorts(string[] ports)
		{
			if (com_ports.Dispatcher.CheckAccess())
			{
				com_ports.Items.Clear();
				ports.ToList().ForEach(item => com_ports.Items.Add(item));
				com_ports.SelectedIndex = 0;
				baud_rates.IsEnabled = true;
			}
			else
			{
				com_ports.Dispatcher.Invoke(new AvailableComPorts(listPorts), ports);
			}
		}

		/// <summary>
		/// If the dialog is cancelled, dfu_file keeps its old text, and that name is still passed
		/// to UpdateFileInfo.
		/// </summary>
		private void select_file_Click(object sender, RoutedEventArgs e)
		{
			OpenFileDialog openFileDialog = new OpenFileDialog();

			openFileDialog.Title = "Please choose a Melody DFU file";
			openFileDialog.FileName = "";
			openFileDialog.Filter = "DFU file(*.dfu)|*.dfu";

			if (openFileDialog.ShowDialog() == true)
			{
				dfu_file.Text = openFileDialog.FileName;
			}

			UpdateFileInfo(dfu_file.Text);
		}

		/// <summary>
		/// Values up to MaxUnixSeconds are read as seconds and larger ones as milliseconds, so 90
		/// gives 90 seconds after the epoch. The result has DateTimeKind.Utc, and ToString prints
		/// it without converting to local time.
		/// </summary>
		public static DateTime UnixTimeStampToDateTime(double unixTimeStamp)
		{
			// Unix timestamp is seconds past epoch
			if (unixTimeStamp <= MaxUnixSeconds)
				return UnixEpoch.AddSeconds(unixTimeStamp);
			
			return UnixEpoch.AddMilliseconds(unixTimeStamp);
		}

		// Button sync version
		private void connect_Click(object sender, RoutedEventArgs e)
		{
			string info;
						// Configure the Uart for communications
			try
			{
				// Any exception in this block ends the method with its message in device_info.
				// That includes the one readFromUart throws when the port cannot be opened.
				uart.SetPortName((string)com_ports.SelectedItem);
				uart.SetPortBaudRate((int)baud_rates.SelectedItem);
				// GetInfo sends "version" and returns the text received before its reader stopped.
				// The reply is judged below only by its content.
				melody.GetInfo(out info);
			}
			catch (Exception ex)
			{
				device_info.Text = ex.Message;
				return;
			}

			// Carriage returns are dropped so that the lines split on '\n' alone.
			info = info.Replace("\r", string.Empty);
			string[] entries = info.Split('\n');

			// this hack checks that we at least have a device name
			int nPosBuild = Array.FindIndex(entries, row => row.Contains("Build:"));
			int nPosDevName = Array.FindIndex(entries, row => row.Contains("Melody"));
			// A line containing "Build:" and one containing "Melody" must both be found. Otherwise
			// the reply counts as a failed connection and download stays disabled.
			if (nPosBuild >= 0 && nPosDevName >= 0)
			{
				string[] buildArray = entries[nPosBuild].Split(' ');
				string stamp = buildArray.Length > 1 ? buildArray[1] : string.Empty;
				string dev_updated = stamp;
				DateTime parse_dt;
				double seconds;
				// The stamp is the second word of the build line: with '_' it is read as
				// yyyyMMdd_Hmmss, otherwise as a Unix time; one that doesn't parse is shown as it is.
				if (stamp.ToCharArray().Contains('_'))
				{
					if (DateTime.TryParseExact(stamp, "yyyyMMdd_Hmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out parse_dt))
					{
						dev_updated = parse_dt.ToString();
					}
				}
				else if (double.TryParse(stamp, out seconds))
				{
					dev_updated = UnixTimeStampToDateTime(seconds).ToString();
				}
				// Shows the device-name line, the raw build line, then the parsed or raw stamp.
				device_info.Text = entries[nPosDevName] + '\n';
				device_info.Text += entries[nPosBuild] + '\n';
				device_info.Text += dev_updated + '\n';
				dev_date = stamp;
				status.Content = "Connected";
				// Download is enabled only after a recognised reply.
				download.IsEnabled = true;
			}
			else
			{
				device_info.Text = "Failed to communicate with Melody";
			}
		}
		private void download_Click(object sender, RoutedEventArgs e)
		{
			// The buttons stay disabled until update_status is called with complete set, or until
			// the start fails.
			quit.IsEnabled = false;
			connect.IsEnabled = false;
			download.IsEnabled = false;
			recover.IsEnabled = false;
			per = 0;

			// Set again because the port choice may have changed since connect.
			uart.SetPortName((string)com_ports.SelectedItem);

			// writeToUart closes the port before returning, so the native session below can open
			// the same port.
			melody.RestartToDfuMode();

			// Connect does nothing when the session is already connected. StartDownload then
			// proceeds over that connection.
			dfu.Connect((string)com_ports.SelectedItem);

			// async start
			if (!dfu.StartDownload(dfu_file.Text))
			{
				// StartDownload returns false only when no native connection exists. Download
				// stays disabled here, so connect must succeed again first.
				update_status("Update failed to start.", false);
				quit.IsEnabled = true;
				connect.IsEnabled = true;
				download.IsEnabled = false;
				recover.IsEnabled = true;
			}
		}

		private void quit_Click(object sender, RoutedEventArgs e)
		{
			Application.Current.Shutdown();
		}

		private void refresh_ports_Click(object sender, RoutedEventArgs e)
		{
			uart.RefreshComPorts(new AvailableComPorts(listPorts));
		}

		private void update_status(string str, bool complete)
		{
			// On the UI thread it sets the text directly; otherwise it re-invokes itself
			// synchronously. complete re-enables connect, quit and recover, but not download.
			if (status.Dispatcher.CheckAccess())
			{
				status.Content = str;
				if (complete)
				{
					connect.IsEnabled = true;
					quit.IsEnabled = true;
					recover.IsEnabled = true;
				}
			}

			else
			{
				status.Dispatcher.Invoke(new StatusDelegate(update_status), str, complete);
			}
		}

		private void progress(int percent)
		{
			// this should no longer happen, keeping in case the GUI goes sync in the future
			if (dfu_progress.Dispatcher.CheckAccess())
			{
				// Animates from the bar's current value to percent over 20 seconds. Each call
				// starts a new animation toward the newer value.
				Duration duration = new Duration(TimeSpan.FromSeconds(20));
				DoubleAnimation doubleanimation = new DoubleAnimation(percent, duration);
				dfu_progress.BeginAnimation(RangeBase.ValueProperty, doubleanimation);
			}
			else
			{
				dfu_progress.Dispatcher.Invoke(new ProgressDelegate(progress), percent);
			}
		}

		/// <summary>
		/// Called by the native session: ev selects the phase and op the operation, and result is
		/// only read on completion. All UI updates go through update_status and progress, so this
		/// can run off the UI thread.
		/// </summary>
		public void dfu_handler(int ev,
												int op,
												int bytes_done,
												int bytes_total,
												float percent,
												int result)
		{
			// Cast to compare with success and to print the result's name next to its number.
			NativeMethods.dfu_result result_code = (NativeMethods.dfu_result)result;

			switch ((NativeMethods.dfu_event)ev)
			{
				case NativeMethods.dfu_event.dfu_event_started:
					{
						switch ((NativeMethods.dfu_operation)op)
						{
							case NativeMethods.dfu_operation.dfu_operation_inactive: break;
							case NativeMethods.dfu_operation.dfu_operation_idle: break;
							case NativeMethods.dfu_operation.dfu_operation_upload: break; // cannot upload from a melody
							case NativeMethods.dfu_operation.dfu_operation_reconfigure:
								update_status("Rebooting to DFU Mode", false); break;
							case NativeMethods.dfu_operation.dfu_operation_download:
								update_status("Downloading", false); break;
							case NativeMethods.dfu_operation.dfu_operation_manifest:
								update_status("Waiting for device to finish updating", false); break;

						}
						break;
					}

				case NativeMethods.dfu_event.dfu_event_in_progress:
					{
						switch ((NativeMethods.dfu_operation)op)
						{
							case NativeMethods.dfu_operation.dfu_operation_download:
								// Only a change in the whole percent updates the UI. For example,
								// 12.3 and then 12.8 both truncate to 12, so the second call is
								// ignored. The byte-count text is skipped once bytes_done reaches
								// bytes_total.
								if ((int)percent != per)
								{
									per = (int)percent;
									progress(per);

									if (bytes_done != bytes_total)
									{
										update_status(string.Format("Downloading {0} of {1}", bytes_done, bytes_total), false);
									}
								}
								break;

							case NativeMethods.dfu_operation.dfu_operation_upload: break; // cannot upload from a melody
							case NativeMethods.dfu_operation.dfu_operation_reconfigure: break;
						}
					}
					break;

				case NativeMethods.dfu_event.dfu_event_idle: break;
				case NativeMethods.dfu_event.dfu_event_connected: break;
				case NativeMethods.dfu_event.dfu_event_disconnected: break;
				case NativeMethods.dfu_event.dfu_event_complete:
					{
						switch ((NativeMethods.dfu_operation)op)
						{
							case NativeMethods.dfu_operation.dfu_operation_upload:
							case NativeMethods.dfu_operation.dfu_operation_download:
								// A failed download re-enables the controls and disconnects. A
								// successful one leaves them disabled until the manifest phase
								// completes.
								if (result_code != NativeMethods.dfu_result.success)
								{
									// When result matches no dfu_result member, the enum's
									// ToString gives the number itself, so both parts of the
									// message show the same value.
									update_status(string.Concat("Error ", result, " \"", result_code.ToString() + '\"'), true);
									dfu.Disconnect();
								}
								else
								{
									update_status("Download Complete", false);
								}
								break;
							case NativeMethods.dfu_operation.dfu_operation_manifest:
								if (result_code == NativeMethods.dfu_result.success)
								{
									update_status("Update Complete", true);
								}
								else
								{
									update_status(string.Concat("Error ", result, " \"", result_code.ToString() + '\"'), true);
								}
								// Disconnected whether the manifest phase succeeded or not.
								dfu.Disconnect();
								break;
							case NativeMethods.dfu_operation.dfu_operation_reconfigure: break;
						}
					}
					break;



				default: break;


			}

		}


		/// <summary>
		/// Same as download_Click, but it skips SetPortName and the restart command and connects
		/// the native session directly on the selected port.
		/// </summary>
		private void recover_Click(object sender, RoutedEventArgs e)
		{
			quit.IsEnabled = false;
			connect.IsEnabled = false;
			download.IsEnabled = false;
			recover.IsEnabled = false;
			per = 0;

			dfu.Connect((string)com_ports.SelectedItem);

			// async start
			if (!dfu.StartDownload(dfu_file.Text))
			{
				update_status("Update failed to start.", false);
				quit.IsEnabled = true;
				connect.IsEnabled = true;
				download.IsEnabled = false;
				recover.IsEnabled = true;
			}
		}
	}
}
