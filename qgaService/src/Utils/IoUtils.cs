/*
 * Moves bytes over streams: bounded or open-ended reads, chunked writes that wait out socket
 * back-pressure, and newline-framed messages. WriteMessage ends each payload with an LF byte, and
 * ReadMessage keeps reading until the data so far ends in LF, so together they frame one message.
 * BufferSize is shared state for the whole process and sets the chunk size of every read and write
 * here.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using qga.Commons;

namespace qga.Service.Utils
{
    public static class IoUtils
    {
        /// <summary>
        /// Set to 8192 by the static constructor; changing it affects every caller at once.
        /// </summary>
        public static int BufferSize { get; set; }

        /// <summary>
        /// Set to 128 but not used by any method.
        /// </summary>
        public static int LineBufferSize { get; set; }

        public const byte LF = 10;

        static IoUtils()
        {
            BufferSize = 8192;
            LineBufferSize = 128;
        }

        /// <summary>
        /// A contentLength of -1 means the length is unknown: the method reads until the stream
        /// ends and grows the buffer as needed. A positive value allocates exactly that many bytes
        /// and returns once they are filled, or returns the shorter data if the stream ends first.
        /// </summary>
        public static byte[] ReadToEnd(Stream input, long contentLength = -1)
        {
            if (contentLength == 0)
                return new byte[0];

            // The chunk is BufferSize, capped at contentLength when that is smaller, e.g. a
            // contentLength of 100 gives 100-byte reads.
            int bufferSize = contentLength == -1 ? BufferSize : BufferSize > contentLength ? (int)contentLength : BufferSize;
            byte[] buffer = new byte[contentLength == -1 ? bufferSize : contentLength];

            int totalBytesRead = 0, bytesRead, bytesToRead = bufferSize;
            try
            {
                while ((bytesRead = input.Read(buffer, totalBytesRead, bytesToRead)) > 0)
                {
                    totalBytesRead += bytesRead;

                    // E.g. contentLength 10000 with 8192-byte chunks reads up to 8192, sets 1808
                    // for the rest, and returns the buffer as is when the total reaches 10000;
                    // keeping offset plus count within contentLength makes each Read fit.
                    if (contentLength != -1)
                    {
                        if (totalBytesRead == contentLength)
                        {
                            return buffer;
                        }
                        else if (contentLength - totalBytesRead < bufferSize)
                        {
                            bytesToRead = (int) (contentLength - totalBytesRead);
                        }

                    }
                    else
                    {
                        // A probe byte shows whether more data follows. If it does, the buffer
                        // grows by one chunk and keeps the byte; if not, a zero count makes the
                        // next Read return 0, which ends the loop.
                        int b = input.ReadByte();
                        if (b != -1)
                        {
                            var newbuffer = new byte[buffer.Length + bufferSize];
                            Buffer.BlockCopy(buffer, 0, newbuffer, 0, buffer.Length);
                            buffer = newbuffer;
                            buffer[totalBytesRead] = (byte)b;
                            totalBytesRead++;
                            bytesToRead = bufferSize - 1;
                        }
                        else
                        {
                            bytesToRead = 0;
                        }
                    }
                }
                return ResizeByteArray(buffer, totalBytesRead);
            }
            catch (Exception ex)
            {
                // The exception keeps the bytes read before the failure under Data["buffer"].
                throw new IOException("Error reading data from the stream (contentLength set to " + contentLength + ")", ex)
                {
                    Data = { { "buffer", ResizeByteArray(buffer, totalBytesRead) } }
                };
            }
        }

        public static void Write(Stream output, String text, Encoding encoding)
        {
            byte[] buffer = encoding.GetBytes(text);
            output.Write(buffer, 0, buffer.Length);
        }

        public static void Write(Stream output, byte[] input)
        {
            Write(output, input, 0, input.Length);
        }

        /// <summary>
        /// Writes in BufferSize chunks, e.g. a count of 20000 gives 8192, 8192 and 3616;
        /// bytesWritten advances only after a chunk succeeds, so a retry sends the same chunk
        /// again.
        /// </summary>
        public static void Write(Stream output, byte[] input, int offset, int count)
        {
            int bytesWritten = 0;
            while (bytesWritten < count)
            {
                var bytesToWrite = (bytesWritten + BufferSize <= count ? BufferSize : count - bytesWritten);
                try
                {
                    output.Write(input, offset + bytesWritten, bytesToWrite);
                    bytesWritten += bytesToWrite;
                }
                catch (IOException ioEx)
                {
                    // NetworkStream reports socket errors as an IOException wrapping a
                    // SocketException. WouldBlock, IOPending and NoBufferSpaceAvailable lead to a
                    // retry after 10 ms with no limit, here and when the SocketException comes
                    // unwrapped below; any other error is rethrown.
                    if (ioEx.InnerException != null && ioEx.InnerException is SocketException)
                    {
                        SocketException sex = (SocketException)ioEx.InnerException;
                        if (sex.SocketErrorCode == SocketError.WouldBlock ||
                            sex.SocketErrorCode == SocketError.IOPending ||
                            sex.SocketErrorCode == SocketError.NoBufferSpaceAvailable)
                        {
                            Thread.Sleep(10);
                        }
                        else
                        {
                            throw;
                        }
                    }
                    else
                    {
                        throw;
                    }
                }
                catch (SocketException sockEx)
                {
                    if (sockEx.SocketErrorCode == SocketError.WouldBlock ||
                        sockEx.SocketErrorCode == SocketError.IOPending ||
                        sockEx.SocketErrorCode == SocketError.NoBufferSpaceAvailable)
                    {
                        Thread.Sleep(10);
                    }
                    else
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Sends the payload, then the LF terminator, then flushes so the peer gets the whole
        /// message.
        /// </summary>
        public static void WriteMessage(Stream stream, byte[] jsonResponse)
        {
            Write(stream,jsonResponse);
            stream.WriteByte(LF);
            stream.Flush();
        }

        /// <summary>
        /// Returns the bytes up to the end of the first read that ends in LF, keeping the LF, or
        /// whatever arrived before the stream ended; a stream that ends at once gives an empty
        /// array.
        /// </summary>
        public static byte[] ReadMessage(Stream input)
        {
            byte[] buffer = new byte[BufferSize];
            int totalBytesRead = 0;

            try
            {
                int bytesRead = 0, bytesToRead = BufferSize;
                Logger.Info("bytesRead: {0}, totalBytesRead: {1}, bytesToRead: {2}.", bytesRead, totalBytesRead, bytesToRead);
                // The && short-circuits, so IsMessageFull runs only after a Read returned data.
                // E.g. a read of 20 bytes followed by one of 10 that ends in LF gives a 30-byte
                // result.
                while ((bytesRead = input.Read(buffer, totalBytesRead, bytesToRead)) > 0 && !IsMessageFull(buffer, bytesRead + totalBytesRead))
                {
                    Logger.Info("bytesRead: {0}, totalBytesRead: {1}, bytesToRead: {2}.", bytesRead, totalBytesRead, bytesToRead);
                    var bytesReadString = new StringBuilder();
                    // Logs every byte of the whole buffer, unfilled slots included.
                    foreach (var b in buffer)
                    {
                        bytesReadString.Append(b + ", ");
                    }
                    Logger.Verbose("Data readed, bytesRead: {0}, data: {1}", bytesRead, bytesReadString);
                    Logger.Flush();
                    totalBytesRead += bytesRead;
                    // Growing by BufferSize after each read keeps at least BufferSize free bytes
                    // past totalBytesRead, so the next Read fits.
                    var newBuffer = new byte[buffer.Length + BufferSize];
                    Buffer.BlockCopy(buffer, 0, newBuffer, 0, buffer.Length);
                    buffer = newBuffer;
                    bytesToRead = BufferSize;
                    Logger.Info("Readed bytes: {0}.", totalBytesRead);
                }
                // Adds the final read, the one that ends in LF, or 0 when the stream ended.
                totalBytesRead += bytesRead;
                Logger.Flush();
                return ResizeByteArray(buffer, totalBytesRead);
            }
            catch (Exception ex)
            {
                Logger.Flush();
                throw new IOException("Error reading data from the stream", ex)
                {
                    Data = { { "buffer", ResizeByteArray(buffer, totalBytesRead) } }
                };

            }


        }

        /// <summary>
        /// True when the last byte of the data so far is LF.
        /// </summary>
        private static bool IsMessageFull(byte[] message, int dataLength)
        {
            // The caller checks Read first, so dataLength is at least 1 and the index is valid.
            if (message[dataLength - 1] != LF)
            {
                Logger.Verbose("this is not end!");
                return false;
            }
            Logger.Verbose("End is found");
            return true;
        }

        /// <summary>
        /// Returns the same array when the length already matches and an empty one for 0. Otherwise
        /// it returns a copy cut to length, zero-padded when length is greater than the buffer.
        /// </summary>
        private static byte[] ResizeByteArray(byte[] buffer, int length)
        {
            if (buffer.Length == length)
            {
                return buffer;
            }
            if (length == 0)
            {
                return new byte[] { };
            }
            var resized = new byte[length];
            Buffer.BlockCopy(buffer, 0, resized, 0, length > buffer.Length ? buffer.Length : length);
            return resized;
        }
    }
}
