/*
 * Turns the hex arguments after the port name and log file into bytes, so "01 0A FF" gives 0x01,
 * 0x0A and 0xFF whether passed as one argument or several. It then opens GalraLix at 9600 baud, 8
 * data bits, no parity, one stop bit, and captures a payload around a single write. After a
 * half-second wait it prints what was captured.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace GalraLixExample
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            /*Arguments: port name, log file, bytes to send as hex, e.g. /tmp/ttyV0 galralix.log 01 0A FF*/
            byte[] bytes = string.Join(" ", args.Skip(2)).Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(h => Convert.ToByte(h, 16)).ToArray();
            // The tests' helper names the ninth argument maxTries.
            GalraLix.GalraLix port = new GalraLix.GalraLix(args[0], 9600, 8, Parity.None, StopBits.One, Handshake.None,
                500, 500, 3, args[1]);
            if (!port.StartUART())
            {
                Console.WriteLine("Could not open the serial port " + args[0]);
                return 1;
            }
            // Listening starts before the write, so an answer that arrives at once is still
            // captured.
            port.StartListeningForPayload();
            port.WriteArrayToSerialPort(bytes);
            /*Give the device time to answer*/
            Thread.Sleep(500);
            port.StopListeningForPayload();
            // Only the first payloadIndex bytes of the buffer are printed.
            Console.WriteLine("Payload ({0} bytes): {1}", port.incomingSerialData_payloadIndex,
                BitConverter.ToString(port.incomingSerialData_payload, 0, port.incomingSerialData_payloadIndex));
            port.Close();
            return 0;
        }
    }
}
