/*
 * Tests the demo program in two ways. Two tests run it as a separate dotnet process, whose output
 * lines arrive through output events into a blocking queue. The third test calls its entry point
 * on a thread, with Console swapped for a writer that queues each line and a reader that blocks
 * until signalled. ReadUntil drains either queue until an expected line arrives or Wait runs out.
 * The in-process test sends frames only after the startup output has appeared.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace EMUC_Sample.Tests
{
    /// <summary>
    /// Runs the program against the stand-in device (stubs/lib_emuc.c), which test.runsettings
    /// puts on port 3 for the test host and the programs it starts.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// One budget for a whole ReadUntil call, not for each line; it also bounds the final Join.
        /// </summary>
        static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Both tests that wait for this line treat it as the end of the startup output.
        /// </summary>
        const string DemoData = "Data: FF FE FD FC FB FA F9 F8";

        [Fact]
        public void Device_on_port_3_shows_versions_and_the_demo_frame_then_Enter_ends_the_program()
        {
            var lines = new BlockingCollection<string>();
            using (Process program = Start(true, lines))
            {
                List<string> read = ReadUntil(lines, DemoData);

                // read runs from the first line through the data line, so its indices follow the
                // fixed startup order: banner, two version lines, a count line, then the demo ID.
                Assert.Equal(new[] { "EMUC C# Demo", "FW: STUB FW 1.0", "API: STUB API 1.0" }, read.GetRange(0, 3));
                Assert.StartsWith("count:", read[3]);
                Assert.Equal("ID: FFFFFFFF", read[4]);

                // An empty stdin line acts as Enter; the process is killed before the assertion if
                // it has not ended within five seconds.
                program.StandardInput.WriteLine();
                bool ended = program.WaitForExit(5000);
                if (!ended)
                    program.Kill();
                Assert.True(ended, "the program did not end after Enter");
            }
        }

        [Fact]
        public void No_device_says_none_was_found()
        {
            var lines = new BlockingCollection<string>();
            using (Process program = Start(false, lines))
            {
                Assert.Equal(new[] { "EMUC C# Demo", "Can not find any EMUC device !" },
                    ReadUntil(lines, "Can not find any EMUC device !"));
                // Enter is sent so the program can finish; whether it exits is not checked.
                program.StandardInput.WriteLine();
            }
        }

        [Fact]
        public void Standard_and_extended_frames_from_another_caller_are_printed_with_their_ids()
        {
            var output = new LineWriter();
            var enter = new EnterKey();
            // Console redirection is process-wide, so Main on the new thread prints into output
            // and reads from enter.
            Console.SetOut(output);
            Console.SetIn(enter);
            // Invoking the entry point with an empty string array runs Main as if started without
            // arguments.
            var main = new Thread(() => typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] }));
            main.Start();
            ReadUntil(output.Lines, DemoData);

            // Reusing the program's own com_port sends the frame through the port it opened; dlc 2
            // limits the printed data to "12 34".
            var frame = new Program.DATA_INFO
            {
                com_port = Program.data_send.com_port,
                channel = 1,
                mod = 0,
                dlc = 2,
                id = new byte[] { 0x00, 0x00, 0x01, 0x23 },
                data = new byte[] { 0x12, 0x34, 0, 0, 0, 0, 0, 0 }
            };
            Assert.Equal(0, Program.EMUCSend(ref frame));
            ReadUntil(output.Lines, "ID: 0123");
            // With null, ReadUntil takes exactly the next line, so the data line must directly
            // follow the ID.
            Assert.Equal("Data: 12 34", ReadUntil(output.Lines, null)[0]);

            // With mod 1 the full four id bytes are expected as eight hex digits, while mod 0 gave
            // "0123".
            frame.mod = 1;
            frame.id = new byte[] { 0x01, 0x02, 0x03, 0x04 };
            Assert.Equal(0, Program.EMUCSend(ref frame));
            ReadUntil(output.Lines, "ID: 01020304");

            // This releases EnterKey.ReadLine so Main can return.
            enter.Pressed.Set();
            Assert.True(main.Join(Wait));
        }

        /// <summary>
        /// Starts the built program as its own process, with the device or without it.
        /// </summary>
        static Process Start(bool device, BlockingCollection<string> lines)
        {
            var start = new ProcessStartInfo("dotnet", typeof(Program).Assembly.Location)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            // Only the child's environment loses EMUC_PORT; the test host keeps it.
            if (!device)
                start.Environment.Remove("EMUC_PORT");

            Process program = Process.Start(start);
            // A null Data value marks the end of the stream and is dropped.
            program.OutputDataReceived += (sender, e) => { if (e.Data != null) lines.Add(e.Data); };
            program.BeginOutputReadLine();
            return program;
        }

        /// <summary>
        /// Returns the lines printed up to and with the first that equals last (with null, the
        /// next line alone), failing when that takes longer than Wait.
        /// </summary>
        static List<string> ReadUntil(BlockingCollection<string> lines, string last)
        {
            var read = new List<string>();
            var clock = Stopwatch.StartNew();
            do
            {
                // Clamped at zero so TryTake never gets a negative timeout; after 10.2 s, left is
                // zero and only an already queued line succeeds.
                TimeSpan left = Wait > clock.Elapsed ? Wait - clock.Elapsed : TimeSpan.Zero;
                Assert.True(lines.TryTake(out string line, left),
                    "no \"" + last + "\" after: " + string.Join(" | ", read));
                read.Add(line);
            } while (last != null && read[read.Count - 1] != last);
            return read;
        }

        class LineWriter : TextWriter
        {
            public readonly BlockingCollection<string> Lines = new BlockingCollection<string>();
            public override Encoding Encoding => Encoding.UTF8;
            /// <summary>
            /// Each WriteLine(string) call becomes one queued line.
            /// </summary>
            public override void WriteLine(string value) => Lines.Add(value);
        }

        class EnterKey : TextReader
        {
            public readonly ManualResetEventSlim Pressed = new ManualResetEventSlim();
            public override string ReadLine()
            {
                // Once Pressed is set, this and every later call return an empty line at once.
                Pressed.Wait();
                return "";
            }
        }
    }
}
