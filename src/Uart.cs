/*
 * Holds one SerialPort in a static field, set up for 8 data bits, no parity, one stop bit and no
 * handshake, with 500 ms timeouts. Each exchange opens the port and writes a command, optionally
 * letting ReadFor poll the input on a second thread until a token appears. After at most 500 ms it
 * aborts the reader, discards pending input and closes the port. The caller and reader share
 * _continue, success and readBuffer: _continue must be true before the reader starts, and the
 * reader sets the other two once the token is seen.
 */
using System;
using System.Text;
using System.Threading;
using System.IO.Ports;
using System.Text.RegularExpressions;

namespace Melody_DFU
{
    public delegate void AvailableComPorts(string[] ports);
    public delegate void LogDelegate(bool isStatus, string str);

    public class Uart
    {
        /// <summary>
        /// Offered in the window's baud list. Index 0 matches the 9600 default set in the
        /// constructor.
        /// </summary>
        public static readonly Int32[] BAUDS = new Int32[] { 9600, 19200, 38400, 57600, 115200 };

        /// <summary>
        /// Static, so it is shared by every Uart instance, like _serialPort.
        /// </summary>
        private static bool _continue;
        private bool success = false;
        private static SerialPort _serialPort;
        private LogDelegate mLog;
        /// <summary>
        /// Holds "NA" until a read starts, because ReadFor and ReadForResult clear it first.
        /// </summary>
        private string readBuffer = "NA";

        public Uart(LogDelegate log, AvailableComPorts listPorts)
        {
            mLog = log;

            // Reported before the port object exists, and the delegate runs on the constructing
            // thread.
            listPorts(SerialPort.GetPortNames());

            _serialPort = new SerialPort();
            _serialPort.BaudRate = 9600;
            _serialPort.Parity = Parity.None;
            _serialPort.DataBits = 8;
            _serialPort.StopBits = StopBits.One;
            _serialPort.Handshake = Handshake.None;
            _serialPort.NewLine = "\r"; // NewLine is used by ReadLine()

            // Set the read/write timeouts
            _serialPort.ReadTimeout = 500;
            _serialPort.WriteTimeout = 500;
        }

        public void RefreshComPorts(AvailableComPorts listPorts)
        {
            listPorts(SerialPort.GetPortNames());
        }

        /// <summary>
        /// Polls ReadExisting without waiting and appends everything received. When the accumulated
        /// text contains token, the whole text so far becomes readBuffer and success is set. The
        /// loop has no other exit, so without the token it runs until the caller aborts the thread.
        /// If the port is closed, it logs and returns with readBuffer empty.
        /// </summary>
        public void ReadFor(string token)
        {
            readBuffer = "";
            string tmp;
            try
            {
                tmp = _serialPort.ReadExisting();
            }
            catch (InvalidOperationException ex)
            {
                string mLogstr = string.Format("{0} Failed to open COM port with {1}", DateTime.Now, ex.ToString());
                mLog(false, mLogstr);
                return;
            }

            while (_continue)
            {
                if (tmp.Contains(token))
                {
                    _continue = false;
                    readBuffer = tmp;
                    success = true;
                }

                // Runs once more after the match, so the logged text can be longer than
                // readBuffer.
                tmp += _serialPort.ReadExisting();
            }
            string readLog = string.Format("{0} ===> ReadForAOK received {1} over UART", DateTime.Now, tmp);
            mLog(false, readLog);
        }

        /// <summary>
        /// Works like ReadFor, but with "\r\r" as the token. The stored result has "RA", "RX",
        /// colons, plus signs and all whitespace removed, so "RA: 1A2B\r\r" becomes "1A2B".
        /// </summary>
        public void ReadForResult()
        {
            readBuffer = "";
            string tmp;
            try
            {
                tmp = _serialPort.ReadExisting();
            }
            catch (InvalidOperationException ex)
            {
                string mLogstr = string.Format("{0} Failed to open COM port with {1}", DateTime.Now, ex.ToString());
                mLog(false, mLogstr);
                return;
            }

            while (_continue)
            {
                if (tmp.Contains("\r\r"))
                {
                    _continue = false;
                    readBuffer = Regex.Replace(tmp, "RA|RX|[:+\\s\\r]", "");
                    success = true;
                }

                tmp += _serialPort.ReadExisting();
            }
            string readLog = string.Format("{0} ===> ReadForResult received {1} over UART", DateTime.Now, tmp);
            mLog(false, readLog);
        }

        public void SetPortName(string portName)
        {
            _serialPort.PortName = portName;
        }

