/*
 * Runs Host2 for two rounds, each started by a key press, and checks that the lines of each round
 * report the states -1, 0 and 1 in that order.
 */
using System.Linq;
using Xunit;

namespace Tests
{
    public class Host2Tests
    {
        [Fact]
        public void EachRoundOpensANewSessionWhoseCounterRestarts()
        {
            using (var host = new HostProcess("Host2.exe"))
            {
                host.WaitFor("press any key to continue");
                for (int round = 0; round < 2; round++)
                {
                    host.Press();
                    host.WaitFor("PING_3 Service: " + round + ",");
                    host.WaitFor("[" + round + ", gaga]: DONE");
                    // The state is the text after the second '=' up to the next space; the round
                    // number in the filter keeps out lines from the other round.
                    var states = host.Lines.Where(l => l.Contains("Service: " + round + ",")).Select(l => l.Split('=')[2].Split(' ')[0]);
                    Assert.Equal(new[] { "-1", "0", "1" }, states);
                }
            }
        }
    }
}
