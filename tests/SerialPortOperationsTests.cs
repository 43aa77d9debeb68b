/*
 * Tests for SerialPortOperations against real system ports. They check that port listing matches
 * SerialPort.GetPortNames, that a command round-trips over the port named by ANALYZER_PORT (a /tmp
 * path when that is unset), and that a nonexistent port throws and is logged.
 */
using System;
using System.IO.Ports;
using System.Threading;
using Xunit;

namespace TorlaFen.Utils.Tests
{
    /// <summary>
    /// Run through stubs/analyzer.sh, whose stand-in analyzer on $ANALYZER_PORT echoes what it gets.
    /// </summary>
    public class SerialPortOperationsTests
    {
        private static readonly string AnalyzerPort = Environment.GetEnvironmentVariable("ANALYZER_PORT") ?? "/tmp/torlafen-analyzer";

        [Fact]
        public void GetCOMPortsListsTheSystemsPorts()
        {
            Assert.Equal(SerialPort.GetPortNames(), new SerialPortOperations().GetCOMPorts());
        }

        [Fact]
        public void ExecuteCommandReachesTheAnalyzerAndGetResponseReadsItsReply()
        {
            SerialPortOperations serial = new SerialPortOperations();
            serial.ExecuteCommand("*IDN?", AnalyzerPort);
            string reply = string.Empty;
            // Reads are polled every 50 ms, up to 100 times (about five seconds), and each read is
            // appended, because the reply may arrive in pieces. Polling stops once the reply
            // reaches the 8 characters expected.
            for (int i = 0; i < 100 && reply.Length < "*IDN?\r\n\n".Length; i++)
            {
                Thread.Sleep(50);
                reply += serial.GetResponse(AnalyzerPort);
            }
            serial.ClosePort();
            Assert.Equal("*IDN?\r\n\n", reply);
            // _serialPort is static, so the test can check that ClosePort closed the same port
            // that ExecuteCommand opened.
            Assert.False(SerialPortOperations._serialPort.IsOpen);
        }

        [Fact]
        public void APortThatDoesNotExistThrowsAndIsLogged()
        {
            // The log's current length marks where this test's entries begin.
            int logged = LoggerTests.TodaysLog().Length;
            Exception ex = Assert.Throws<Exception>(() => new SerialPortOperations().ExecuteCommand("*IDN?", "/tmp/no-such-port-" + Guid.NewGuid()));
            // The thrown Exception carries the same message as its innermost exception.
            Assert.Equal(ex.GetBaseException().Message, ex.Message);
            // The log entry has the method name, a \n, and then the message.
            Assert.Contains(" - ERROR: ExecuteCommand\n" + ex.Message, LoggerTests.TodaysLog().Substring(logged));
        }
    }
}
