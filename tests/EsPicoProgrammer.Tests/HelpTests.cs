/*
 * Calls EsPicoProgrammer.Main in the test process with Console.Out swapped for a StringWriter, and
 * checks the returned exit code and the captured text for the help listing and the two argument
 * errors.
 */
using System;
using System.IO;
using Xunit;

namespace CalnoRen.Tests
{
    /// <summary>
    /// The help job and the command checks in front of every other job, through Main as the
    /// program is started.
    /// </summary>
    public class HelpTests
    {
        static (int exitCode, string output) Run(params string[] args)
        {
            TextWriter original = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                return (EsPicoProgrammer.Main(args), output.ToString());
            }
            finally
            {
                // Restored in finally, so a throwing Main does not leave later tests writing into
                // this test's buffer.
                Console.SetOut(original);
            }
        }

        [Theory]
        [InlineData()]
        [InlineData("-help")]
        public void HelpPrintsTheCommandList(params string[] args)
        {
            var (exitCode, output) = Run(args);

            Assert.Equal(0, exitCode);
            foreach (string command in new[] { "-help", "-upload_fw", "-get_uuid", "-lic_upload", "-config" })
                Assert.Contains(command + ":", output);
        }

        [Fact]
        public void UnknownCommandFails()
        {
            var (exitCode, output) = Run("-flash");

            Assert.Equal(1, exitCode);
            Assert.Contains("Error: Exception thrown: Unknown command", output);
        }

        [Fact]
        public void TooFewArgumentsFail()
        {
            // The -get_uuid command is given without its port.
            var (exitCode, output) = Run("-get_uuid");

            Assert.Equal(1, exitCode);
            Assert.Contains("Error: Exception thrown: Invalid number of arguments", output);
        }
    }
}
