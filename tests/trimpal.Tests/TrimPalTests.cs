/*
 * Tests the trimpal program by calling its private Main through reflection and capturing console
 * output, and by calling ReadSettings, ReadDataLog and ReadTargetMap directly. Each test gets its
 * own temporary working folder for the log and adjustment files. settings.xml and targetmap.tsv
 * sit in the shared program folder instead. The constructor resets those two files first, so every
 * test starts from default settings and the same 2-row by 3-column target map.
 */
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
        const string Header = "Time,AFC Boost Index,AFC RPM Index,AFR\n";
        const string TargetMap = "14.5\t14\t13.5\n12\t12.5\t13\n";
        /// <summary>
        /// The folder that holds settings.xml and targetmap.tsv, as opposed to the working folder
        /// used for drive.csv and adjustmentmap.tsv.
        /// </summary>
        static readonly string ProgramFolder = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// xunit builds a new instance per test, so every test gets a fresh, empty folder.
        /// </summary>
        readonly string workFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public TrimPalTests()
        {
            Directory.CreateDirectory(workFolder);
            // Relative names such as drive.csv and adjustmentmap.tsv resolve here, which keeps
            // each test's output apart from the others.
            Environment.CurrentDirectory = workFolder;
            File.Delete(Path.Combine(ProgramFolder, "settings.xml"));
            File.WriteAllText(Path.Combine(ProgramFolder, "targetmap.tsv"), TargetMap);
        }

        static string RunMain(params string[] args)
        {
            var output = new StringWriter();
            var oldOut = Console.Out;
            Console.SetOut(output);
            try
            {
                // Main is non-public, and the array is wrapped in object[] so that it is passed as
                // the single string[] parameter.
                typeof(TrimPal).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, new object[] { args });
            }
            finally
            {
                // Restored in finally so that a throwing Main does not leave later tests writing
                // to the StringWriter.
                Console.SetOut(oldOut);
            }
            // Line endings become "\n" so the assertions can use plain "\n" literals whatever the
            // platform.
            return output.ToString().Replace("\r\n", "\n");
        }

        string Analyse(string log)
        {
            // The log's first line is the drive name; the column header comes second.
            File.WriteAllText("drive.csv", "my drive\n" + log);
            return RunMain("drive.csv");
        }

        [Fact]
        public void NoArgumentPrintsUsage()
        {
            var output = RunMain();
            Assert.Contains("Error: No input file supplied.", output);
            Assert.Contains("Usage: trimpal myrteklog.csv", output);
        }

        [Fact]
        public void AnalysesALog()
        {
            // Two readings, 14.0 and 15.0, fall in cell (boost 0, rpm 0) and average 14.5; the
            // single reading 12.0 falls in (boost 1, rpm 2).
            var output = Analyse(Header + "0:00.10,0,0,14.0\n0:00.20,0,0,15.0\n0:00.30,1,2,12.0\n");
            Assert.Contains("Target AFR Map\n14.5  14    13.5  \n12    12.5  13    \n", output);
            // The assertions show the boost-1 cell printed in the top row.
            Assert.Contains("Logged Average AFRs\n.     .     12    \n14.5  .     .     \n", output);
            Assert.Contains("Number of Logged Data Points\n.     .     1     \n2     .     .     \n", output);
            Assert.Contains("(Small values mean reliable data)\n.     .     0     \n0.5   .     .     \n", output);
            // The difference is logged minus target: 12 − 13.5 = −1.5 and 14.5 − 12 = 2.5.
            Assert.Contains("target AFRs)\n.     .     -1.5  \n2.5   .     .     \n", output);
            // Each adjustment is Gain (default 10) times the difference: −1.5 → −15 and 2.5 → 25.
            Assert.Contains("by these amounts)\n.     .     -15   \n25    .     .     \n", output);
            Assert.Contains("Wrote to clipboard.", output);
            // Blank cells are written as a space and positive values carry "+"; the file ends with
            // a newline but the clipboard text does not.
            var grid = " \t \t-15" + Environment.NewLine + "+25\t \t ";
            Assert.Equal(grid + Environment.NewLine, File.ReadAllText("adjustmentmap.tsv"));
            Assert.Equal(grid, System.Windows.Forms.Clipboard.GetText());
        }

        [Fact]
        public void HonoursEditedSettings()
        {
            var settings = new TrimPalSettings { BoostColumnName = "Boost", RPMColumnName = "RPM", AFRColumnName = "Lambda", Gain = 5, RoundTheResults = false };
            using (var writer = new StreamWriter(Path.Combine(ProgramFolder, "settings.xml")))
            {
                new System.Xml.Serialization.XmlSerializer(typeof(TrimPalSettings)).Serialize(writer, settings);
            }
            Analyse("Time,Boost,RPM,Lambda\n0:00.10,1,0,14.8\n");
            // 14.8 − 14.5 = 0.3, times Gain 5 gives 1.5, which stays unrounded because
            // RoundTheResults is false.
            Assert.StartsWith("+1.5\t \t ", File.ReadAllText("adjustmentmap.tsv"));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("not xml")]
        public void MissingOrUnreadableSettingsAreReplacedByTheDefaults(string contents)
        {
            var settingsPath = Path.Combine(ProgramFolder, "settings.xml");
            // A null case leaves settings.xml absent, because the constructor deleted it.
            if (contents != null)
            {
                File.WriteAllText(settingsPath, contents);
            }
            Assert.Equal(10.0f, TrimPal.ReadSettings().Gain);
            Assert.Contains("<AFRColumnName>AFR</AFRColumnName>", File.ReadAllText(settingsPath));
        }

        [Theory]
        [InlineData("AFC Boost Index,AFC RPM Index,Lambda", "Error: Unabled to find AFR parameter named \"AFR\" in RTek log.")]
        [InlineData("Boost,AFC RPM Index,AFR", "Error: Unable to find Boost parameter named \"AFC Boost Index\" or RPM")]
        public void ReportsAMissingColumn(string columns, string message)
        {
            var output = Analyse("Time," + columns + "\n0:00.10,0,0,14.0\n");
            Assert.Contains(message, output);
        }

        [Theory]
        [InlineData("2,0", "Error: Logged Boost Index of 2 exceeds bounds")]
        [InlineData("0,3", "Error: Logged RPM Index of 3 exceeds bounds")]
        public void StopsAtAnIndexOutsideTheMap(string indexes, string message)
        {
            var output = Analyse(Header + "0:00.10,0,0,14.0\n0:00.20," + indexes + ",14.0\n");
            Assert.Contains(message, output);
            // No adjustment file is written once an index falls outside the map.
            Assert.False(File.Exists("adjustmentmap.tsv"));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("")]
        [InlineData("0:00.10,0,,14.0\n")]
        public void RejectsAMissingEmptyOrBrokenLog(string rows)
        {
            // A null case never creates drive.csv, so reading a missing file must also return
            // null.
            if (rows != null)
            {
                File.WriteAllText("drive.csv", "my drive\n" + Header + rows);
            }
            Assert.Null(TrimPal.ReadDataLog("drive.csv"));
        }

        [Fact]
        public void ReadsTheTimeAsSeconds()
        {
            File.WriteAllText("drive.csv", "my drive\n" + Header + "1:02.35,0,0,14.0\n");
            var log = TrimPal.ReadDataLog("drive.csv");
            Assert.Equal("my drive", log.name);
            // Time "1:02.35" becomes 62.35 seconds, compared to 3 decimal places; stream 0 holds
            // the time column.
            Assert.Equal(62.35f, log.variableStreams[0].values[0], 3);
        }

        [Theory]
        [InlineData("")]
        [InlineData("14.5\tx\n")]
        public void RejectsAnEmptyOrBrokenTargetMap(string contents)
        {
            File.WriteAllText(Path.Combine(ProgramFolder, "targetmap.tsv"), contents);
            Assert.Null(TrimPal.ReadTargetMap("targetmap.tsv"));
        }
    }
}
