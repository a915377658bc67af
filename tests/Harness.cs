using System;
using System.IO;
using Xunit;

// One engine per process: the tests share the booted game and run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MultiTeam.Tests
{
    public static class Harness
    {
        /// <summary>Runs the action and returns what it wrote to the log (standard output).</summary>
        public static string CaptureLog(Action action)
        {
            TextWriter original = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(original);
            }
            return writer.ToString();
        }
    }
}
