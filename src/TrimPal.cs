/*
 * Reads a comma-separated log, sorts its AFR samples into the cells of a tab-separated target AFR
 * map, and works out per-cell trim adjustments from them. Main loads three inputs in order: the
 * log (ReadDataLog), the settings (ReadSettings) and the target map (ReadTargetMap). It stops if
 * any of them comes back null. It then puts each AFR sample into the cell picked by the logged
 * boost and RPM index columns. From those samples it prints maps of the averages, sample counts,
 * standard deviations, errors and adjustments. The final adjustment grid is copied to the
 * clipboard and also written to a file. Cells with no samples hold NaN all the way through, and
 * every printed or exported map shows them as a placeholder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace trimpal
{
    /// <summary>
    /// Holds one parsed log. It is filled only by ReadDataLog.
    /// </summary>
    public class RTekDataLog
    {
        /// <summary>
        /// The path exactly as passed in, not resolved against the executable folder.
        /// </summary>
        public string fileName;
        /// <summary>
        /// The log's first line, kept as raw text.
        /// </summary>
        public string name;
        /// <summary>
        /// Holds one stream per header column, in header order. Index 0 is always the time column.
        /// </summary>
        public List<LoggedVariableStream> variableStreams;
    }
    public class LoggedVariableStream
    {
        public string variableName;
        /// <summary>
        /// Holds one entry per data row. For stream 0 the entries are seconds converted from the
        /// logged time. For every other stream they are the parsed column value.
        /// </summary>
        public List<float> values;
    }
    /// <summary>
    /// Round-tripped through XmlSerializer to settings.xml. Elements missing from the file keep the
    /// initializer values below, because the serializer runs the default constructor first.
    /// </summary>
    [Serializable]
    public class TrimPalSettings
    {
        /// <summary>
        /// Matched with exact, case-sensitive equality against the unmodified header text, so a
        /// header with extra spaces will not match.
        /// </summary>
        public string BoostColumnName = "AFC Boost Index";
        public string RPMColumnName = "AFC RPM Index";
        public string AFRColumnName = "AFR";
        /// <summary>
        /// The target map is read from the executable folder. The adjustment file is written
        /// relative to the current working directory.
        /// </summary>
        public string TargetAFRMapFileName = "targetmap.tsv";
        public string AdjustmentAFRMapFileName = "adjustmentmap.tsv";
        /// <summary>
        /// Adjustment per unit of AFR error. For example, an error of 0.5 with Gain 10 gives an
        /// adjustment of 5.
        /// </summary>
        public float Gain = 10.0f;
        /// <summary>
        /// When true, adjustments are passed through Math.Round, which by default rounds halves to
        /// even, so 2.5 becomes 2.
        /// </summary>
        public bool RoundTheResults = true;
    }
    class TrimPal
    {
        /// <summary>
        /// The name is resolved through FixPath, so settings always live beside the executable.
        /// </summary>
        const string settingsFileName = "settings.xml";
        /// <summary>
        /// Each printed cell is padded to this many characters. Longer values get no padding.
        /// </summary>
        const int printTabSize = 6;
        public static RTekDataLog ReadDataLog(string inFileName)
        {
            var outDataLog = new RTekDataLog();
            System.IO.StreamReader file = null;
            // Only a warning: parsing goes ahead whatever the extension.
            if (!inFileName.Contains(".csv") && !inFileName.Contains(".CSV"))
            {
                Console.WriteLine("Warning: Input file may not be in CSV format.");
            }
            try
            {
                // Set true only once a data row is reached, so a file with just a title and header
                // yields null.
                bool wasSuccessful = false;
                file = new System.IO.StreamReader(inFileName);
                outDataLog.fileName = inFileName;
                outDataLog.variableStreams = new List<LoggedVariableStream>();
                try
                {
                    outDataLog.name = file.ReadLine();
                    string headerLine = file.ReadLine();
                    // A missing header line makes Split throw on null. The inner catch handles
                    // that and the method returns null.
                    var parameterNames = headerLine.Split(new char[] { ',' });
                    int numVariables = parameterNames.Length;
                    for (int i = 0; i < numVariables; i++)
                    {
                        var p = new LoggedVariableStream();
                        p.variableName = parameterNames[i];
                        p.values = new List<float>();
                        outDataLog.variableStreams.Add(p);
                    }
                    // Every row appends one value to every stream, so all streams end up the same
                    // length. Main relies on this when it indexes the boost and RPM streams by the
                    // AFR count.
                    while (!file.EndOfStream)
                    {
                        wasSuccessful = true;
                        string line = file.ReadLine();
                        // A row with fewer fields than the header throws IndexOutOfRange, and one
                        // bad row discards the whole log.
                        var lineContents = line.Split(new char[] { ',' });
                        for (int i = 0; i < numVariables; i++)
                        {
                            // special case for time
                            if (i == 0)
                            {
                                // The first column must look like minutes:seconds.hundredths. A
                                // value without ':' or '.' throws on the array index.
                                var timeStr = lineContents[i];
                                var timeArr = timeStr.Split(new char[] { ':' });
                                var timeMinStr = timeArr[0];
                                var timeSecAndHundredthSecStr = timeArr[1];
                                var timeSecHundredthSecArr = timeSecAndHundredthSecStr.Split(new char[] { '.' });
                                var timeSecStr = timeSecHundredthSecArr[0];
                                var timeHundredthSecStr = timeSecHundredthSecArr[1];
                                var timeMin = int.Parse(timeMinStr);
                                var timeSec = int.Parse(timeSecStr);
                                var timeHundreds = int.Parse(timeHundredthSecStr);
                                // For example, "1:23.45" becomes 1 × 60 + 23 + 45 × 0.01 = 83.45
                                // seconds.
                                var actualTime = timeMin * 60.0f + timeSec + timeHundreds * 0.01f;
                                outDataLog.variableStreams[i].values.Add(actualTime);
                            }
                            else
                            {
                                // float.Parse uses the current culture, so the decimal separator
                                // in the log must match it.
                                var valueF = float.Parse(lineContents[i]);
                                outDataLog.variableStreams[i].values.Add(valueF);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any parse failure throws away the rows already read.
                    wasSuccessful = false;
                    Console.WriteLine("Error: Parsing error in " + inFileName + ": " + e.ToString());
                }
                // Reached on both success and parse failure. On the open-failure path the outer
                // catch runs instead and no reader exists to close.
                file.Close();
                if (wasSuccessful)
                {
                    return outDataLog;
                }
                else
                {
                    return null;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error: Failed loading file " + inFileName + " : " + e.ToString());
                return null;
            }
        }
        /// <summary>
        /// Anchors a relative name to the executable's folder rather than the working directory. An
        /// absolute inPath is returned unchanged by Path.Combine.
        /// </summary>
        public static string FixPath(string inPath)
        {
            return System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, inPath);
        }
        /// <summary>
        /// Never returns null. A missing or malformed settings.xml is replaced with defaults, and
        /// the result is written back every time.
        /// </summary>
        public static TrimPalSettings ReadSettings()
        {
            var serializer = new System.Xml.Serialization.XmlSerializer(typeof(TrimPalSettings));
            System.IO.StreamReader file = null;
            TrimPalSettings outSettings = null;
            try
            {
                file = new System.IO.StreamReader(FixPath(settingsFileName));
                outSettings = (TrimPalSettings)serializer.Deserialize(file);
                file.Close();
            }
            catch (Exception)
            {
                // The reader is null if the constructor itself threw, for example when the file is
                // missing.
                if (file != null)
                {
                    file.Close();
                }
                // Re-generate the default settings file if we couldn't read it.
                Console.WriteLine("Error: Error reading settings (settings.xml). Regenerating settings file.");
                outSettings = new TrimPalSettings();
            }
            // Rewriting unconditionally fills in any elements the user left out with their
            // defaults. A failed write is ignored and the in-memory settings are still returned.
            try
            {
                System.IO.TextWriter writer = new System.IO.StreamWriter(FixPath(settingsFileName), false);
                serializer.Serialize(writer, outSettings);
                writer.Close();
            }
            catch (Exception) { }
            return outSettings;
        }
        /// <summary>
        /// Reads one map row per line with tab-separated floats, in file order. An empty file, an
        /// unparsable value (an empty field from a trailing or doubled tab, for example) or an open
        /// failure all yield null.
        /// </summary>
        public static List<List<float>> ReadTargetMap(string inFileName)
        {
            var outLists = new List<List<float>>();
            // Becomes true only after at least one number parses, so a file with no lines returns
            // null.
            bool wasSuccessful = false;
            System.IO.StreamReader file = null;
            try
            {
                file = new System.IO.StreamReader(FixPath(inFileName));
                try
                {
                    while (!file.EndOfStream)
                    {
                        string line = file.ReadLine();
                        var lineSplit = line.Split(new char[] { '\t' });
                        var outLine = new List<float>();
                        foreach (var num in lineSplit)
                        {
                            outLine.Add(float.Parse(num));
                            wasSuccessful = true;
                        }
                        outLists.Add(outLine);
                    }
                }
                catch (Exception e)
                {
                    wasSuccessful = false;
                    Console.WriteLine("Error: Parsing error in " + inFileName + ": " + e.ToString());
                }
                file.Close();
            }
            catch (Exception e)
            {
                wasSuccessful = false;
                Console.WriteLine("Error: Error opening " + inFileName + ": " + e.ToString());
            }
            // Partial results are never returned: a parse error mid-file resets the flag to false.
            if (wasSuccessful)
            {
                return outLists;
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// Prints the map with row rows-1 at the top. Main stores row 0 as the last line of the
        /// target file, so the printout has the same vertical layout as that file.
        /// </summary>
        public static void PrintMap(float [,] map, int rows, int cols, string title)
        {
            var output = new StringBuilder();
            for (int row = 0; row < rows; row++)
            {
                for (int col = 0; col < cols; col++)
                {
                    // For example, with 3 rows the printout goes map[2], then map[1], then map[0].
                    var value = map[rows-row-1, col];
                    StringBuilder valueStr = new StringBuilder();
                    // NaN fails every comparison, so empty cells fall through to the "." branch
                    // just like values below -50.
                    if (value >= -50.0f)
                    {
                        valueStr.Append(value.ToString("0.#"));
                    }
                    else
                    {
                        // For no data supplied, use a "."
                        valueStr.Append(".");
                    }
                    output.Append(valueStr.ToString());
                    // Pads to 6 characters. "14.5" gets two spaces, and a value of 6 or more
                    // characters gets none, so columns may drift.
                    var numSpaces = printTabSize - valueStr.Length;
                    for (int i = 0; i < numSpaces; i++)
                    {
                        output.Append(" ");
                    }
                }
                // No newline after the last row, because the WriteLine below ends it.
                if (row < rows - 1)
                {
                    output.Append(Environment.NewLine);
                }
            }
            Console.WriteLine(title);
            Console.WriteLine(output.ToString());
            Console.WriteLine();
        }
        /// <summary>
        /// Windows Forms clipboard access requires a single-threaded apartment thread.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            RTekDataLog dataLog = null;
            TrimPalSettings settings = null;
            List<List<float>> targetAfrMap = null;
            // Exactly one argument, the log path, is accepted. Anything else prints usage.
            if (args.Length == 1)
            {
                dataLog = ReadDataLog(args[0]);
                settings = ReadSettings();
                targetAfrMap = ReadTargetMap(settings.TargetAFRMapFileName);
                // settings can't be null here because ReadSettings always returns an object.
                if (dataLog != null && settings != null && targetAfrMap != null)
                {
                    int mapHeight = targetAfrMap.Count;
                    // Width is taken from the first line of the target file.
                    int mapWidth = targetAfrMap[0].Count;
                    var targetMap = new float[mapHeight, mapWidth];
                    for (int row = 0; row < mapHeight; row++)
                    {
                        for (int col = 0; col < mapWidth; col++)
                        {
                            targetMap[row, col] = targetAfrMap[mapHeight - row - 1][col];
                        }
                    }
                    PrintMap(targetMap, mapHeight, mapWidth, "Target AFR Map");
                    // Holds the raw AFR samples for each boost/RPM cell. Every later map is
                    // computed from these lists.
                    var cellSamples = new List<float>[mapHeight, mapWidth];
                    for (int row = 0; row < mapHeight; row++)
                    {
                        for (int col = 0; col < mapWidth; col++)
                        {
                            cellSamples[row, col] = new List<float>();
                        }
                    }
                    LoggedVariableStream boostVar = null;
                    LoggedVariableStream rpmVar = null;
                    LoggedVariableStream afrVar = null;
                    int numAfrValues = 0;
                    bool foundAfrVariable = false;
                    // If several columns share a matching name, the last one wins because the loop
                    // keeps overwriting.
                    foreach (var v in dataLog.variableStreams)
                    {
                        if (v.variableName == settings.BoostColumnName)
                        {
                            boostVar = v;
                        }
                        if (v.variableName == settings.RPMColumnName)
                        {
                            rpmVar = v;
                        }
                        if (v.variableName == settings.AFRColumnName)
                        {
                            foundAfrVariable = true;
                            afrVar = v;
                            // Streams are equal length, so the AFR count also bounds the boost and
                            // RPM indexing below.
                            numAfrValues = v.values.Count;
                        }
                    }
                    if (!foundAfrVariable)
                    {
                        Console.WriteLine("Error: Unabled to find AFR parameter named \"" + settings.AFRColumnName + "\" in RTek log." + Environment.NewLine);
                        Console.WriteLine("  Check your log or adjust the AFR parameter search name in settings.xml" + Environment.NewLine);
                        Console.WriteLine("Press any key to exit." + Environment.NewLine);
                        Console.ReadKey();
                        return;
                    }
                    if (boostVar == null || rpmVar == null)
                    {
                        Console.WriteLine("Error: Unable to find Boost parameter named \"" + settings.BoostColumnName + "\" or RPM parameter named \"" + settings.RPMColumnName + "\" in RTek log." + Environment.NewLine);
                        Console.WriteLine("  Check your log or adjust the Boost and RPM parameter search names in settings.xml" + Environment.NewLine);
                        Console.WriteLine("Press any key to exit." + Environment.NewLine);
                        Console.ReadKey();
                        return;
                    }
                    // The first out-of-range index aborts the whole run, so no maps past the
                    // target map are printed.
                    for (int i = 0; i < numAfrValues; i++)
                    {
                        // The cast truncates toward zero, so a logged 2.9 selects row 2 and -0.5
                        // becomes 0.
                        var boostIndex = (int)boostVar.values[i];
                        var rpmIndex = (int)rpmVar.values[i];
                        if (boostIndex < 0 || boostIndex >= mapHeight)
                        {
                            Console.WriteLine("Error: Logged Boost Index of " + boostIndex + " exceeds bounds of your Target AFR map." + Environment.NewLine);
                            Console.WriteLine("  You have a " + mapWidth + "x" + mapHeight + " (RPMCells x BoostCells) Target AFR Map, where the indexes" );
                            Console.WriteLine("  start at 0. Please check that your Target Map is the correct size." + Environment.NewLine);
                            Console.WriteLine("Press any key to exit." + Environment.NewLine);
                            Console.ReadKey();
                            return;
                        }
                        if (rpmIndex < 0 || rpmIndex >= mapWidth)
                        {

                            Console.WriteLine("Error: Logged RPM Index of " + rpmIndex + " exceeds bounds of your Target AFR map." + Environment.NewLine);
                            Console.WriteLine("  You have a " + mapWidth + "x" + mapHeight + " (RPMCells x BoostCells) Target AFR Map, where the indexes");
                            Console.WriteLine("  start at 0. Please check that your Target Map is the correct size." + Environment.NewLine);
                            Console.WriteLine("Press any key to exit." + Environment.NewLine);
                            Console.ReadKey();
                            return;
                        }
                        var value = afrVar.values[i];
                        // Boost picks the row and RPM picks the column.
                        cellSamples[boostIndex, rpmIndex].Add(value);
                    }
                    var averagesMap = new float[mapHeight, mapWidth];
                    for (int row = 0; row < mapHeight; row++)
                    {
                        for (int col = 0; col < mapWidth; col++)
                        {
                            if (cellSamples[row, col].Count > 0)
                            {
                                float sum = 0.0f;
                                foreach (var val in cellSamples[row, col])
                                {
                                    // Divides each sample by the count before adding, which gives
                                    // the mean. For samples 14.0 and 15.0 this is 7.0 + 7.5 =
                                    // 14.5.
                                    sum += val / cellSamples[row, col].Count;
                                }
                                averagesMap[row, col] = sum;
                            }
                            else
                            {
                                // NaN marks an empty cell, and the error and adjustment loops test
                                // for it later.
                                averagesMap[row, col] = float.NaN;
                            }
                        }
                    }
                    PrintMap(averagesMap, mapHeight, mapWidth, "Logged Average AFRs");
                    var countsMap = new float[mapHeight, mapWidth];
                    for (int row = 0; row < mapHeight; row++)
                    {
                        for (int col = 0; col < mapWidth; col++)
                        {
                            if (cellSamples[row, col].Count > 0)
                            {
                                countsMap[row, col] = cellSamples[row, col].Count;
                            }
                            else
                            {
                                // Empty cells use NaN instead of 0 so PrintMap shows "." for them.
                                countsMap[row, col] = float.NaN;
                            }
                        }
                    }
                    PrintMap(countsMap, mapHeight, mapWidth, "Number of Logged Data Points");
                    var deviationsMap = new float[mapHeight, mapWidth];
                    for (int row = 0; row < mapHeight; row++)
                    {
                        for (int col = 0; col < mapWidth; col++)
                        {
                            if (cellSamples[row, col].Count > 0)
                            {
                                float average = averagesMap[row, col];
                                // Continuing the example, (14 − 14.5)² + (15 − 14.5)² = 0.5.
                                var squaredDeviationSum = cellSamples[row, col].Select(val => (val - average) * (val - average)).Sum();
                                // Divides by n, not n − 1, so this is the population variance: 0.5
                                // / 2 = 0.25, and the square root is 0.5. A cell with a single
                                // sample always shows 0.
                                var variance = squaredDeviationSum / cellSamples[row, col].Count;
                                // sqrt
                                deviationsMap[row, col] = (float)Math.Sqrt(variance);
                            }
                            else
                            {
                                deviationsMap[row, col] = float.NaN;
                            }
                        }
                    }
                    PrintMap(deviationsMap, mapHeight, mapWidth, "Standard Deviation of Logged AFRs (Small values mean reliable data)");
                    var errorMap = new float[mapHeight, mapWidth];
                    for (int row = 0; row < mapHeight; row++)
                    {
                        for (int col = 0; col < mapWidth; col++)
                        {
                            // A positive error means the logged AFR is above target. An average of
                            // 12.0 against a target of 11.5 gives +0.5.
                            if (!float.IsNaN(averagesMap[row, col]))
                            {
                                errorMap[row, col] = averagesMap[row, col] - targetMap[row, col];
                            }
                            else
                            {
                                errorMap[row, col] = float.NaN;
                            }
                        }
                    }
                    PrintMap(errorMap, mapHeight, mapWidth, "Error Map (Difference between logged and target AFRs)");
                    var adjustmentMap = new float[mapHeight, mapWidth];
                    for (int row = 0; row < mapHeight; row++)
                    {
                        for (int col = 0; col < mapWidth; col++)
                        {
                            if (!float.IsNaN(averagesMap[row, col]))
                            {
                                // With the default Gain of 10, an error of +0.5 becomes +5.
                                adjustmentMap[row, col] = errorMap[row, col] * settings.Gain;
                                if (settings.RoundTheResults)
                                {
                                    // With rounding on, +0.25 × 10 = 2.5 rounds to 2 and 3.5
                                    // rounds to 4.
                                    adjustmentMap[row, col] = (float)Math.Round(adjustmentMap[row, col]);
                                }
                            }
                            else
                            {
                                adjustmentMap[row, col] = float.NaN;
                            }
                        }
                    }
                    Console.WriteLine("Generating adjustment map..." + Environment.NewLine);
                    Console.WriteLine("Gain = " + settings.Gain+" adjustments per unit of error." + Environment.NewLine);
                    PrintMap(adjustmentMap, mapHeight, mapWidth, "Final Adjustments Map (Adjust your fuel trims by these amounts)");
                    // Builds the exported grid as tab-separated text, with empty cells left blank,
                    // for pasting into a spreadsheet-like table.
                    var sb = new StringBuilder();
                    for (int row = 0; row < mapHeight; row++)
                    {
                        for (int col = 0; col < mapWidth; col++)
                        {
                            // Flips back to file order, so the exported rows line up with the
                            // lines of the target map file.
                            var adjustmentValue = adjustmentMap[mapHeight - row - 1, col];
                            if (!float.IsNaN(adjustmentValue))
                            {
                                // Positive values get an explicit "+". Negative values already
                                // carry "−" from ToString, and zero gets no sign.
                                if (adjustmentValue > 0.0f)
                                {
                                    sb.Append("+");
                                }
                                sb.Append(adjustmentValue.ToString("0.#"));
                            }
                            else
                            {
                                // A single space keeps the tab layout intact for empty cells.
                                sb.Append(" ");
                            }
                            // Tabs go only between columns, so rows have no trailing tab.
                            if (col < mapWidth - 1)
                            {
                                sb.Append("\t");
                            }
                        }
                        if (row < mapHeight - 1)
                        {
                            sb.Append(Environment.NewLine);
                        }
                    }
                    // Copy it to the clipboard so the user can paste it directly in tabletor.
                    System.Windows.Forms.Clipboard.SetText(sb.ToString());
                    // Also export it to a file.
                    try
                    {
                        // The path is relative to the working directory and any existing file is
                        // overwritten. WriteLine adds one trailing newline after the last row.
                        var outFile = new System.IO.StreamWriter(settings.AdjustmentAFRMapFileName);
                        outFile.WriteLine(sb.ToString());
                        outFile.Close();
                        Console.WriteLine("Wrote " + settings.AdjustmentAFRMapFileName + "." + Environment.NewLine);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Error: Error writing " + settings.AdjustmentAFRMapFileName + " : " + e.ToString());
                    }
                    // Printed whether or not the file write succeeded. The clipboard call runs
                    // before the file write and is not inside its try block.
                    Console.WriteLine("Wrote to clipboard." + Environment.NewLine);
                    Console.WriteLine("Disclaimer: By using this free software, you agree that Sample Tuning Works will not be held liable for any damage to cars while using this free software. Have fun!" + Environment.NewLine);
                    Console.WriteLine("Press any key to exit." + Environment.NewLine);
                    Console.ReadKey();
                }
            }
            else
            {
                Console.WriteLine("Error: No input file supplied.");
                Console.WriteLine("Usage: trimpal myrteklog.csv");
                Console.WriteLine("Press any key to exit." + Environment.NewLine);
                Console.ReadKey();
            }
        }
    }
}
