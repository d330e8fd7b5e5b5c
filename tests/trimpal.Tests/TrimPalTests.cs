using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace trimpal.Tests
{
    /// <summary>
    /// Every test that runs Main or touches the files next to trimpal.exe lives in this class, so
    /// that xunit runs them one at a time.
    /// </summary>
    public class TrimPalTests
    {
        static string RunMain(params string[] args)
        {
            var output = new StringWriter();
            var oldOut = Console.Out;
            Console.SetOut(output);
            try
            {
                typeof(TrimPal).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(oldOut);
            }
            return output.ToString();
        }

        [Fact]
        public void NoArgumentPrintsUsage()
        {
            var output = RunMain();
            Assert.Contains("Error: No input file supplied.", output);
            Assert.Contains("Usage: trimpal myrteklog.csv", output);
        }
    }
}
