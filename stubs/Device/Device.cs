// Stand-in for the device: it plays the device's end of the serial line on a Linux
// pseudo-terminal, answering the programmer's and the bootloader's commands and keeping what they
// send as it arrives. It decrypts nothing and unlocks nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace CalnoRen.Stubs
{
    /// <summary>
    /// The device's end of a pseudo-terminal pair. Every reply is the command's first character,
    /// then the reply text, then '\n'; an empty line gets a bare "\n".
    /// </summary>
    public class Device
    {
        const int O_RDWR = 0x2;
        const int O_NOCTTY = 0x100;
        const int TCSANOW = 0;

        [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] static extern int unlockpt(int fd);
        [DllImport("libc", SetLastError = true)] static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)] static extern int open(string path, int flags);
        [DllImport("libc", SetLastError = true)] static extern nint read(int fd, byte[] buffer, nint count);
        [DllImport("libc", SetLastError = true)] static extern nint write(int fd, byte[] buffer, nint count);
        [DllImport("libc", SetLastError = true)] static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] static extern void cfmakeraw(byte[] termios);
        [DllImport("libc", SetLastError = true)] static extern int tcsetattr(int fd, int action, byte[] termios);

        readonly int _master;
        readonly string _uuid;
        readonly string _imageFile;
        readonly List<byte> _image = new List<byte>();

        /// <summary>The slave's path, the port name to give the programmer.</summary>
        public string PortName { get; }

        /// <summary>The settings word last written with "S01".</summary>
        public uint Settings { get; private set; }

        /// <summary>The licence bytes last sent with "S04", as they arrived.</summary>
        public byte[] Licence { get; private set; }

        public Device(string uuid, string imageFile)
        {
            _uuid = uuid;
            _imageFile = imageFile;
            _master = posix_openpt(O_RDWR | O_NOCTTY);
            if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0)
                throw new IOException("Could not open a pseudo-terminal, errno " + Marshal.GetLastWin32Error());
            PortName = Marshal.PtrToStringAnsi(ptsname(_master));

            // The slave stays open here so that the line stays up between runs of the programmer,
            // and raw, so that nothing is echoed or translated.
            int slave = open(PortName, O_RDWR | O_NOCTTY);
            var termios = new byte[256];
            if (slave < 0 || tcgetattr(slave, termios) != 0)
                throw new IOException("Could not open " + PortName + ", errno " + Marshal.GetLastWin32Error());
            cfmakeraw(termios);
            tcsetattr(slave, TCSANOW, termios);
        }

        public static void Main(string[] args)
        {
            var device = new Device(args[0], args[1]);
            Console.WriteLine(device.PortName);
            device.Serve();
        }

        /// <summary>Reads the programmer's lines and answers each one, until the process ends.</summary>
        public void Serve()
        {
            var line = new StringBuilder();
            var buffer = new byte[4096];
            while (true)
            {
                nint count = read(_master, buffer, buffer.Length);
                if (count < 0)
                    throw new IOException("Read failed, errno " + Marshal.GetLastWin32Error());
                for (int i = 0; i < count; i++)
                {
                    if (buffer[i] != '\n')
                    {
                        line.Append((char)buffer[i]);
                        continue;
                    }
                    byte[] reply = Encoding.ASCII.GetBytes(Answer(line.ToString()));
                    write(_master, reply, reply.Length);
                    line.Clear();
                }
            }
        }

        string Answer(string cmd)
        {
            if (cmd.Length == 0)
                return "\n";
            try
            {
                if (cmd == "G05")
                {
                    Console.WriteLine("UUID sent: " + _uuid);
                    return "G" + _uuid + "\n";
                }
                if (cmd.StartsWith("S01") && cmd.Length == 11)
                {
                    Settings = Convert.ToUInt32(cmd.Substring(3), 16);
                    Console.WriteLine("Settings word: " + Settings.ToString("X8"));
                    return "S\n";
                }
                if (cmd.StartsWith("S04"))
                {
                    Licence = Convert.FromHexString(cmd.Substring(3));
                    Console.WriteLine("Licence: " + Licence.Length + " bytes");
                    return "S\n";
                }
                if (cmd == "t")
                    return "tespbl stand-in\n";
                if (cmd == "startfw")
                {
                    _image.Clear();
                    return "s\n";
                }
                // "data", the length in 2 hex digits, the payload, the checksum in 4 hex digits.
                if (cmd.StartsWith("data") && cmd.Length >= 10)
                {
                    byte[] payload = Convert.FromHexString(cmd.Substring(6, cmd.Length - 10));
                    if (payload.Length == Convert.ToByte(cmd.Substring(4, 2), 16)
                        && Fletcher16(payload) == Convert.ToUInt16(cmd.Substring(cmd.Length - 4), 16))
                    {
                        _image.AddRange(payload);
                        return "d\n";
                    }
                }
                if (cmd == "endfw")
                    return "e\n";
                if (cmd == "boot")
                {
                    File.WriteAllBytes(_imageFile, _image.ToArray());
                    Console.WriteLine("Image: " + _image.Count + " bytes");
                    return "b\n";
                }
            }
            catch (FormatException)
            {
            }
            return cmd[0] + "!\n";
        }

        /// <summary>Fletcher-16, both sums mod 255, sum2 in the high byte and sum1 in the low.</summary>
        static ushort Fletcher16(byte[] data)
        {
            int sum1 = 0;
            int sum2 = 0;
            foreach (byte b in data)
            {
                sum1 = (sum1 + b) % 255;
                sum2 = (sum2 + sum1) % 255;
            }
            return (ushort)((sum2 << 8) | sum1);
        }
    }
}
