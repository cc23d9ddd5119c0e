/*
 * Reads framed remote function calls from one connected socket and answers with framed replies.
 * The constructor starts an asynchronous receive. Each completion appends the new bytes to a
 * memory stream, and a state machine kept in fields across completions parses the signature, the
 * function name and the typed arguments, re-arming the receive whenever a field is still
 * incomplete. A complete call goes through CallFunction: "init" must come first and fires the init
 * delegate, and later calls go to the receive delegate set by init(). Any parse, socket or
 * delegate failure ends in close(), which releases the socket and fires the close delegate.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Net;
using System.IO;
using System.Net.Sockets;
using BusinessService;

namespace SocketNamespace
{
    public class SocketPacket
    {
        /// <summary>
        /// Set as soon as an "init" call is handled. Until then CallFunction rejects every other
        /// function name and the connection is closed.
        /// </summary>
        bool m_initialized = false;
        /// <summary>
        /// Both hold "???" until init stores arguments 0 and 2 as text; trace() puts them into
        /// every log entry.
        /// </summary>
        string m_businessId = "???";
        string m_branchStationId = "???";

        /// <summary>
        /// Shared counter of live instances: the constructor increments it, and close() decrements
        /// it only when it still finds a live socket.
        /// </summary>
        public static int m_instances = 0;

        public SocketPacket(Socket i_socket, DelegateInit i_delegateInit, EventViewer i_eventViewer)
        {
            // Receiving starts at once in the constructor, before the owner can call init(), which
            // is why CallFunction checks m_delegateReceive for null.
            System.Threading.Interlocked.Increment(ref m_instances);
            m_socket = i_socket;
            m_delegateInit = i_delegateInit;
            m_eventViewer = i_eventViewer;
            m_memoryStream = new MemoryStream();
            m_streamWriter = new BinaryWriter(m_memoryStream);
            m_streamReader = new BinaryReader(m_memoryStream);
            // The callback is created once and reused by every BeginReceive that WaitForData
            // issues.
            m_pfnWorkerCallBack = new AsyncCallback(OnDataReceived);

            // Parsing starts at the frame header, a two-byte length that must be 4.
            m_state = State.kSignatureLength;

            WaitForData();
        }

        ~SocketPacket()
        {

        }

        public void init(DelegateReceive i_delegateReceive, DelegateClose i_delegateClose)
        {
            // Only the receive and close delegates are set here; the init delegate comes from the
            // constructor.
            m_delegateReceive = i_delegateReceive;
            m_delegateClose = i_delegateClose;
        }


        /// <summary>
        /// Arms one asynchronous receive into dataBuffer. OnDataReceived calls it again each time
        /// the parser needs more bytes, so receives are issued one after another.
        /// </summary>
        private void WaitForData()
        {
            try
            {
                // A disconnected socket is closed instead of receiving, and since nothing re-arms
                // afterwards, reading stops for good.
                if (m_socket.Connected == false)
                {
                    trace("WaitForData() m_socket.Connected==false", EventViewer.TYPE_ERROR);
                    close();
                    return;
                }

                // A missing remote endpoint is only logged, and receiving still goes ahead.
                if (m_socket.RemoteEndPoint == null)
                {
                    trace("WaitForData m_socket.RemoteEndPoint==null", EventViewer.TYPE_WARN);
                }

                // Up to BUFFER_SIZE (4096) bytes arrive per completion, so a larger frame is
                // assembled across several completions in m_memoryStream.
                m_socket.BeginReceive(dataBuffer, 0, dataBuffer.Length, SocketFlags.None, m_pfnWorkerCallBack, null);
            }
            catch (SocketException se)
            {
                trace("WaitForData(), " + se.Message, EventViewer.TYPE_WARN);
                close();
            }
            catch (Exception ex)
            {
                trace("WaitForData() \n" + ex.Message + "\n" + ex.StackTrace, EventViewer.TYPE_WARN);
                close();
            }
        }

        /// <summary>
        /// States in frame order: Int16 signature length (must be 4), four signature chars, Int16
        /// function-name length, the name chars, one argument-count byte, then for each argument a
        /// type byte (0 int, 1 string) followed by an Int32, or an Int16 length and chars.
        /// kArgCompleted dispatches the call.
        /// </summary>
        private enum State
        {
            kSignatureLength,
            kSignatureName,
            kFunctionLength,
            kFunctionName,
            kArgsCount,
            kArgType,
            kArgIntValue,
            kArgStringLength,
            kArgStringValue,
            kArgCompleted
        }


        /// <summary>
        /// Runs when each receive completes. It advances the state machine as far as the buffered
        /// bytes allow, possibly through several frames. Each state checks the unread count before
        /// it reads, so a short read leaves Position at the start of the field and the state
        /// unchanged, and the next completion resumes that field.
        /// </summary>
        private void OnDataReceived(IAsyncResult asyn)
        {
            try
            {
                // close() nulls m_socket, so a completion arriving after close does nothing and
                // does not re-arm.
                if (m_socket == null)
	                return;

                int iBytesRead = 0;
                try
                {
                    iBytesRead = m_socket.EndReceive(asyn);

                    // Zero bytes means the peer shut down its side, so the packet closes without
                    // re-arming.
                    if (iBytesRead == 0)
                    {
                        close();
                        return;
                    }

                }
                catch (Exception)
                {
                    // Errors from EndReceive, such as a reset connection or a disposed socket,
                    // also end the connection.
                    close();
                    return;
                }

                // The bytes not yet read move to the start of the buffer and the new data follows
                // them, so consumed bytes are dropped and none still unread is overwritten.
                byte[] unread = m_streamReader.ReadBytes((int)(m_memoryStream.Length - m_memoryStream.Position));
                m_memoryStream.SetLength(0);
                m_streamWriter.Write(unread);
                m_streamWriter.Write(dataBuffer, 0, iBytesRead);

                // Parsing restarts from the start of the compacted data, which begins with any
                // bytes the previous completion left unread.
                m_memoryStream.Position = 0;

                // Each pass handles one state. The loop is left by a return, either after
                // re-arming the receive or after close().
                while (m_socket != null)
                {
                    if (m_socket.RemoteEndPoint == null)
                    {
                        trace("OnDataReceived m_socket.RemoteEndPoint==null", EventViewer.TYPE_WARN);
                    }

                    switch (m_state)
                    {
                        case State.kSignatureLength:
                            // Example: a frame starting 04 00 'z' 'e' 't' 'a' reads 4 as a
                            // little-endian Int16 and moves on. Any other length, such as 05 00,
                            // closes the connection.
                            if ((m_memoryStream.Length - m_memoryStream.Position) < 2)
                            {
                                WaitForData();
                                return;
                            }

                            m_stringLength = m_streamReader.ReadInt16();
                            if (m_stringLength == 4)
                            {
                                m_state = State.kSignatureName;
                            }
                            else
                            {
                                trace("fail in State.kSignatureLength", EventViewer.TYPE_WARN);
                                close();
                                return;
                            }
                            break;

                        case State.kSignatureName:
                            if ((m_memoryStream.Length - m_memoryStream.Position) < m_stringLength)
                            {
                                WaitForData();
                                return;
                            }
                            string signature = new string(m_streamReader.ReadChars(m_stringLength));
                            // The header must match these four characters exactly; a mismatch
                            // closes the connection.
                            if (signature == "zeta")
                            {
                                m_state = State.kFunctionLength;
                            }
                            else
                            {
                                trace("fail in State.kSignatureName", EventViewer.TYPE_WARN);
                                close();
                                return;
                            }
                            break;

                        case State.kFunctionLength:
                            if ((m_memoryStream.Length - m_memoryStream.Position) < 2)
                            {
                                WaitForData();
                                return;
                            }
                            // A negative length makes ReadChars throw an
                            // ArgumentOutOfRangeException, and the outer catch then closes the
                            // connection.
                            m_stringLength = m_streamReader.ReadInt16();
                            m_state = State.kFunctionName;
                            break;

                        case State.kFunctionName:
                            if ((m_memoryStream.Length - m_memoryStream.Position) < m_stringLength)
                            {
                                WaitForData();
                                return;
                            }
                            m_functionName = new string(m_streamReader.ReadChars(m_stringLength));
                            m_state = State.kArgsCount;
                            break;

                        case State.kArgsCount:
                            if ((m_memoryStream.Length - m_memoryStream.Position) < 1)
                            {
                                WaitForData();
                                return;
                            }
                            // The count is one unsigned byte, so a call carries 0 to 255
                            // arguments. Zero skips argument parsing and leaves m_functionArgs
                            // null.
                            int argsCount = m_streamReader.ReadByte();
                            if (argsCount > 0)
                            {
                                m_argIndex = 0;
                                m_functionArgs = new object[argsCount];
                                m_state = State.kArgType;
                            }
                            else
                            {
                                m_functionArgs = null;
                                m_state = State.kArgCompleted;
                            }

                            break;

                        case State.kArgType:
                            if ((m_memoryStream.Length - m_memoryStream.Position) < 1)
                            {
                                WaitForData();
                                return;
                            }

                            // Only types 0 and 1 change the state. Any other byte leaves the state
                            // at kArgType, so the next byte is read as another type byte.
                            m_argType = m_streamReader.ReadByte();
                            if (m_argType == 0)
                                m_state = State.kArgIntValue;
                            else if (m_argType == 1)
                                m_state = State.kArgStringLength;
                            break;

                        case State.kArgIntValue:
                            if ((m_memoryStream.Length - m_memoryStream.Position) < 4)
                            {
                                WaitForData();
                                return;
                            }

                            // Example: after type byte 00, the bytes 2A 00 00 00 give the boxed
                            // int 42. The state then moves to the next type byte or, after the
                            // last slot, to kArgCompleted.
                            m_functionArgs[m_argIndex] = m_streamReader.ReadInt32();
                            m_argIndex++;
                            if (m_argIndex < m_functionArgs.Length)
                            {
                                m_state = State.kArgType;
                            }
                            else
                            {
                                m_state = State.kArgCompleted;
                            }
                            break;

                        case State.kArgStringLength:
                            if ((m_memoryStream.Length - m_memoryStream.Position) < 2)
                            {
                                WaitForData();
                                return;
                            }
                            // String arguments reuse m_stringLength, and the availability check
                            // compares it against the remaining bytes.
                            m_stringLength = m_streamReader.ReadInt16();
                            m_state = State.kArgStringValue;
                            break;

                        case State.kArgStringValue:
                            if ((m_memoryStream.Length - m_memoryStream.Position) < m_stringLength)
                            {
                                WaitForData();
                                return;
                            }
                            // Arguments keep their wire type as a boxed int or a string, and
                            // CallFunction's casts rely on this.
                            m_functionArgs[m_argIndex] = new string(m_streamReader.ReadChars(m_stringLength));
                            m_argIndex++;
                            if (m_argIndex < m_functionArgs.Length)
                            {
                                m_state = State.kArgType;
                            }
                            else
                            {
                                m_state = State.kArgCompleted;
                            }
                            break;

                        case State.kArgCompleted:
                            // On success the state returns to the header, and the loop goes on
                            // with any bytes of a following frame that are already buffered. A
                            // false result closes the connection.
                            if (CallFunction())
                            {                                
                                m_state = State.kSignatureLength;
                            }
                            else
                            {
                                close();
                                return;
                            }
                            break;
                    }
                }
            }
            catch (ObjectDisposedException e)
            {
                // Every exception type ends the same way: it is logged with its stack trace and
                // close() runs, with no receive re-armed.
                trace("ObjectDisposedException=" + e.Message + "\n" + e.StackTrace, EventViewer.TYPE_ERROR);
                close();
            }
            catch (SocketException e)
            {
                trace("SocketException=" + e.Message + "\n" + e.StackTrace, EventViewer.TYPE_ERROR);
                close();
            }
            catch (Exception e)
            {
                trace("Exception=" + e.Message + "\n" + e.StackTrace, EventViewer.TYPE_ERROR);
                close();
            }
        }


        /// <summary>
        /// Dispatches a parsed call and returns whether the connection stays open. For "init",
        /// arguments 0 and 2 must be boxed ints and 1 and 3 strings, while 4 and 5 are optional and
        /// passed as text, with 4 defaulting to "N/A" and 5 to null. A successful init replies
        /// "init_accepted" with no arguments.
        /// </summary>
        private bool CallFunction()
        {
            if (m_functionName == "init")
            {
                try
                {
                    // The flag is set before the arguments are checked, but a failing init returns
                    // false, so the connection is closed anyway.
                    m_initialized = true;
                    // An init with no arguments leaves m_functionArgs null, so the first access
                    // throws into the catch and init fails.
                    string airVersion = m_functionArgs.Length > 4 ? m_functionArgs[4].ToString() : "N/A";
                    string localAddress = m_functionArgs.Length > 5 ? m_functionArgs[5].ToString() : null;
                    m_businessId = m_functionArgs[0].ToString();
                    m_branchStationId = m_functionArgs[2].ToString();
                    // Wrong argument types raise InvalidCastException from these unboxing casts
                    // and are handled like any other init failure.
                    m_delegateInit(this, (int)m_functionArgs[0], (string)m_functionArgs[1], (int)m_functionArgs[2], (string)m_functionArgs[3], airVersion, localAddress);
                    send("init_accepted");
                    return true;
                }
                catch (Exception e)
                {
                    trace("onReceive init fail count=" + (m_functionArgs == null ? 0 : m_functionArgs.Length).ToString() + "\n" + e.Message + "\n" + e.StackTrace, EventViewer.TYPE_ERROR);
                    // The six arguments are logged only when at least six arrived.
                    if (m_functionArgs != null && m_functionArgs.Length > 5)
                    {
                        trace(String.Format("params: {0}, {1}, {2}, {3}, {4}, {5}", m_functionArgs[0], m_functionArgs[1], m_functionArgs[2], m_functionArgs[3], m_functionArgs[4], m_functionArgs[5]), EventViewer.TYPE_ERROR);
                    }
                    return false;
                }
            }

            // A non-init call before init is refused and closes the connection. After init, a
            // missing receive delegate still counts as success, so the call is dropped and the
            // connection stays open.
            if (m_initialized)
            {
                if (m_delegateReceive != null)
                {
                    try
                    {
                        m_delegateReceive(m_functionName, m_functionArgs);
                    }
                    catch (Exception e)
                    {
                        trace("onReceive function fail\n" + e.Message + "\n" + e.StackTrace, EventViewer.TYPE_ERROR);
                        return false;
                    }
                }
                return true;
            }
            else
            {
                trace("socket meesage was send before init: " + m_functionName, EventViewer.TYPE_WARN);
                return false;
            }
        }

        /// <summary>
        /// Writes one frame without the signature header: Int16 name length, ASCII name bytes, a
        /// count byte, and for each argument either type byte 0 with an Int32 or type byte 1 with
        /// an Int16 length and ASCII bytes. Example: send("init_accepted") gives 0D 00, the 13 name
        /// bytes, then 00.
        /// </summary>
        public void send(string i_function, params object[] i_params)
        {
            try
            {
                MemoryStream memoryStream = new MemoryStream();
                BinaryWriter binaryWriter = new BinaryWriter(memoryStream);

                // Lengths are character counts, and with ASCII encoding each character is one
                // byte, so they match the bytes written.
                binaryWriter.Write((short)i_function.Length);
                binaryWriter.Write(enc.GetBytes(i_function));

                binaryWriter.Write((byte)i_params.Length);

                foreach (object arg in i_params)
                {
                    if (arg is int) //int
                    {
                        binaryWriter.Write((byte)0);
                        binaryWriter.Write((int)arg);
                    }
                    else if (arg is string) //string
                    {
                        binaryWriter.Write((byte)1);
                        binaryWriter.Write((short)((string)arg).Length);
                        binaryWriter.Write(enc.GetBytes((string)arg));
                    }
                }

                memoryStream.Position = 0;
                // GetBuffer returns the whole backing array, which can be larger than the data, so
                // the send is limited to Length bytes. The send is synchronous, and any failure is
                // only logged.
                if (m_socket != null)
                    m_socket.Send(memoryStream.GetBuffer(), (int)memoryStream.Length, SocketFlags.None);
            }
            catch (Exception)
            {
                trace("send fail", EventViewer.TYPE_WARN);
            }
        }

        /// <summary>
        /// Every entry carries the business and branch ids, "???" until init, and the remote
        /// endpoint, which is "???" once close() has nulled the socket.
        /// </summary>
        public void trace(String i_message, int i_level)
        {
            string ip = "???";
            if (m_socket != null && m_socket.RemoteEndPoint != null)
            {
                ip = m_socket.RemoteEndPoint.ToString();
            }
            if (m_eventViewer != null)
            {
                m_eventViewer.log(String.Format("SocketPacket()\nbusinessId={0}\nbranchStationId={1}\nip={2}\n{3}\n", m_businessId, m_branchStationId, ip, i_message), i_level);
            }
        }

        /// <summary>
        /// Returns the endpoint as text, port included, or "???" when the socket is gone or has no
        /// remote endpoint.
        /// </summary>
        public string getIP()
        {
            string ip = "???";
            if (m_socket != null && m_socket.RemoteEndPoint != null)
            {
                ip = m_socket.RemoteEndPoint.ToString();
            }
            return ip;
        }

        /// <summary>
        /// Returns only the address part. Any failure, including a socket already nulled by close()
        /// or an endpoint that is not an IPEndPoint, yields an empty string.
        /// </summary>
        public String getPublicIp()
        {
            string ip = "";
            try
            {
                ip = ((IPEndPoint)m_socket.RemoteEndPoint).Address.ToString();
            }
            catch (Exception) { }
            return ip;
        }

        /// <summary>
        /// Dumps every byte of dataBuffer, not only the last read, as two hex digits, so the
        /// 4096-byte buffer becomes 8192 characters.
        /// </summary>
        private void log()
        {
            string data = "";
            for (int i = 0; i < dataBuffer.Length; i++)
            {
                data += dataBuffer[i].ToString("X2");
            }

            string ip = "???";
            if (m_socket != null && m_socket.RemoteEndPoint != null)
            {
                ip = m_socket.RemoteEndPoint.ToString();
            }
            if (m_eventViewer != null)
            {
                m_eventViewer.log(String.Format("Socket: OnDataReceived()\nip={0}\n{1}\n", ip, data), EventViewer.TYPE_ERROR);
            }
        }

        /// <summary>
        /// Can be called more than once. Only a call that finds a live socket decrements
        /// m_instances and tears the socket down, and the close delegate is cleared after it fires,
        /// so a later call fires it again only if init() has set a new one.
        /// </summary>
        public void close()
        {
            m_pfnWorkerCallBack = null;
            if (m_socket != null)
            {
                // m_socket is cleared before shutdown so that completions still pending return at
                // once and send() skips the write. Each teardown step has its own try, so a
                // failure in one still lets the others run.
                Socket socket = m_socket;
                m_socket = null;
                System.Threading.Interlocked.Decrement(ref m_instances);

                try
                {
                    socket.Shutdown(SocketShutdown.Both);
                }
                catch (Exception e)
                {
                    trace("socket.Shutdown\n" + e.Message, EventViewer.TYPE_WARN);
                }

                try
                {
                    socket.Close();
                }
                catch (Exception e)
                {
                    trace("socket.Close\n" + e.Message, EventViewer.TYPE_WARN);
                }

                try
                {
                    socket.Dispose();
                }
                catch (Exception e)
                {
                    trace("socket.Dispose\n" + e.Message, EventViewer.TYPE_WARN);
                }
            }

            // The streams are disposed and replaced by fresh, empty ones, so the bytes of a
            // partial frame are dropped while the fields stay non-null.
            if (m_memoryStream != null)
            {
                try
                {
                    m_streamReader.Dispose();
                    m_streamWriter.Dispose();
                    m_memoryStream.Dispose();
                }
                catch (Exception) { }
                m_memoryStream = new MemoryStream();
                m_streamWriter = new BinaryWriter(m_memoryStream);
                m_streamReader = new BinaryReader(m_memoryStream);
            }

            // The delegates are cleared so no call reaches the owner after close; the close
            // delegate is cleared only after it runs.
            m_delegateInit = null;
            m_delegateReceive = null;
            if (m_delegateClose != null)
            {
                m_delegateClose();
                m_delegateClose = null;
            }
        }

        // Buffer to store the data sent by the client
        byte[] dataBuffer = new byte[BUFFER_SIZE];
        /// <summary>
        /// send() uses this encoding for names and string arguments, while parsing reads chars
        /// through m_streamReader.
        /// </summary>
        ASCIIEncoding enc = new ASCIIEncoding();

        // Buffer size
        private const int BUFFER_SIZE = 4096;

        // Socket
        private Socket m_socket;

        // Callbacks
        private DelegateInit m_delegateInit;
        private DelegateReceive m_delegateReceive;
        private DelegateClose m_delegateClose;

        // Asynchronous callback
        private AsyncCallback m_pfnWorkerCallBack;

        // Log
        private EventViewer m_eventViewer;

        // memoryStream for buffering incoming bytes
        private MemoryStream m_memoryStream;
        private BinaryWriter m_streamWriter;
        private BinaryReader m_streamReader;

        // received message branching
        State m_state;
        /// <summary>
        /// Shared length for whichever string is being parsed: the signature, the function name or
        /// a string argument.
        /// </summary>
        int m_stringLength = 0;
        /// <summary>
        /// These fields hold the call being assembled; m_functionArgs is null for a call without
        /// arguments.
        /// </summary>
        string m_functionName;
        object[] m_functionArgs;
        /// <summary>
        /// Index of the next argument slot to fill, reset to 0 when a new argument count is read;
        /// m_argType holds the current argument's type tag.
        /// </summary>
        int m_argIndex = 0;
        byte m_argType;
    }
}
