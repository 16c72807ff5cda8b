/*
 * These xUnit tests run GalraLix against an echo-device script that is started anew for each test.
 * Each script serves a port file named tty in its own temporary folder. The tests check return
 * values, exceptions, the payload fields and, mostly, the log file. Log strips each line's time
 * stamp after checking its form, and Received collects the logged incoming bytes as hex strings.
 * Dispose stops the script and removes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using Xunit;

namespace GalraLixTests
{
    /* Drives GalraLix on the stand-in device from stubs/, which sends back every byte it receives. */
    public class GalraLixTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets a fresh folder, port and
        /// log.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory("galralix").FullName;
        private readonly Process device;
        private readonly string portName;
        private readonly string logFile;

        public GalraLixTests()
        {
            portName = Path.Combine(folder, "tty");
            logFile = Path.Combine(folder, "log.txt");
            // The script is copied next to the test assembly and is given the port path to create.
            device = Process.Start("sh", new[] { Path.Combine(AppContext.BaseDirectory, "echo-device.sh"), portName });
            // Opening the port before the script has created it would fail.
            WaitFor(() => File.Exists(portName));
        }

        public void Dispose()
        {
            // Killing the whole process tree also stops whatever the script started. The wait lets
            // it exit before the folder is deleted.
            device.Kill(true);
            device.WaitForExit();
            Directory.Delete(folder, true);
        }

        private GalraLix.GalraLix Create(string name, int maxTries)
        {
            return new GalraLix.GalraLix(name, 9600, 8, Parity.None, StopBits.One, Handshake.None, 500, 500, maxTries, logFile);
        }

        /// <summary>
        /// Polls every 10 ms and fails the test if the condition is not met within five seconds.
        /// </summary>
        private static void WaitFor(Func<bool> done)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(5), "timed out");
                Thread.Sleep(10);
            }
        }

        /* The log's lines without their time stamps, after checking the stamp's form. */
        private string[] Log()
        {
            // A missing file means nothing was logged, as with zero open attempts.
            if (!File.Exists(logFile))
            {
                return new string[0];
            }
            string[] lines = File.ReadAllLines(logFile);
            Assert.All(lines, l => Assert.Matches(@"^\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} \(GMT\)\] ", l));
            // Everything up to and including the first "] " is the stamp.
            return lines.Select(l => l.Substring(l.IndexOf("] ") + 2)).ToArray();
        }

        /* Every byte in the "We received" lines, however they were split into chunks. */
        private string[] Received()
        {
            // For example, "We received: 0x1, 0xA" and "We received: 0xFF" give "0x1", "0xA" and
            // "0xFF".
            return Log().Where(l => l.StartsWith("We received: "))
                .SelectMany(l => l.Substring("We received: ".Length).Split(", ")).ToArray();
        }

        [Fact]
        public void StartUART_OpensAndRestartsThePort()
        {
            GalraLix.GalraLix port = Create(portName, 1);
            Assert.True(port.StartUART());
            // Starting an open port again still succeeds and logs a second opening.
            Assert.True(port.StartUART());
            port.Close();
            Assert.Equal(2, Log().Count(l => l == "Serial port " + portName + " was opened successfully"));
        }

        [Fact]
        public void StartUART_FailsOnAPortThatDoesNotExist()
        {
            string missing = Path.Combine(folder, "missing");
            // With zero tries nothing is attempted or logged. With two tries, each failure is
            // logged and numbered from 1.
            Assert.False(Create(missing, 0).StartUART());
            Assert.Empty(Log());
            Assert.False(Create(missing, 2).StartUART());
            string[] log = Log();
            Assert.Equal(2, log.Length);
            Assert.StartsWith("Failed to open the serial port " + missing + " (attempt #1): ", log[0]);
            Assert.StartsWith("Failed to open the serial port " + missing + " (attempt #2): ", log[1]);
        }

        [Fact]
        public void WriteArrayToSerialPort_LogsTheBytesSent()
        {
            GalraLix.GalraLix port = Create(portName, 1);
            port.StartUART();
            port.WriteArrayToSerialPort(new byte[] { 0x01, 0x0A, 0xFF });
            // Bytes are logged in hex without leading zeros.
            Assert.Contains("We sent: 0x1, 0xA, 0xFF", Log());
            /* After a write that fails, what the device sends is still logged. */
            port.Close();
            Assert.Throws<InvalidOperationException>(() => port.WriteArrayToSerialPort(new byte[] { 0x02 }));
            port.StartUART();
            // The byte is written straight into the port file, not through GalraLix, and must
            // still show up as received.
            File.WriteAllBytes(portName, new byte[] { 0x03 });
            WaitFor(() => Received().Contains("0x3"));
            port.Close();
        }

        [Fact]
        public void DataReceived_LogsTheAnswerAfterWhatWasSent()
        {
            GalraLix.GalraLix port = Create(portName, 1);
            port.StartUART();
            port.WriteArrayToSerialPort(new byte[] { 0x01, 0x0A, 0xFF });
            WaitFor(() => Received().Length == 3);
            port.Close();
            Assert.Equal(new[] { "0x1", "0xA", "0xFF" }, Received());
            string[] log = Log();
            // The sent line must come before the first received line.
            Assert.True(Array.IndexOf(log, "We sent: 0x1, 0xA, 0xFF") < Array.FindIndex(log, l => l.StartsWith("We received: ")));

            /* More than fifty bytes waiting at once. */
            byte[] many = Enumerable.Range(1, 60).Select(i => (byte)i).ToArray();
            port.StartUART();
            port.WriteArrayToSerialPort(many);
            // 3 bytes from the first round plus 60 now make 63, and Skip(3) drops the first round.
            WaitFor(() => Received().Length == 63);
            port.Close();
            Assert.Equal(many.Select(b => "0x" + b.ToString("X")), Received().Skip(3));
        }

        [Fact]
        public void ListeningForPayload_CapturesOnlyWhileListening()
        {
            GalraLix.GalraLix port = Create(portName, 1);
            port.StartUART();
            port.StartListeningForPayload();
            port.WriteArrayToSerialPort(new byte[] { 0x01, 0x02, 0x03 });
            WaitFor(() => port.incomingSerialData_payloadIndex == 3);
            // The index stays at 3 afterwards even though 0x04 and 0x05 are still logged as
            // received.
            port.StopListeningForPayload();
            port.WriteArrayToSerialPort(new byte[] { 0x04, 0x05 });
            WaitFor(() => Received().Length == 5);
            port.Close();
            Assert.Equal(3, port.incomingSerialData_payloadIndex);
            Assert.Equal(new byte[] { 0x01, 0x02, 0x03 }, port.incomingSerialData_payload.Take(3));
        }

        [Fact]
        public void ListeningForPayload_ReportsMoreThanTwentyBytes()
        {
            GalraLix.GalraLix port = Create(portName, 1);
            port.StartUART();
            port.StartListeningForPayload();
            port.WriteArrayToSerialPort(Enumerable.Range(1, 25).Select(i => (byte)i).ToArray());
            // Sending 25 bytes while listening must make the reading method log an
            // ArgumentException.
            WaitFor(() => Log().Any(l => l.StartsWith("from the method that reads serial input: System.ArgumentException")));
            port.Close();
        }

        [Fact]
        public void Close_ClosesThePort()
        {
            GalraLix.GalraLix port = Create(portName, 1);
            port.StartUART();
            port.Close();
            // Writing after Close throws InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => port.WriteArrayToSerialPort(new byte[] { 0x01 }));
        }
    }
}
