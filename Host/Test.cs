/*
 * Implements the ping contract by writing each received value to the console in cyan, and Ping2
 * also returns a greeting.
 */
using System;
using System.ServiceModel;

using Contract;

namespace Host
{
    /// <summary>
    /// PerSession keeps one instance per client session. Single concurrency runs one call at a time
    /// per instance, and exception details are sent back to clients in faults.
    /// </summary>
    [ServiceBehavior(IncludeExceptionDetailInFaults = true,
                     InstanceContextMode = InstanceContextMode.PerSession,
                     ConcurrencyMode = ConcurrencyMode.Single)]
    public class Test
        : ITest
    {
        public void Ping(int value)
        {
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine("\n*** PING Service: {0} ***\n", value);
            Console.ResetColor();
        }

        public string Ping2(int value)
        {
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine("\n*** PING_2 Service: {0} ***\n", value);
            Console.ResetColor();

            // With value 3, this returns "[<current time>, 3]: Hello World".
            return string.Format("[{0}, {1}]: Hello World",
                                 DateTime.Now, value);
        }
    }
}
