/*
 * Drives a firmware upload over a StreamDevice text channel. Init must succeed first: it checks
 * that the reply to the version command starts with "espbl". UploadFile then sends a start
 * command, the file as checksummed hex blocks with retries, an end command and a boot command.
 * After the version check, each step requires a reply of exactly "\n", or it throws IOException.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;

namespace CalnoRen
{
    class PSBootloaderEnc
    {
        /// <summary>
        /// Bytes per data block; the last block holds the remainder, so a 300-byte file goes as
        /// 128, 128 and 44 bytes.
        /// </summary>
        const int BLOCK_SIZE = 128;

        StreamDevice _device;
        /// <summary>
        /// Set only by a successful Init; UploadFile refuses to run until then.
        /// </summary>
        bool _inited;

        enum Command : int
        {
            CMD_VERSION = 't',
            CMD_RESET = 'b',
            CMD_UPLOAD_FW_START = 's',
            CMD_UPLOAD_FW_DATA = 'd',
            CMD_UPLOAD_FW_END = 'e'
        }

        internal PSBootloaderEnc(StreamDevice streamDevice)
        {
            _device = streamDevice;
        }

        internal void Init()
        {
            // An empty command waits for no echo and reads through the next newline, discarding
            // leftover input before the version query.
            _device.SendCmd("");        //Clear buffer
            string resp = _device.SendCmd(((char)Command.CMD_VERSION).ToString());
            if (!resp.StartsWith("espbl"))
                throw new IOException("Could not communicate with device");
            _inited = true;
        }

        /// <summary>
        /// Both sums are reduced modulo 255 after each byte; for bytes 01 02, sum1 goes 1 then 3
        /// and sum2 goes 1 then 4, giving 0x0403.
        /// </summary>
        private UInt16 Fletcher16(byte[] data, int startIndex, int count)
        {
            UInt16 sum1 = 0;
            UInt16 sum2 = 0;

            for (int i = startIndex; i < startIndex + count; i++)
            {
                sum1 = (ushort)((sum1 + data[i]) % 255);
                sum2 = (ushort)((sum2 + sum1) % 255);
            }
            return (ushort)((sum2 << 8) | sum1);
        }
        
        internal void UploadFile(byte[] fwFile)
        {
            if (!_inited)
                throw new InvalidOperationException("Not initialized");

            string resp = _device.SendCmd("startfw");
            if (resp != "\n")
                throw new IOException("Unexpected response from \"startfw\": " + resp);

            for (int pos = 0; pos < fwFile.Length; pos += BLOCK_SIZE)
            {
                // Each block gets five attempts; success sets tries to 0 to leave the loop, and
                // the fifth failure rethrows, which aborts the whole upload.
                for (int tries = 5; tries > 0;)
                {
                    try
                    {
                        //Data
                        byte blockLen = (byte)((BLOCK_SIZE + pos > fwFile.Length) ? fwFile.Length - pos : BLOCK_SIZE);
                        ushort checksum = Fletcher16(fwFile, pos, blockLen);

                        // The frame is "data", two hex digits of length, the block as hex, then
                        // four hex digits of checksum; a full block is 4+2+256+4 characters.
                        string datastr = "data" + blockLen.ToString("X2") + StreamDevice.ToHex(fwFile, pos, blockLen) + checksum.ToString("X4");
                        resp = _device.SendCmd(datastr);

                        if (resp != "\n")
                            throw new IOException("Unexpected response from \"data\": " + resp);

                        tries = 0;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Failed to write block {pos}, tries left: {tries - 1}, exception: {ex.Message}");
                        if (--tries == 0)
                            throw ex;

                        continue;
                    }
                }
            }

            resp = _device.SendCmd("endfw");
            if (resp != "\n")
                throw new IOException("Unexpected response from \"endfw\": " + resp);

            resp = _device.SendCmd("boot");
            if (resp != "\n")
                throw new IOException("Unexpected response from \"boot\": " + resp);
        }
    }
}
