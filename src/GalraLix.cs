/*
 * Wraps one serial port: the constructor configures it, StartUART opens it with retries,
 * WriteArrayToSerialPort sends bytes, and a DataReceived handler reads whatever has arrived. Every
 * send, receive and error is written as a UTC-stamped line to the console and to a log file. While
 * listening is switched on, received bytes are also appended to a public payload buffer that
 * callers read. The expected order is construct, StartUART, StartListeningForPayload, write,
 * StopListeningForPayload, read the payload, then Close.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace GalraLix
{
    public class GalraLix
    {
        /*PRIVATE FIELDS*/
        private SerialPort serialPort;
        private string serialPortName;
        /// <summary>
        /// Static, so every instance shares it and appends to the log file one at a time.
        /// </summary>
        private static ReaderWriterLock locker = new ReaderWriterLock();

        private int serialOpenMaxTries;
        private string logFilePath;

        /// <summary>
        /// Filled by the receive handler; the index is the next free slot and also the count of
        /// bytes stored so far.
        /// </summary>
        public byte[] incomingSerialData_payload;
        public int incomingSerialData_payloadIndex;
        private bool recordSerialInputToPayload;
        /// <summary>
        /// True while a write and its log line are in progress; the receive handler waits on it so
        /// a reply is logged after the "We sent" line.
        /// </summary>
        private bool logWriteLock = false;

        public GalraLix(string serialPortName, int baudRate, int numberOfDataBits, Parity parity, StopBits numberOfStopBits, Handshake handshake,
            int serialReadTimeout, int serialWriteTimeout, int serialOpenMaxTries, string logFileName)
        {
            // A threshold of 1 raises DataReceived as soon as a single byte is buffered.
            serialPort = new SerialPort {
                PortName = serialPortName,
                BaudRate = baudRate,
                Parity = parity,
                DataBits = numberOfDataBits,
                StopBits = numberOfStopBits,
                Handshake = handshake,
                ReadTimeout = serialReadTimeout,
                WriteTimeout = serialWriteTimeout,
                ReceivedBytesThreshold = 1
            };
            serialPort.DataReceived += DataReceivedHandler;
            this.serialPortName = serialPortName;
            this.serialOpenMaxTries = serialOpenMaxTries;
            this.logFilePath = logFileName;
        }

        private void DataReceivedHandler(object sender, SerialDataReceivedEventArgs e)
        {
            /*Check incoming serial traffic, log it and optionally store it in the payload.
             * Note that this can only handle one package per call (no multiple packages received at once).
             * Normally this doesn't matter, because DataReceived is called for every time new serial information is available.
             */
            try
            {
                // The count is taken once; bytes that arrive after this point are left for a later
                // event.
                int numberOfBytesRead = serialPort.BytesToRead;
                byte[] receivedBytes = new byte[numberOfBytesRead];
                if (numberOfBytesRead > 0)
                {
                    serialPort.Read(receivedBytes, 0, numberOfBytesRead);
                    while (logWriteLock)
                    {
                        Thread.Sleep(1);
                    }
                    AppendLineToLog("We received: " + HexArrayToString(receivedBytes), false);
                    if (recordSerialInputToPayload)
                    {
                        // For example, with the index at 0 and 3 bytes read, they go to slots 0 to
                        // 2 and the index becomes 3.
                        Array.Copy(receivedBytes, 0, incomingSerialData_payload, incomingSerialData_payloadIndex, numberOfBytesRead);
                        incomingSerialData_payloadIndex += numberOfBytesRead;
                    }
                }
            }
            catch (Exception x)
            {
                // Exceptions are logged here instead of escaping the event handler.
                AppendLineToLog(string.Format("from the method that reads serial input: {0}: {1}", x.GetType(), x.Message), false);
                return;
            }
        }

        public bool StartUART()
        {
            /*Start or restart the UART module*/
            if (serialPort.IsOpen)
            {
                /*Close the port (still in try-catch in case a strange situation causes an exception*/
                try
                {
                    // On a restart the port is closed and given 500 ms before reopening; close
                    // errors are ignored.
                    serialPort.Close();
                    Thread.Sleep(500);
                }
                catch (Exception)
                {

                }
            }
            /*Try to open the serial port*/
            int numberOfTries = 1;
            // With serialOpenMaxTries = 3, attempts 1, 2 and 3 run with a one-second pause after
            // each failure but not after the last; a value of 0 or less makes no attempt and
            // returns false.
            while (numberOfTries <= serialOpenMaxTries)
            {
                try
                {
                    serialPort.Open();
                    AppendLineToLog("Serial port " + serialPortName + " was opened successfully", false);
                    return true;
                }
                catch (Exception x)
                {
                    AppendLineToLog(String.Format("Failed to open the serial port {0} (attempt #{1}): {2}: {3}", serialPortName, numberOfTries, x.GetType(), x.Message), false);
                    numberOfTries++;
                    if (numberOfTries <= serialOpenMaxTries)
                    {
                        Thread.Sleep(1000);
                    }
                }
            }

            return false;
        }

        public void WriteArrayToSerialPort(byte[] array)
        {
            /*Directly write a specified byte[] to the serial port*/
            logWriteLock = true;
            try
            {
                // The finally block clears the flag even if Write throws, so the receive handler
                // is not left waiting.
                serialPort.Write(array, 0, array.Length);
                AppendLineToLog("We sent: " + HexArrayToString(array), false);
            }
            finally
            {
                logWriteLock = false;
            }
        }

        public void StartListeningForPayload()
        {
            /*When the DataReceived event is raised, should the received information be written to the payload?*/
            incomingSerialData_payload = new byte[20];
            incomingSerialData_payloadIndex = 0;
            recordSerialInputToPayload = true;
        }

        /// <summary>
        /// Only stops recording; the buffer and index keep their values so the caller can read
        /// them.
        /// </summary>
        public void StopListeningForPayload()
        {
            /*When the DataReceived event is raised, should the received information be written to the payload?*/
            recordSerialInputToPayload = false;
        }

        public void Close()
        {
            serialPort.Close();
        }

        /// <summary>
        /// With newline set, a "\n" is placed before the timestamp; the calls shown all pass false.
        /// </summary>
        private void AppendLineToLog(string lineToAppend, bool newline = false)
        {
            Console.WriteLine(lineToAppend);
            string timeStamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            string toAppend = newline ? "\n" : "";
            toAppend += "[" + timeStamp + " (GMT)] ";
            toAppend += lineToAppend;
            try
            {
                // A timeout of Int32.MaxValue means waiting for the lock as long as needed.
                locker.AcquireWriterLock(Int32.MaxValue);
                File.AppendAllLines(logFilePath, new string[] { toAppend });
            } 
            finally
            {
                locker.ReleaseWriterLock();
            }
        }

        private Func<byte[], string> HexArrayToString = (byte[] hexArray) => {
            // Bytes are formatted with "X" and no padding, so {0x0A, 0xFF} gives "0xA, 0xFF", and
            // an empty array gives just "0x".
            return "0x" + String.Join(", 0x", hexArray.Select(s => s.ToString("X")));
        };
    }
}