        public void SetPortBaudRate(int portBaudRate)
        {
            _serialPort.BaudRate = portBaudRate;
        }

        public void SetPortParity(System.IO.Ports.Parity portParity)
        {
            _serialPort.Parity = portParity;
        }

        public void SetPortDataBits(int portDataBits)
        {
            _serialPort.DataBits = portDataBits;
        }

        public void SetPortStopBits(System.IO.Ports.StopBits portStopBits)
        {
            _serialPort.StopBits = portStopBits;
        }

        public void SetPortHandshake(System.IO.Ports.Handshake portHandshake)
        {
            _serialPort.Handshake = portHandshake;
        }

        public byte[] GetBytes(string str)
        {
            // Characters outside ASCII are encoded as '?'.
            byte[] bytes = Encoding.ASCII.GetBytes(str);

            return bytes;
        }

        private string GetString(byte[] bytes)
        {
            // Reads the bytes as UTF-16 code units, two bytes per char, so 4 bytes give 2 chars.
            char[] chars = new char[bytes.Length / sizeof(char)];
            System.Buffer.BlockCopy(bytes, 0, chars, 0, bytes.Length);
            return new string(chars);
        }

        /// <summary>
        /// Returns false if the port cannot be opened, the write fails, or clearing the input
        /// fails. After a successful open, every path closes the port. An empty finish_token writes
        /// without a reader and waits 500 ms instead.
        /// </summary>
        public bool writeToUart(byte[] data, string finish_token)
        {
            try
            {
                _serialPort.Open();
            }
            catch (Exception ex)
            {
                string mLogstr = string.Format("{0} Failed to open COM port with {1}", DateTime.Now, ex.ToString());
                mLog(false, mLogstr);
                return false;
            }

            _continue = true;
            try
            {
                if (finish_token != "")
                {
                    Thread readThread = new Thread(delegate () { ReadFor(finish_token); });

                    readThread.Start();
                    try
                    {
                        _serialPort.Write(data, 0, data.Length);
                        // The reader gets at most 500 ms after the write. It is then aborted whether
                        // or not the token came, or the write failed. The second Join waits for the
                        // abort to finish before the port is closed.
                        readThread.Join(500);
                    }
                    finally
                    {
                        readThread.Abort();
                        readThread.Join();
                    }
                }
                else
                {
                        _serialPort.Write(data, 0, data.Length);
                        // Waits the same 500 ms as the reader path before input is discarded and
                        // the port closed.
                        Thread.Sleep(500);
                }
            }
            catch (Exception ex)
            {
                string mLogstr = string.Format("{0} Failed to write to COM port with {1}", DateTime.Now, ex.ToString());
                mLog(false, mLogstr);
                _serialPort.Close();
                return false;
            }

            try
            {
                _serialPort.DiscardInBuffer();
            }
            catch (System.IO.IOException ex)
            {
                string mLogstr = string.Format("{0} Failed to clear the buffers on COM port with error: {1}", DateTime.Now, ex.ToString());
                mLog(false, mLogstr);
                return false;
            }
            catch (InvalidOperationException ex)
            {
                string mLogstr = string.Format("{0} COM port is already closed. Error: {1}", DateTime.Now, ex.ToString());
                mLog(false, mLogstr);
                return false;
            }
            finally
            {
                _serialPort.Close();
            }
            return true;
        }

        /// <summary>
        /// Unlike writeToUart, an open failure is thrown to the caller with the port name in the
        /// message. result is readBuffer whether or not the token came, so only the return value
        /// tells whether it is complete.
        /// </summary>
        public bool readFromUart(byte[] command, string finish_token, out string result)
        {
            try
            {
                _serialPort.Open();
            }
            catch (Exception ex)
            {
                string mLogstr = string.Format("{0} Failed to open COM port with {1}", DateTime.Now, ex.ToString());
                mLog(false, mLogstr);
                throw new Exception(string.Format("Failed to open COM port {0}", _serialPort.PortName));
            }

            _continue = true;
            // Cleared here so that an earlier success cannot carry over into this read.
            success = false;
            Thread readThread = new Thread(delegate () { ReadFor(finish_token); });

            readThread.Start();
            try
            {
                _serialPort.Write(command, 0, command.Length);
                readThread.Join(500);
            }
            finally
            {
                // Also after a failed write, whose exception then goes on to the caller.
                readThread.Abort();
                readThread.Join();
                try
                {
                    _serialPort.DiscardInBuffer();
                }
                finally
                {
                    _serialPort.Close();
                }
            }

            result = readBuffer;
            return success;
        }
    }
}
