/*
 * Runs Host4 in a pseudo-terminal, and each test gets a new data folder through XDG_DATA_HOME.
 * Round drives one ping and returns the reply text. The test then checks that a committed round
 * leaves that reply in the queue and that an aborted round leaves nothing.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    public class Host4Tests
    {
        static HostProcess StartHost4()
        {
            var data = Path.Combine(Path.GetTempPath(), "host4-" + Guid.NewGuid().ToString("N"));
            var host = new HostProcess("Host4.exe", true, "XDG_DATA_HOME=" + data);
            host.WaitFor("Creating a transactional private queue 'test'");
            host.WaitFor("press any key to continue");
            return host;
        }

        static string Round(HostProcess host, int loop, string key)
        {
            host.Press();
            // The PING_2 line must report an active transaction.
            Assert.Contains("tx=Active", host.WaitFor("PING_2 Service: " + loop + " ***")[0]);
            var reply = host.WaitFor("[" + loop + ", gaga]: [")[0];
            // Abort prompts pile up in the output, so round n waits for n+1 of them.
            host.WaitFor("Press 'a' to abort", loop + 1);
            host.Press(key);
            // Returns the text between the first ": " and the last ", tid=", for example "[0,
            // gaga]: [x], tid=7" gives "[x]".
            return reply.Substring(reply.IndexOf(": ") + 2, reply.LastIndexOf(", tid=") - reply.IndexOf(": ") - 2);
        }

        [Fact]
        public void CommittedPing2LeavesItsReplyInTheQueue()
        {
            using (var host = StartHost4())
            {
                var reply = Round(host, 0, "x");
                Assert.Contains("Queue: Label[0], Body[" + reply + "]", host.WaitFor("Queue: Label[")[0]);
            }
        }

        [Fact]
        public void AbortedPing2LeavesNothingInTheQueue()
        {
            using (var host = StartHost4())
            {
                Round(host, 0, "a");
                host.WaitFor("M A N U A L Y  A B O R T E D");
                // A second continue prompt shows that the host is ready for round 1.
                host.WaitFor("press any key to continue", 2);
                Round(host, 1, "x");
                host.WaitFor("Queue: Label[1]");
                Assert.False(host.Lines.Any(l => l.Contains("Queue: Label[0]")));
            }
        }
    }
}
