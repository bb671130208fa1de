/*
 * Command-line entry point that picks one operation from the first argument, opens the given
 * serial port for it and exchanges text commands through StreamDevice. Firmware goes through
 * PSBootloaderEnc, while licence, settings and identifier requests are single commands sent
 * directly. Any exception is reported on the console and turns into exit code 1.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;


namespace CalnoRen
{
    public static class EsPicoProgrammer
    {
        const string HELP_TXT = "EmStat Pico programmer. Used to program firmware, settings or licences.\r\n" +
                          "Commands:\r\n" +
                          "-help: Display help\r\n" +
                          "   No Parameters\r\n" +
                          "-upload_fw: Upload an encrypted file\r\n" +
                          "   Par1: Input file path\r\n" +
                          "   Par2: COM port to upload to\r\n" +
                          "-get_uuid: Fetch UUID from device\r\n" +
                          "   Par1: COM port\r\n" +
                          "-lic_upload: Upload a licence file\r\n" +
                          "   Par1: Licence file path\r\n" +
                          "   Par2: COM port to upload to\r\n" +
                          "-config: Program settings stored in flash\r\n" +
                          "   Par1: Settings bits\r\n" +
                          "   Par2: COM port to upload to\r\n";

        /// <summary>
        /// The exit code is 0 on success and 1 on any failure, including missing or unknown
        /// arguments; with no arguments the help text is shown.
        /// </summary>
        public static int Main(string[] args)
        {
            try
            {
                string command = (args.Length == 0) ? "-help" : args[0];
                switch (command)
                {
                    case "-help":
                        Console.WriteLine(HELP_TXT);
                        break;
                    case "-upload_fw":
                        if (args.Length < 3)
                            throw new ArgumentException("Invalid number of arguments, use -help command for more info");
                        Console.WriteLine("Uploading FW");
                        UploadFirmware(args[1], args[2]);
                        Console.WriteLine("Uploading FW successful");
                        break;
                    case "-get_uuid":
                        if (args.Length < 2)
                            throw new ArgumentException("Invalid number of arguments, use -help command for more info");
                        Console.WriteLine("Fetching UUID");
                        GetUUID(args[1]);
                        Console.WriteLine("Fetching UUID successful");
                        break;
                    case "-lic_upload":
                        if (args.Length < 3)
                            throw new ArgumentException("Invalid number of arguments, use -help command for more info");
                        Console.WriteLine("Uploading licence");
                        UploadLicence(args[1], args[2]);
                        // After the licence, settings are written as 0, through a second, separate
                        // opening of the same port.
                        UploadConfig(0, args[2]);
                        Console.WriteLine("Uploading licence successful");
                        break;
                    case "-config":
                        if (args.Length < 3)
                            throw new ArgumentException("Invalid number of arguments, use -help command for more info");
                        Console.WriteLine("Uploading licence");
                        // Convert.ToUInt32 reads the settings as a decimal number; text that is
                        // not a number or does not fit in 32 bits throws and ends in exit code 1.
                        UploadConfig(Convert.ToUInt32(args[1]), args[2]);
                        Console.WriteLine("Uploading licence successful");
                        break;
                    default:
                        throw new ArgumentException("Unknown command");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: Exception thrown: " + ex.Message);
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Opens the port at 230400 baud, 8 data bits, no parity and one stop bit with DTR raised,
        /// and wraps its base stream with a 2000 ms reply timeout. The caller owns the returned
        /// device; disposing it closes the stream.
        /// </summary>
        private static StreamDevice OpenSerial(string comPort)
        {
            var sp = new SerialPort(comPort, 230400, Parity.None, 8, StopBits.One)
            {
                ReadBufferSize = 4096,
                DtrEnable = true
            };
            sp.Open();
            return new StreamDevice(sp.BaseStream, 2000);
        }

        public static void UploadFirmware(string inFilename, string comPort)
        {
            // Init runs before the file is read, so a device that does not answer fails the
            // command before the file is opened.
            using (StreamDevice sd = OpenSerial(comPort))
            {
                PSBootloaderEnc bootloader = new PSBootloaderEnc(sd);
                bootloader.Init();

                // The file bytes are passed on unchanged; only hex encoding happens on the way to
                // the device.
                byte[] encryptedFile = File.ReadAllBytes(inFilename);
                bootloader.UploadFile(encryptedFile);
            }
        }
        
        private static void UploadConfig(uint cfg, string comPort)
        {
            using (StreamDevice sd = OpenSerial(comPort))
            {
                // The value is sent as four bytes, most significant first: on a little-endian
                // machine GetBytes(1) yields 01 00 00 00, reversed to 00 00 00 01, so the command
                // is "S0100000001".
                string resp = sd.SendCmd("S01" + ToHex(BitConverter.GetBytes(cfg).Reverse().ToArray()));
                if (resp != "\n")
                    throw new IOException("Unexpected answer");
            }
        }

        private static void UploadLicence(string inFilename, string comPort)
        {
            using (StreamDevice sd = OpenSerial(comPort))
            {
                byte[] encryptedFile = File.ReadAllBytes(inFilename);

                // The whole licence file goes in one command after the "S04" prefix, as two hex
                // characters per byte.
                string resp = sd.SendCmd("S04" + ToHex(encryptedFile));
                if (resp != "\n")
                    throw new IOException("Unexpected answer");
            }
        }

        private static void GetUUID(string comPort)
        {
            using (StreamDevice sd = OpenSerial(comPort))
            {
                var resp = sd.SendCmd("G05");
                // SendCmd returns the reply with its trailing newline, which is stripped before
                // printing.
                Console.WriteLine(resp.TrimEnd('\n'));
            }
        }

        private static string ToHex(byte[] data)
        {
            StringBuilder sb = new StringBuilder(data.Length * 2);
            foreach (byte b in data)
                sb.Append(b.ToString("X2"));
            return sb.ToString();
        }

        private static byte[] FromHex(string str)
        {
            // Parses pairs of hex digits into bytes; an odd final character is ignored, so "0A1"
            // gives the single byte 0x0A.
            return Enumerable.Range(0, str.Length / 2).Select(x => Convert.ToByte(str.Substring(x * 2, 2), 16)).ToArray();
        }
    }
}
