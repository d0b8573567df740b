/*
 * Talks to an instrument over a raw IPv4 TCP socket using newline-terminated ASCII command
 * strings. Connect builds a resource name and opens the socket on a background task limited to 3
 * s, then sends *IDN? through QueryString and parses the reply into the returned identification
 * info. QueryString and WriteString hold a one-slot semaphore while they work, so calls from
 * different threads take turns. They pass the actual I/O to AsyncQueryString and AsyncWriteString,
 * which run blocking socket calls on tasks with an outer time limit; SocketQuery collects bytes
 * until a line feed arrives. The socket, the timeout fields and the battery-table flag are shared
 * by these methods, and Connect must succeed before any of them can use the socket.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.XPath;
using DeviceCommunication.Entities;
using DeviceCommunication.Exceptions;
using Microsoft.Practices.Unity;
using NationalInstruments.VisaNS;

namespace DeviceCommunication
{
    /// <summary>
    /// Implements IDeviceCommunication over a TCP socket. The serial, GPIB and scan members shown
    /// here return new empty objects or fixed values rather than talking to a device.
    /// </summary>
    public class SocketCommunication : IDeviceCommunication
    {
        #region Members
        /// <summary>
        /// The one connected socket. It is created in InitializeSocketSession and set back to null
        /// by DisConnect or by a failed Connect. Most I/O helpers use it directly, so Connect must
        /// succeed before any query or write.
        /// </summary>
        private Socket mbSession;

        /// <summary>
        /// Stored by Connect only after the null check and validation have passed.
        /// InitializeSocketSession and ConstructNiVisaResourceName read it afterwards.
        /// </summary>
        private ConnectionSettings connectionSettings;

        /// <summary>
        /// Static, so one status is shared by every instance. A DisConnect on any instance
        /// therefore reports NotConnected for all of them.
        /// </summary>
        private static DeviceConnectionStatus connectionStatus;

        private bool isSocketConnection;

        /// <summary>
        /// True when the battery simulation profile type is a table. QueryString sets it from a
        /// type query and WriteString sets it from a type command. WriteString uses it to add a 3 s
        /// wait after a battery profile load.
        /// </summary>
        private bool battSimTable = false;

        /// <summary>
        /// Filled by the constructor with seven rates, from 9600 to 460800.
        /// </summary>
        private List<int> BaudRates;

        private Product productParams;

        private ProductSimulationParameters deviceParams;

        private DeviceIdentificationInfo deviceIdentificationInfo;

        /// <summary>
        /// Receive timeout in milliseconds. QueryString reapplies it to the socket in its finally
        /// block, WriteString uses it while reading the error queue, and SetConnectionTimeout
        /// replaces it.
        /// </summary>
        private int timeOut = 2000;

        /// <summary>
        /// Holds the receive timeout that was in force before WriteString's error check. The check
        /// and the SocketException handler both put this value back.
        /// </summary>
        private int oldTimeOut = 2000;

        private string hardWareInterfaceName;

        /// <summary>
        /// Set as a side effect of ConstructNiVisaResourceName during Connect.
        /// </summary>
        private CommunicationProtocol communicationProtocol;

        /// <summary>
        /// Count of one, so only one QueryString, WriteString or DisConnect uses the socket at a
        /// time. SemaphoreSlim does not allow re-entry, so code that already holds it calls the
        /// Async helpers rather than QueryString or WriteString.
        /// </summary>
        private SemaphoreSlim _readwriteSemaphore = new SemaphoreSlim(1, 1);

        #endregion

        #region Constructor

        /// <summary>
        /// Default Constructor.
        /// </summary>
        public SocketCommunication()
        {
            // The list is kept in ascending order, from 9600 up to 460800.
            this.BaudRates = new List<int>();
            this.BaudRates.Add(9600);
            this.BaudRates.Add(19200);
            this.BaudRates.Add(38400);
            this.BaudRates.Add(57600);
            this.BaudRates.Add(115200);
            this.BaudRates.Add(230400);
            this.BaudRates.Add(460800);
        }

        #endregion

        #region Public Properties

        public double MaxCurrentDeratingPercentage
        {
            get
            {
               
                // The integer zero divided by 100.0 gives 0.0 in every case.
                return 0 / 100.0;
            }
        }

        public DeviceConnectionStatus ConnectionStatus
        {
            get
            {
                // Returns the static status, which IdentifyDevice and DisConnect update for all
                // instances.
                return connectionStatus;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Closes and disposes the socket under the semaphore, then resets the status and the
        /// interface name. Any exception is swallowed, so callers get no error signal from here.
        /// </summary>
        public void DisConnect()
        {
            
            try
            {
                // Waiting inside the try lets the finally block release the semaphore on every
                // path through this method.
                this._readwriteSemaphore.Wait();
                if (mbSession != null)
                {
                    mbSession.Close();
                    mbSession.Dispose();
                }

                mbSession = null;
                // This static field is shared, so every instance now reports NotConnected.
                DeviceCommunication.SocketCommunication.connectionStatus = DeviceConnectionStatus.NotConnected;
                // IdentifyDevice sets this back to "TCPIP" after a successful identification.
                this.hardWareInterfaceName = "None";
            }
            catch (Exception)
            {
                // Eat up the exception to avoid any dll crash.
            }
            finally
            {
                this._readwriteSemaphore.Release();
            }
        }

        /// <summary>
        /// Sends the command as ASCII and then reads the reply. With TermChar true it keeps calling
        /// Receive until a line feed byte appears. With TermChar false the flag starts out true, so
        /// the loop runs only once and returns whatever the first Receive delivered.
        /// </summary>
        public string SocketQuery(string datatoRead, bool TermChar)
        {
            mbSession.Send(Encoding.ASCII.GetBytes(datatoRead));
            // Equivalent to !TermChar; when true, the loop stops after one pass.
            bool ThreadController = TermChar ? false : true;
            List<byte> AccumulatedString = new List<byte>();
            do
            {
                
                // A new buffer the size of the socket's receive buffer is made on every pass, so
                // one Receive call can return as much as the stack has buffered.
                byte[] ReceivedString = new byte[mbSession.ReceiveBufferSize];
                int receivedCount = mbSession.Receive(ReceivedString);
                // Receive returns 0 only when the peer has closed the connection. Without this
                // check the loop would spin forever, with each later Receive also returning 0.
                if (receivedCount == 0)
                {
                    // The peer closed the connection, so no newline can come any more.
                    throw new SocketException((int)SocketError.ConnectionReset);
                }

                // Trims the buffer to the bytes actually received, so the scan below ignores stale
                // zero bytes.
                Array.Resize(ref ReceivedString, receivedCount);
                for (int count = 0; count < ReceivedString.Length; count++)
                {
                    // The line feed is kept in the result and the scan stops there. Any bytes
                    // after it in the same chunk are dropped: a chunk "1\nX" gives "1\n".
                    if (ReceivedString[count] == 0x0a)
                    {
                        AccumulatedString.Add(ReceivedString[count]);
                        ThreadController = true;
                        break;
                    }
                    else
                    {
                        AccumulatedString.Add(ReceivedString[count]);
                    }
                }
            }
            while (!ThreadController);

            // The returned text still ends with the line feed, so callers trim or compare against
            // it.
            return Encoding.ASCII.GetString(AccumulatedString.ToArray());
        }

        /// <summary>
        /// Makes one Receive without sending anything, and copies bytes up to and including the
        /// first line feed. If the device's line arrives in two segments, the result has no line
        /// feed and holds only the first part.
        /// </summary>
        public string SocketRead()
        {
            List<byte> AccumulatedString = new List<byte>();
            byte[] ReceivedString = new byte[mbSession.ReceiveBufferSize];
            int receivedCount = mbSession.Receive(ReceivedString);
            for (int count = 0; count < receivedCount; count++)
            {
                if (ReceivedString[count] == 0x0a)
                {
                    AccumulatedString.Add(ReceivedString[count]);                    
                    break;
                }
                else
                {
                    AccumulatedString.Add(ReceivedString[count]);
                }
            }
            return Encoding.ASCII.GetString(AccumulatedString.ToArray());
        }

        /// <summary>
        /// Queries the string.
        /// </summary>
        /// <param name="dataToRead">The data to read.</param>
        /// <param name="errorCheck">if set to <c>true</c> [error check].</param>
        /// <returns>Returns the queried string</returns>
        public string QueryString(string dataToRead, bool errorCheck = false)
        {
            // The semaphore is taken before the try block, and the outer finally releases it on
            // every exit.
            this._readwriteSemaphore.Wait();
            // Two attempts are made, but only a receive timeout leads to a second one. Every other
            // failure ends the loop at once.
            double totalRetryAttempts = 2;
            string response = string.Empty;
            try
            {
                for (int totalAttempt = 1; totalAttempt <= totalRetryAttempts; totalAttempt++)
                {
                    try
                    {
                        // A line feed is added if missing. AsyncQueryString trims the text and
                        // appends its own line feed anyway.
                        dataToRead = dataToRead.EndsWith("\n") ? dataToRead : dataToRead + "\n";
                        // Drains bytes left over from earlier exchanges, so the reply read next
                        // belongs to this command.
                        FlushBuffers();


                        response = AsyncQueryString(dataToRead);

                        // Case-insensitive match on a battery profile type query. A reply of
                        // "TABLE\n" sets battSimTable to true, and any other reply sets it to
                        // false.
                        if (dataToRead.ToLowerInvariant().Contains(":sim:prof:type?") && dataToRead.ToLowerInvariant().Contains("batt"))
                        {
                            this.battSimTable = response.Trim().ToLowerInvariant() == "Table".ToLowerInvariant() ? true : false;
                        }

                        // After the reply, one SYST:ERROR? is read. A reply without "no error" is
                        // thrown as DeviceReadException, which the handler below wraps again.
                        if (errorCheck)
                        {
                            string deviceError = string.Empty;
                            string deviceErrorCode = string.Empty;
                            string deviceErrorMessage = string.Empty;
                            deviceError = AsyncQueryString("SYST:ERROR?\n");
                            if (!deviceError.ToLowerInvariant().Contains("no error"))
                            {
                                response = deviceError;
                                DeviceReadException commExcep = new DeviceReadException() { Message = deviceError, ErrorCode = deviceError };
                                throw commExcep;
                            }
                        }

                        // Come out of for loop if no error detected.
                        break;
                    }
                    catch (SocketException ex)
                    {
                        // 10051 Network is Unreachable
                        // 10053 Software cause connection abort
                        // 10054 Connection RESET by Peer
                        // 10057 Connection Not Connected
                        // 10060 Operation timed out
                        // 10061 Connectionfused
                        if (ex.ErrorCode != 10060)
                        {
                            // Any socket error other than a timeout becomes "Connection Lost". An
                            // exception thrown inside a catch block is not seen by the sibling
                            // catch clauses, so it reaches the outer catch unchanged.
                            throw new DeviceCommunicationException() { Message = "Connection Lost" };
                        }
                        else
                        {
                            // On a timeout the device error queue is read. A reported error ends
                            // the call with DeviceReadException. Otherwise the method sleeps and
                            // retries, and on the second timeout the original SocketException is
                            // rethrown.
                            if (ex.ErrorCode == 10060)
                            {
                                try
                                {
                                    string deviceError = string.Empty;
                                    string deviceErrorCode = string.Empty;
                                    string deviceErrorMessage = string.Empty;
                                    deviceError = AsyncQueryString("SYST:ERROR?\n");
                                    if (!deviceError.ToLowerInvariant().Contains("no error"))
                                    {
                                        response = deviceError;
                                        throw new DeviceReadException() { Message = deviceError, ErrorCode = deviceError };
                                    }

                                    // Waits 100 ms before the next attempt, giving the device time
                                    // after the missed reply.
                                    Thread.Sleep(100);
                                    if (totalAttempt == totalRetryAttempts)
                                    {
                                        // A bare throw here rethrows the SocketException caught by
                                        // the enclosing handler, not an exception from this inner
                                        // try.
                                        throw;
                                    }

                                    continue;
                                }
                                catch
                                {
                                    throw;
                                }
                            }
                            else
                            {
                                throw new DeviceReadException() { Message = "Read Operation failed", ErrorCode = ex.ErrorCode.ToString() };
                            }
                        }
                    }
                    catch (DeviceReadException ex)
                    {
                        // The device error is wrapped again, keeping its message and code as text.
                        throw new DeviceReadException() { Message = ex.Message, ErrorCode = ex.ErrorCode.ToString() };
                    }
                    catch (Exception)
                    {
                        // Everything else ends up here, including the TimeoutException from
                        // AsyncQueryString when its task does not finish in ReceiveTimeout plus 5
                        // s.
                        throw new DeviceReadException() { Message = "Read Operation failed" };
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the attempts pass out of the method with their type unchanged.
                throw ex;
            }
            finally
            {
                // The semaphore is released first. The receive timeout is then reset to timeOut,
                // which undoes the 50 s value WriteString sets after a SAS load command.
                this._readwriteSemaphore.Release();
                if (mbSession != null)
                {
                    mbSession.ReceiveTimeout = this.timeOut;
                }
            }

            // After a timeout followed by a successful retry, this is the reply from the second
            // attempt.
            return response;
        }

        /// <summary>
        /// To Clear the Buffer, so as to avoid stale data in the buffer to read in the subsequent query.
        /// </summary>
        private void FlushBuffers()
        {
            // Reads only bytes that are already buffered, at most 4096 at a time. Each read has
            // its own 1 s limit. Bytes that arrive after Available drops to zero are left for the
            // next read.
            const int bufferSize = 4096;
            byte[] buffer = new byte[bufferSize];
            if (mbSession != null)
            {
                while (mbSession.Available > 0)
                {
                    Task<int> readTask = Task.Run(() =>
                    {
                        // Asking for no more than Available bytes keeps Receive from blocking on
                        // an empty socket.
                        return mbSession.Receive(buffer, 0, Math.Min(buffer.Length, mbSession.Available), SocketFlags.None);
                    });

                    // Waiting on .Result blocks the calling thread until either the read finishes
                    // or the 1 s delay ends.
                    if (Task.WhenAny(readTask, Task.Delay(1000)).Result != readTask)
                    {
                        throw new TimeoutException("SOCKET Clear Buffer function timed out - custom timeout function");
                    }

                    if (readTask.Exception != null)
                    {
                        // Unwraps the AggregateException, so callers see the socket's own
                        // exception type.
                        throw readTask.Exception.InnerException;
                    }
                }
            }
        }

        /// <summary>
        /// Waits for operation completion.
        /// </summary>
        public void WaitForOperationCompletion()
        {
            // Polls *OPC? through OperationCompleted: an initial 10 ms pause, then up to 100
            // retries 100 ms apart, about 10 s plus query time. It returns quietly whether or not
            // the device ever reported completion. Each poll takes the semaphore, so this must not
            // be called while the semaphore is held.
            int retryCount = 0;
            Thread.Sleep(10);
            while (!this.OperationCompleted())
            {
                // Wait for total 10 sec
                if (retryCount >= 100)
                {
                    // The wait limit is reached; the method returns with no error even though the
                    // operation may still be running.
                    break;
                }

                Thread.Sleep(100);
                retryCount++;
            }
        }

        /// <summary>
        /// Write the string passed over the communication channel.
        /// </summary>
        /// <param name="data">
        /// string data.
        /// </param>
        /// <param name="errorCheck"> error check.</param>
        /// <exception cref="System.Exception"> exception.</exception>
        public void WriteString(string data, bool errorCheck = false)
        {
            // Takes the semaphore and sends each ';'-separated segment as its own line. Fixed
            // delays are added after each segment, and the device error queue is read when
            // errorCheck is set. For example, "OUTP ON;:VOLT 5" sends "OUTP ON\n" and then "VOLT
            // 5\n".
            this._readwriteSemaphore.Wait();
            string deviceError = string.Empty;
            string deviceErrorCode = string.Empty;
            string deviceErrorMessage = string.Empty;
            try
            {

                // Each segment is sent and checked before the next one is handled.
                string[] dataitr = data.Split(';');
                for (int i = 0; i < dataitr.Count(); i++)
                {
                    string dataToWrite = dataitr[i];
                    // Leading colons are removed from each segment before it is sent and before
                    // the checks below run on it.
                    dataToWrite = dataitr[i].TrimStart(':'); 
                    // Empty segments, such as the one after a trailing ';', are skipped.
                    if (!string.IsNullOrEmpty(dataToWrite))
                    {
                        dataToWrite = dataToWrite.EndsWith("\n") ? dataToWrite : dataToWrite + "\n";
                        this.AsyncWriteString(dataToWrite);

                    // Any segment containing "load" waits 100 ms here, on top of the 100 ms after
                    // every segment.
                    if (dataToWrite.ToLowerInvariant().Contains("load"))
                    {
                        Thread.Sleep(100);
                    }

                    // A battery profile load in table mode waits a further 3 s. Such a segment
                    // waits 100 + 3000 + 100 ms in total before any error check.
                    if (dataToWrite.ToLowerInvariant().Contains(":sim:profile:load") && dataToWrite.ToLowerInvariant().Contains("batt") && this.battSimTable)
                    {
                        Thread.Sleep(3000);
                    }

                    if (dataToWrite.ToLowerInvariant().Contains(":sim:prof:type") && dataToWrite.ToLowerInvariant().Contains("batt"))
                    {
                        // The second space-separated token decides the flag. For example, "BATT,1"
                        // sets it to true and "BATT,0" sets it to false. With no space in the
                        // segment, the previous value is kept.
                        this.battSimTable = dataToWrite.Split(' ').ElementAtOrDefault(1)?.Contains("1") ?? this.battSimTable;
                    }

                    // Every segment gets this 100 ms pause before the next step.
                    Thread.Sleep(100);
                    if (dataToWrite.ToLowerInvariant().Contains("sas") && dataToWrite.ToLowerInvariant().Contains("load"))
                    {
                        // A SAS load raises the receive timeout to 50 s. The value stays until
                        // QueryString's finally block or SetConnectionTimeout replaces it, so
                        // AsyncQueryString then waits up to 55 s.
                        this.mbSession.ReceiveTimeout = 50000;
                    }

                    if (errorCheck)
                    {
                        this.oldTimeOut = this.mbSession.ReceiveTimeout;
                        this.mbSession.ReceiveTimeout = this.timeOut;
                        deviceError = AsyncQueryString("SYST:ERR?\n");
                        if (!deviceError.ToLowerInvariant().Contains("no error"))
                        {
                            // Keeps reading the queue until a "no error" reply arrives. Only that
                            // reply or an exception from AsyncQueryString ends the loop.
                            bool isErrorRead = false;
                            do
                            {
                                if (AsyncQueryString("SYST:ERR?\n").ToLowerInvariant().Contains("no error"))
                                {
                                    isErrorRead = true;
                                }
                            }
                            while (!isErrorRead);
                        }

                        // Only the first error read is judged. Replies that contain "too much
                        // data", are empty, or whose first comma field is "0" do not fail the
                        // write. For example, "-100,..." throws.
                        if (!deviceError.ToLowerInvariant().Contains("no error") && !deviceError.ToLowerInvariant().Contains("too much data") && !string.IsNullOrEmpty(deviceError) && deviceError.Split(',')[0] != "0")
                        {
                            DeviceWriteException commExcep = new DeviceWriteException() { Message = deviceError };
                            throw commExcep;
                        }

                        // Skipped when a DeviceWriteException is thrown, so the socket is left at
                        // timeOut in that case.
                        this.mbSession.ReceiveTimeout = this.oldTimeOut;
                    }
                }
                }
            }
            catch (SocketException scEx)
            {
                // The saved timeout is restored before the socket error is reported as "Connection
                // Lost".
                this.mbSession.ReceiveTimeout = this.oldTimeOut;
                // 10051 Network is Unreachable
                // 10053 Software cause connection abort
                // 10054 Connection RESET by Peer
                // 10057 Connection Not Connected
                // 10060 Operation timed out
                // 10061 Connection refused
                throw new DeviceCommunicationException() { Message = "Connection Lost" };
            }
            catch (DeviceWriteException wrtEx)
            {
                // Removes line feeds from the device's error text.
                throw new DeviceWriteException() { Message = wrtEx.Message.Replace("\n", "") };
            }
            catch (Exception ex)
            {
                // Catches every other failure, such as a TimeoutException from AsyncWriteString or
                // a null data string failing at Split.
                throw new DeviceWriteException() { Message = "Write Operation failed" };
            }
            finally
            {
                // Released on every path, including after the exceptions above.
                this._readwriteSemaphore.Release();
            }
        }

        /// <summary>
        /// To Query the device
        /// </summary>
        /// <param name="dataToRead"></param>
        /// <returns></returns>
        public string AsyncQueryString(string dataToRead)
        {
            // Trims the command and appends exactly one line feed, then runs SocketQuery with
            // line-feed termination on a task. This method does not take the semaphore, so callers
            // are expected to hold it.
            dataToRead = dataToRead.Trim() + "\n";
            Task<string> readTask = Task.Run(() =>
            {
                return SocketQuery(dataToRead, true);
            });

            // The wait limit is ReceiveTimeout plus 5000 ms. With the 5000 ms set at connect time,
            // that is 10 s.
            if (Task.WhenAny(readTask, Task.Delay(this.mbSession.ReceiveTimeout + 5000)).Result != readTask)
            {
                throw new TimeoutException("SOCKET Query function timed out - custom timeout function");
            }

            if (readTask.Exception != null)
            {
                // Unwraps the AggregateException so QueryString can catch SocketException and read
                // its error code.
                throw readTask.Exception.InnerException;
            }

            // The reply text still ends with its line feed.
            return readTask.Result;
        }

        /// <summary>
        /// To write raw data
        /// </summary>
        /// <param name="dataToWrite"></param>
        public void AsyncWriteString(string dataToWrite)
        {
            // Same pattern as AsyncQueryString, using SendTimeout. With the 1000 ms set at connect
            // time, the limit is 6 s.
            dataToWrite = dataToWrite.Trim() + "\n";
            Task<int> writeTask = Task.Run(() =>
            {
                return this.mbSession.Send(Encoding.ASCII.GetBytes(dataToWrite));
            });

            if (Task.WhenAny(writeTask, Task.Delay(this.mbSession.SendTimeout + 5000)).Result != writeTask)
            {
                throw new TimeoutException("SOCKET Write function timed out - custom timeout function");
            }

            if (writeTask.Exception != null)
            {
                // Rethrows the socket error itself, not the AggregateException from the task.
                throw writeTask.Exception.InnerException;
            }
        }

        /// <summary>
        /// To Clear Device error que to avoid stale error to accumulate.
        /// </summary>
        private void ClearErrorQueue()
        {
            // Reads SYST:ERROR? repeatedly until a reply contains "no error" or is empty. The
            // caller must already hold the semaphore, because AsyncQueryString does not take it.
            string data = string.Empty;
            string response = string.Empty;
            bool continueLooping = true;
            while (continueLooping)
            {
                response = AsyncQueryString("SYST:ERROR?\n");
                if (response.ToLowerInvariant().Contains("no error") || string.IsNullOrEmpty(response))
                {
                    continueLooping = false;
                }
            }
        }

        /// <summary>
        /// Appends non-empty SYST:ERROR? replies obtained through QueryDevice. An empty reply sets
        /// the flag that repeats the loop.
        /// </summary>
        private string ErrorStatus()
        {
            bool continueLooping = false;
            string totalErrorStatus = string.Empty;
            do
            {
                try
                {
                    string status = this.QueryDevice("SYST:ERROR?\n");
                    if (!string.IsNullOrEmpty(status))
                    {
                        totalErrorStatus = totalErrorStatus + status;
                    }
                    else
                    {
                        continueLooping = true;
                    }
                }
                catch (SocketException soEx)
                {
                    // 10051 Network is Unreachable
                    // 10053 Software cause connection abort
                    // 10054 Connection RESET by Peer
                    // 10057 Connection Not Connected
                    // 10060 Operation timed out
                    // 10061 Connectionfused
                    if (soEx.ErrorCode == 10060)
                    {
                        // On a receive timeout the error query is tried once more, and the result
                        // is handled the same way.
                        string status = this.QueryDevice("SYST:ERROR?\n");
                        if (!string.IsNullOrEmpty(status))
                        {
                            totalErrorStatus = totalErrorStatus + status;
                        }
                        else
                        {
                            continueLooping = true;
                        }
                    }
                }
            }
            while (continueLooping);

            return totalErrorStatus;
        }

        /// <summary>
        /// Checks whether operation is completed or not.
        /// </summary>
        /// <returns>True if operation is completed.</returns>
        private bool OperationCompleted()
        {
            // Sends *OPC? through QueryString, which takes the semaphore and flushes first. Only
            // the trailing line feed is removed, so "1" and "+1" count as done but "1\r" does not.
            bool operationResult = false;
            string response = this.QueryString("*OPC?\n", false);
            response = response.TrimEnd('\n');
            if (response == "1" || response == "+1")
            {
                operationResult = true;
            }
            else
            {
                operationResult = false;
            }

            return operationResult;
        }

        public List<DeviceIdentificationInfo> GetConnectedDevices()
        {
            // A new empty list is returned on every call.
            List<DeviceIdentificationInfo> deviceIdentificationInfoList = new List<DeviceIdentificationInfo>();
          
            return deviceIdentificationInfoList;
        }

        /// <summary>
        /// To connect the device.
        /// </summary>
        /// <param name="connectionSettings">
        /// ConnectionSettings.
        /// </param>
        /// <exception cref="System.Exception">
        /// exception.
        /// </exception>
        public DeviceIdentificationInfo Connect(ConnectionSettings connectionSettings)
        {
            // Returned as it is when connectionSettings is null. In that case no socket is opened
            // and no state changes.
            DeviceIdentificationInfo modelInfo = new DeviceIdentificationInfo();
            try

            {

                if (connectionSettings != null)
                {
                    // Validation happens before the settings are stored, so an invalid call leaves
                    // the previous settings in place.
                    bool validateConnectionParameters = this.ValidateConnectionParameters();
                    if (!validateConnectionParameters)
                    {
                        throw new InvalidConnectionParameterException();
                    }
                    // Must be stored before the two calls below, because both read this field.
                    this.connectionSettings = connectionSettings;
                    string resourceName = string.Empty;

                    // Construct ResourceName for Ethernet Communication.
                    resourceName = this.ConstructNiVisaResourceName(true);

                    // The blocking socket connect runs on a task, and mbSession is assigned inside
                    // that task.
                    Task openVisaSession = Task.Run(() => 
                    {
                        this.InitializeSocketSession();
                    });

                    // The connect is given 3 s. If it takes longer, the task is abandoned and a
                    // TimeoutException goes to the general catch below.
                    if (Task.WhenAny(openVisaSession, Task.Delay(3000)).Result != openVisaSession)
                    {
                        throw new TimeoutException("SOCKET Connection timed out");
                    }

                    if (openVisaSession.Exception != null)
                    {
                        // Rethrowing the inner exception lets a SocketException from the connect
                        // reach the SocketException handler below.
                        throw openVisaSession.Exception.InnerException;
                    }

                    // Identify the device for the connection parameter supplied.
                    this.IdentifyDevice(modelInfo, resourceName);
                }
            }
            catch (SocketException scEx)
            {
                // The socket is discarded, so later calls see no session. The failure is reported
                // as DeviceConnectionException.
                mbSession.Dispose();
                mbSession = null;
                throw new DeviceConnectionException() { Message = "Connection Lost" };
            }
            catch (Exception ex)
            {
                // Any other failure, such as a timeout, invalid settings or identification errors,
                // also discards the socket. The rethrow keeps the original exception.
                if (mbSession != null)
                {
                    mbSession.Dispose();
                    mbSession = null;
                }

                throw;
            }

            // If the *IDN? reply did not have six fields, this info is empty even though the
            // socket stays open.
            return modelInfo;
        }

        /// <summary>
        /// Makes one attempt, because totalAttempt is 1. It sends *IDN? through QueryString and
        /// fills the info only when the reply has exactly six comma fields; the sixth field is not
        /// used. With fewer or more fields, nothing is set and the status is unchanged.
        /// </summary>
        private void IdentifyDevice(DeviceIdentificationInfo deviceIdentificationInfo, string resourceName)
        {
            int totalAttempt = 1;
            for (int attempt = 1; attempt <= totalAttempt; attempt++)
            {
                try
                {
                    // Query for *IDN? 
                    string command = this.ReplaceCommonEscapeSequences("*IDN?\n");
                    // Pauses 200 ms before the identification query.
                    Thread.Sleep(200);
                    // QueryString takes the semaphore, flushes stale bytes, and applies its own
                    // timeout retry.
                    string response = QueryString(command);
                    Thread.Sleep(200);
                    // Because there is only one attempt, every empty reply marks the device as not
                    // connected and throws.
                    if (string.IsNullOrEmpty(response))
                    {
                        if (attempt == totalAttempt)
                        {
                            DeviceCommunication.SocketCommunication.connectionStatus = DeviceConnectionStatus.NotConnected;
                            throw new DeviceConnectionException() { Message = "Connection Lost" };
                        }
                    }

                    string[] items = response.Split(',');
                    // Exactly six comma-separated fields are required; any other count leaves the
                    // info untouched.
                    if (items.Count() == 6)
                    {
                        deviceIdentificationInfo.DeviceConnectionString = resourceName;
                        deviceIdentificationInfo.Manufacturer = items[0].Replace("\n", string.Empty);
                        // The model must contain a '-' followed by a number. Otherwise the
                        // indexing or int.Parse throws, and that error is not caught by the
                        // handlers below.
                        string[] Model = items[1].Split('-');
                        deviceIdentificationInfo.Model = items[1].Replace("\n", string.Empty);
                        deviceIdentificationInfo.Model = deviceIdentificationInfo.Model.Trim();
                        // For example, model "AB-0050" gives "AB" plus int.Parse("0050"), which is
                        // 50, producing "AB50". Leading zeros are dropped.
                        deviceIdentificationInfo.ModelID = (Model[0] + int.Parse(Model[1]).ToString()).Replace("\n", string.Empty);
                        deviceIdentificationInfo.SerialNo = items[2].Replace("\n", string.Empty);
                        // Only a quote directly followed by a line feed is removed. A bare line
                        // feed stays in the text.
                        deviceIdentificationInfo.FirmWareRevision = items[4].Replace("\"\n", string.Empty);
                        deviceIdentificationInfo.CommunicationController = items[3].Replace("\"\n", string.Empty);
                        // Removes every non-letter from ModelID, so "AB50" gives "AB".
                        deviceIdentificationInfo.ProductRangeID = Regex.Replace(deviceIdentificationInfo.ModelID, "[^A-Z]+", string.Empty, RegexOptions.IgnoreCase);
                        // The static status is set, so every instance now reports Connected.
                        DeviceCommunication.SocketCommunication.connectionStatus = DeviceConnectionStatus.Connected;
                        this.hardWareInterfaceName = "TCPIP";
                        // A fixed value; this socket connection always reports chassis address 1.
                        deviceIdentificationInfo.ChassisAddress = 1;
                        break;
                    }
                }
                catch (SocketException scEx)
                {
                    // With a single attempt, this condition is always true, so the exception
                    // always propagates.
                    if (attempt == totalAttempt)
                    {
                        throw;
                    }
                }
                catch (DeviceCommunicationException commEx)
                {
                    // Also rethrown, because this is always the last attempt.
                    if (attempt == totalAttempt)
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// The initialize session.
        /// </summary>
        private void InitializeSocketSession()
        {

            // A settings object that is not TcpIpConnectionSettings gives null here, and the next
            // line then throws.
            TcpIpConnectionSettings connSetting = this.connectionSettings as TcpIpConnectionSettings;
            // The socket is IPv4 only, so an IPv6 address does not match this socket.
            mbSession = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            IPEndPoint ipEndPoint = new IPEndPoint(connSetting.Address, connSetting.PortNo);
            // Connect blocks; the caller runs this on a task with a 3 s limit.
            mbSession.Connect(ipEndPoint);

           
            // These timeouts set the Async helpers' limits to 6 s for sends and 10 s for queries.
            // They stay in force until QueryString's finally block sets the receive timeout to
            // timeOut, which is 2000 by default.
            mbSession.SendTimeout = 1000;
            mbSession.ReceiveTimeout = 5000;

        }

        public DeviceIdentificationInfo GetDeviceInfoOfConnectedDevice()
        {
            string command = this.ReplaceCommonEscapeSequences("*IDN?\n");
            // Uses SocketQuery directly, without the semaphore or a buffer flush.
            string response = this.SocketQuery(command, true);
            string[] items = response.Split(',');
            DeviceIdentificationInfo deviceIdentificationInfo = new DeviceIdentificationInfo();
            // Only a three-field reply fills the info. The fields keep any trailing line feed.
            if (items.Count() == 3)
            {
                deviceIdentificationInfo.Manufacturer = items[0];
                deviceIdentificationInfo.Model = items[1];
                deviceIdentificationInfo.FirmWareRevision = items[2];
            }
            
            return deviceIdentificationInfo;
        }

        /// <summary>
        /// To get the hardware intrface name.
        /// </summary>
        /// <returns></returns>
        public string GetHardWareInterfaceName()
        {
            // Holds "TCPIP" after identification and "None" after DisConnect.
            return this.hardWareInterfaceName;
        }

        /// <summary>
        /// To get the communication protocol.
        /// </summary>
        /// <returns></returns>
        public CommunicationProtocol GetCommunicationProtocol()
        {
            // Holds whatever ConstructNiVisaResourceName set during the last Connect.
            return this.communicationProtocol;
        }

        /// <summary>
        /// To enable local/Remote communication.
        /// </summary>
        /// <param name="IsRemote">.s TRUE to set communication mode to remote.</param>
        /// <returns>returns</returns>
        public bool EnableLocalRemote(bool IsRemote)
        {
            // Do nothing for Serial/Ethernet. Only for GPIB enable programming mode.
            return true;
        }

        /// <summary>
        /// Write the string passed over the communication channel.
        /// </summary>
        /// <param name="data">
        /// string data.
        /// </param>
        /// <param name="errorCheck"> error check.</param>
        /// <exception cref="System.Exception"> exception.</exception>
        public void WriteStringCommand(string data, bool errorCheck = false)
        {
        }

        /// <summary>
        /// To query for a response for the passed command.
        /// </summary>
        /// <param name="dataToRead"></param>
        /// <returns></returns>
        public string QueryStringCommand(string data)
        {
            string response = string.Empty;
            // Always runs without the device error check.
            return this.QueryString(data);
        }        
       
        /// <summary>
        /// To set the connection time out.
        /// </summary>
        /// <param name="timeout">Time Out time to be set.</param>
        public void SetConnectionTimeout(int timeout)
        {
            // Storing the value in timeOut makes QueryString reapply it after every query. The
            // socket must exist, and SendTimeout is not changed.
            this.timeOut = timeout;
            this.mbSession.ReceiveTimeout = timeout;
        }

        /// <summary>
        /// To get the connection time out setting.
        /// </summary>
        /// <returns>Returns SetConnectionTimeOut value in (int).</returns>
        public int GetConnectionTimeout()
        {
            // Reads the socket's current value, which can differ from timeOut. For example, it
            // reads 50000 after a SAS load write.
            return this.mbSession.ReceiveTimeout;
        }
        #endregion

        #region Private Methods
       

        /// <summary>
        /// Replaces the escaped newline and carriage return sequences with the real characters.
        /// </summary>
        /// <param name="s">Command text.</param>
        /// <returns>Command text with the escape sequences replaced.</returns>
        private string ReplaceCommonEscapeSequences(string s)
        {
            // Turns the two-character text "\n" into a real line feed and "\r" into a carriage
            // return. A string that already holds real line feeds is returned unchanged.
            return s.Replace("\\n", "\n").Replace("\\r", "\r");
        }       

        /// <summary>
        /// Valdation of connection parameters.
        /// </summary>
        /// <returns>Returns true if user input is valid.</returns>
        private bool ValidateConnectionParameters()
        {
            // Always returns true, so Connect never throws InvalidConnectionParameterException.
            bool result = true;
            return result;
        }

        /// <summary>
        /// Construction of the VisaResourceName based on the connection settings.
        /// </summary>
        /// <returns>Returns VisaResource Name.</returns>
        private string ConstructNiVisaResourceName(bool tryForSocketConnection)
        {
            // Builds a VISA-style resource name from the stored settings and records the protocol.
            // USB is treated as serial. Any other protocol returns an empty string and leaves
            // communicationProtocol unchanged.
            string resourceName = string.Empty;
            if (this.connectionSettings.CommunicationProtocol == CommunicationProtocol.Serial || this.connectionSettings.CommunicationProtocol == CommunicationProtocol.USB)
            {
                SerialConnectionSettings serialConnSettings = this.connectionSettings as SerialConnectionSettings;
                string comPortNo = serialConnSettings.ComPortNo.ToString(CultureInfo.InvariantCulture);
                // For example, COM port 3 gives "ASRL3::INSTR".
                resourceName = "ASRL" + comPortNo + "::INSTR";
                this.communicationProtocol = CommunicationProtocol.Serial;
            }
            else if (this.connectionSettings.CommunicationProtocol == CommunicationProtocol.IEEE488)
            {
                IEEE488ConnectionSettings gpibConnSettings = this.connectionSettings as IEEE488ConnectionSettings;
                string boardId = gpibConnSettings.BoardID.ToString(CultureInfo.InvariantCulture);
                string address = gpibConnSettings.PrimaryAddress.ToString(CultureInfo.InvariantCulture);
                // For example, board 0 and primary address 5 give "GPIB0::5::INSTR".
                resourceName = "GPIB" + boardId + "::" + address + "::INSTR";
                this.communicationProtocol = CommunicationProtocol.IEEE488;
            }
            else if (this.connectionSettings.CommunicationProtocol == CommunicationProtocol.TcpIp)
            {
                TcpIpConnectionSettings tcpIpConnSettings = this.connectionSettings as TcpIpConnectionSettings;
                // Connect passes true, so the socket form "TCPIP::<address>::<port>::SOCKET" is
                // used.
                if (tryForSocketConnection)
                {
                    resourceName = "TCPIP::" + tcpIpConnSettings.Address.ToString() + "::" + tcpIpConnSettings.PortNo.ToString(CultureInfo.InvariantCulture) + "::SOCKET";
                }
                else
                {
                    resourceName = "TCPIP::" + tcpIpConnSettings.Address.ToString() + "::inst0::INSTR";
                }

                this.communicationProtocol = CommunicationProtocol.TcpIp;
            }

            return resourceName;
        }

        /// <summary>
        /// To get serial resource names.
        /// </summary>
        /// <returns></returns>
        public List<string> GetSerialResources()
        {
            List<string> comPorts = new List<string>();
            
            // A new empty list is returned on every call.
            return comPorts;
        }

        /// <summary>
        /// To get GPIB resource names.
        /// </summary>
        /// <returns></returns>
        public List<string> GetGPIBResources()
        {
            List<string> nameResources = new List<string>();
            // A new empty list is returned on every call.
            return nameResources;
        }

        /// <summary>
        /// To query device.
        /// </summary>
        /// <param name="command">Command to be queryed.</param>
        /// <returns>Returns the queried string.</returns>
        private string QueryDevice(string command)
        {
            // Returns an empty string whatever command is given.
            return string.Empty;
        }
        #endregion

        /// <summary>
        /// To identify the device connected to the passed serial resource.
        /// </summary>
        /// <param name="comPort">Serial Communication port on which device is connected.</param>
        /// <param name="baudRate">Baud Rate on which device is connected.</param>
        /// <returns>Returns the device identification information.</returns>
        public SerialConnectionDeviceInfo ScanDeviceConnectedSerially(string comPort, int baudRate)
        {            
            SerialConnectionDeviceInfo deviceInfo = new SerialConnectionDeviceInfo();
            // A new default object is returned; no port is opened.
            return deviceInfo;
        }

        /// <summary>
        /// To scan for the device connected through GPIB Resource.
        /// </summary>
        /// <param name="address">GPIB Communication Primary Device Address.</param>
        /// <param name="borardID">GPIB Soft Board ID.</param>
        /// <returns>Returns Device Identification Information.</returns>
        public GPIBConnectionDeviceInfo ScanDeviceConnectedThroughGPIB(string address, int boardID)
        {
            GPIBConnectionDeviceInfo deviceInfo = new GPIBConnectionDeviceInfo();
            // A new default object is returned; no GPIB session is opened.
            return deviceInfo;
        }
        
        /// <summary>
        /// Gets the sim parameters.
        /// </summary>
        /// <returns>Simulation parameters.</returns>
        public ProductSimulationParameters GetSimParameters()
        {
            // Stays null until UpdateDeviceParams has run.
            return this.deviceParams;
        }

        public void UpdateDeviceParams(DeviceIdentificationInfo modelInfo)
        {
                string modelId = modelInfo.ModelID;
                // Reads "Simulation\<ProductRangeID>\<ModelID without '/'>.xml". For model "AB50"
                // this gives "Simulation\AB\AB50.xml".
                this.productParams = Product.LoadFromFile("Simulation\\" + modelInfo.ProductRangeID + "\\" + modelId.Replace("/", string.Empty) + ".xml");
        
            this.deviceParams = new ProductSimulationParameters();
            // Takes the simulation parameters from the loaded product, replacing the object
            // created on the line before.
            this.deviceParams = this.productParams.SimulationParameters;
            // Keeps the identification info that these parameters were loaded for.
            this.deviceIdentificationInfo = modelInfo;
        }

        public void SetPowerModel(DeviceIdentificationInfo modelInfo)
        {
            // Do nothing
        }

        #region private method
        /// <summary>
        /// To check the connection presence for the baudrate.
        /// </summary>
        /// <param name="serialSession">NI Visa Serial Session against which Baudrate needs to be checked with.</param>
        /// <param name="baudrate">Baud Rate to be checked.</param>
        /// <returns>Returns the read operation result.</returns>
        private ReadOperationResult CheckConnectionPerBoadrate(SerialSession serialSession, int baudrate)
        {
            ReadOperationResult readOperationResult = new ReadOperationResult();
            // A new default result is returned for any session and baud rate.
            return readOperationResult;
        }

        private ReadOperationResult CheckConnectionGPIB(GpibSession gpibSession)
        {
            // Sends *IDN? through the VISA GPIB session, making up to two attempts. A
            // VisaException triggers a retry, and other exceptions propagate. After two failures
            // the result reports failure with no value.
            ReadOperationResult readOperationResult = new ReadOperationResult();
            int totalAttempt = 2;
            for (int attempt = 1; attempt <= totalAttempt; attempt++)
            {
                // Reset at the start of each attempt, so a failed second attempt reports false.
                readOperationResult.IsOperationSuccessful = false;
                try
                {
                    // Query for *IDN? 
                    string command = this.ReplaceCommonEscapeSequences("*IDN?\n");
                    string response = gpibSession.Query(command);
                    // Success is recorded, along with the raw reply text, on the first reply
                    // received.
                    readOperationResult.IsOperationSuccessful = true;
                    readOperationResult.DeviceValue = response;
                    break;
                }
                catch (VisaException visaex)
                {
                    if (attempt == totalAttempt)
                    {
                        string reason = visaex.Message;
                    }

                    // Moves on to the second attempt; after the last one the loop ends.
                    continue;
                }
            }

            return readOperationResult;
        }

        /// <summary>
        /// To Parse to Device Identification Information.
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        private SerialConnectionDeviceInfo ParseToDeviceInfo(string response, string resourceName)
        {
            // Fills the info only when the reply has exactly four comma fields; otherwise it
            // returns an empty object.
            string[] responseItems = response.Split(',');
            SerialConnectionDeviceInfo deviceInfo = new SerialConnectionDeviceInfo();
            if (responseItems.Count() == 4)
            {
                deviceInfo.DeviceConnectionString = resourceName;
                deviceInfo.Manufacturer = responseItems[0].Replace("\n", string.Empty);
                deviceInfo.Model = responseItems[1].Replace("\n", string.Empty);
                deviceInfo.SerialNo = responseItems[2].Replace("\n", string.Empty);
                // Only a quote directly followed by a line feed is removed from the firmware
                // field.
                deviceInfo.FirmWareRevision = responseItems[3].Replace("\"\n", string.Empty);
            }

            return deviceInfo;
        }

        private GPIBConnectionDeviceInfo ParseToGPIBDeviceInfo(string response, string resourceName)
        {
            // Same four-field rule as ParseToDeviceInfo, producing a GPIB info object instead.
            string[] responseItems = response.Split(',');
            GPIBConnectionDeviceInfo deviceInfo = new GPIBConnectionDeviceInfo();
            if (responseItems.Count() == 4)
            {
                deviceInfo.DeviceConnectionString = resourceName;
                deviceInfo.Manufacturer = responseItems[0].Replace("\n", string.Empty);
                deviceInfo.Model = responseItems[1].Replace("\n", string.Empty);
                deviceInfo.SerialNo = responseItems[2].Replace("\n", string.Empty);
                // A bare trailing line feed is left in place; only a quote followed by a line feed
                // is removed.
                deviceInfo.FirmWareRevision = responseItems[3].Replace("\"\n", string.Empty);
            }

            return deviceInfo;
        }
        #endregion
    }
}
