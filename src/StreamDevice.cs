/*
 * Wraps a byte stream as a line-based ASCII command channel. SendCmd writes a command plus a
 * newline and skips the device's echo of the command's first character. It then returns what
 * follows, up to and including the next newline, or null if the timeout passes first.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Text;

namespace CalnoRen
{
    public class StreamDevice : IDisposable
    {
        Stream _deviceStream;
        StreamWriter _deviceWriter;
        StreamReader _deviceReader;
        int _timeoutMS;

        internal StreamDevice(Stream deviceStream, int timeoutMS = 2000)
        {
            _deviceStream = deviceStream;
            deviceStream.ReadTimeout = timeoutMS;
            _timeoutMS = timeoutMS;
            // Writer and reader both leave the stream open, so Dispose closes it separately;
            // AutoFlush sends each command at once.
            _deviceWriter = new StreamWriter(deviceStream, Encoding.ASCII, 4096, true) { AutoFlush = true };
            _deviceReader = new StreamReader(deviceStream, Encoding.ASCII, false, 4096, true);
        }

        public static string ToHex(byte[] data, int startIndex, int length)
        {
            StringBuilder sb = new StringBuilder(length * 2);
            for (int i = startIndex; i < startIndex + length; i++)
                sb.Append(data[i].ToString("X2"));
            return sb.ToString();
        }

        /// <summary>
        /// Reading up to the echoed first character also discards any input that arrived before it.
        /// </summary>
        public string SendCmd(string cmd)
        {
            _deviceWriter.Write(cmd + '\n');

            //Wait for command echo
            if (cmd.Length > 0)
                WaitForString(cmd[0].ToString());

            //Wait for response, returns full response including \n
            return WaitForString("\n");
        }

        public string WaitForString(string waitStr)
        {
            // The deadline covers the whole wait, not each character.
            DateTime timeout = DateTime.Now + TimeSpan.FromMilliseconds(_timeoutMS);
            string readStr = "";
            do
            {
                int readByte = _deviceReader.Read();
                // End of stream (-1) and NUL characters are not added to the collected text.
                if (readByte > 0)
                {
                    readStr += (char)readByte;
                    if (readStr.EndsWith(waitStr))
                        return readStr;
                }
            } while (DateTime.Now < timeout);

            return null;
        }

        public void Dispose()
        {
            _deviceWriter?.Dispose();
            _deviceReader?.Dispose();
            _deviceStream?.Dispose();
            // The fields are nulled after disposal, so a second call does nothing.
            _deviceWriter = null;
            _deviceReader = null;
            _deviceStream = null;
        }
    }
}
