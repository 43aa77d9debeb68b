/*
 * Drives one serial connection held in a static field, so every instance shares the same port.
 * OpenPort configures and opens it. ExecuteCommand and GetResponse open it on demand from the port
 * name they are given, then write or read. ClosePort closes it but keeps the object. Failures are
 * logged through Logger and rethrown with the original exception attached as the inner exception.
 */
using System;
using System.IO;
using System.IO.Ports;

namespace TorlaFen.Utils
{
    public class SerialPortOperations
    {
        #region Serial Port Variables
        private const string CMD_POST_FIX = "\r\n";
        /// <summary>
        /// Shared by all instances; null until the first OpenPort, and set back to null after an
        /// access failure there.
        /// </summary>
        public static SerialPort _serialPort;
        #endregion

        /// <summary>
        /// Get available COM ports
        /// </summary>
        /// <returns>Available COM Ports</returns>
        public string[] GetCOMPorts()
        {
            // Stays null if enumeration throws, so callers must handle null as well as the empty
            // array returned when no ports exist.
            string[] ports = null;
            try
            {
                ports = SerialPort.GetPortNames();
            }
            catch (Exception ex)
            {
                Logger.Logging((System.Reflection.MethodBase.GetCurrentMethod().Name + "\n" + ex.Message.ToString() + "\n Stack trace :" + ex.StackTrace.ToString()), Logger.errorType.ERROR);
            }
            return ports;
        }

        /// <summary>
        /// Open the selected port
        /// </summary>
        /// <param name="portName">Port Name</param>
        public void OpenPort(string portName)
        {
            // A port opened earlier is closed before a new object replaces it.
            ClosePort();
            _serialPort = new SerialPort();
            try
            {
                if (_serialPort.IsOpen)
                {
                    _serialPort.Close();
                }
                // Fixed settings are 115200 baud, 8 data bits, one stop bit, no parity, RTS
                // hardware flow control, and ten-second read and write timeouts given in
                // milliseconds.
                _serialPort.BaudRate = 115200;
                _serialPort.DataBits = 8;
                _serialPort.StopBits = StopBits.One;
                _serialPort.Parity = Parity.None;
                _serialPort.Handshake = Handshake.RequestToSend;
                _serialPort.PortName = portName;
                _serialPort.WriteTimeout = 10000;
                _serialPort.ReadTimeout = 10000;
                _serialPort.Open();
            }
            catch (UnauthorizedAccessException UnAuthEx)
            {
                // Dropping the object makes the next ExecuteCommand or GetResponse call build and
                // open a new port; the rethrown message names the port so the caller can report
                // which one was busy.
                _serialPort = null;
                Logger.Logging((System.Reflection.MethodBase.GetCurrentMethod().Name + "\n" + UnAuthEx.Message.ToString() + "\n Stack trace :" + UnAuthEx.StackTrace.ToString()), Logger.errorType.ERROR);
                throw new UnauthorizedAccessException("Unable to open the selected " + portName + " COM port. Is it already in use?", UnAuthEx);
            }
            catch (Exception ex)
            {
                // For other failures the object is kept but closed, so the on-demand check in
                // ExecuteCommand and GetResponse also reopens it on the next call.
                _serialPort.Close();
                Logger.Logging((System.Reflection.MethodBase.GetCurrentMethod().Name + "\n" + ex.Message.ToString() + "\n Stack trace :" + ex.StackTrace.ToString()), Logger.errorType.ERROR);
                throw new Exception(ex.Message.ToString(), ex);
            }
        }

        /// <summary>
        /// Close the currently connected port
        /// </summary>
        public void ClosePort()
        {
            if (_serialPort != null && _serialPort.IsOpen)
            {
                _serialPort.Close();
            }
        }

        /// <summary>
        /// Write Command to the Device
        /// </summary>
        /// <param name="command">Command to be written</param>
        /// <param name="portName">PortName</param>
        public void ExecuteCommand(string command, string portName)
        {
            try
            {
                // The portName argument matters only when no port is open; an already open port is
                // reused even if its name differs.
                if (_serialPort == null || !_serialPort.IsOpen)
                {
                    OpenPort(portName);
                }
                _serialPort.WriteLine(command + CMD_POST_FIX);
            }
            catch (IOException e)
            {
                // I/O errors are passed up without being logged here.
                throw new IOException(e.Message.ToString(), e);
            }
            catch (Exception ex)
            {
                Logger.Logging((System.Reflection.MethodBase.GetCurrentMethod().Name + "\n" + ex.Message.ToString() + "\n Stack trace :" + ex.StackTrace.ToString()), Logger.errorType.ERROR);
                throw new Exception(ex.Message.ToString(), ex);
            }
        }

        /// <summary>
        /// Get Response from Device
        /// </summary>
        /// <param name="portName">portName</param>
        /// <returns>Response of the command</returns>
        public string GetResponse(string portName)
        {
            string response = String.Empty;
            try
            {
                if (_serialPort == null || !_serialPort.IsOpen)
                {
                    OpenPort(portName);
                }
                // ReadExisting returns whatever is already buffered without waiting, so the result
                // can be empty or partial if the device has not finished replying.
                response = _serialPort.ReadExisting();
            }
            catch (Exception ex)
            {
                Logger.Logging((System.Reflection.MethodBase.GetCurrentMethod().Name + "\n" + ex.Message.ToString() + "\n Stack trace :" + ex.StackTrace.ToString()), Logger.errorType.ERROR);
                throw new Exception(ex.Message.ToString(), ex);
            }
            return response;
        }
    }
}
