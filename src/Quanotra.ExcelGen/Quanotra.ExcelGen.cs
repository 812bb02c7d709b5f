/*
 * Converts a tab-separated text data file, split into sections by <TAG> and </TAG> lines, into a
 * copy of a workbook template using ClosedXML. Main reads three paths and drives a
 * WorkbookTransformer in a fixed order: LoadTemplate opens the template into the shared workbook
 * field, ReadCresusData scans the data file and hands each section to a Process method, and SaveAs
 * writes the result. Each section is read through a TaggedFileReader, which yields lines until the
 * matching end tag and rejects any other tag inside. Most sections overwrite a hidden helper
 * worksheet, while the detail sections refill existing sheets below a three-row header. Main
 * writes 0 or 1 to a .out file beside the output so a caller can check the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Globalization;
using ClosedXML.Excel;
using System.Reflection;
using System.Threading;
using System.Diagnostics;
using XLCellValues = ClosedXML.Excel.XLDataType;

namespace Quanotra.ExcelGen
{
    /// <summary>
    /// Thrown when the Crésus data file holds a tag that does not fit where it stands.
    /// </summary>
    public class ParserException : Exception
    {
        public ParserException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Extension helpers the transformer uses to look up, create and clear worksheets and to split
    /// data lines.
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// Returns the named worksheet, or null if it cannot be found.
        /// </summary>
        public static IXLWorksheet WorksheetSafe(this XLWorkbook source, string name)
        {
            // Worksheet(name) throws when the sheet is absent, and every exception is turned into
            // null here, so callers must check the result.
            try
            {
                return source.Worksheet(name);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static string[] SplitTabbedLine(this string str)
        {
            // Splits only on tab characters and keeps empty fields, so "a\t\tb" gives three
            // entries with an empty middle one; fields are never trimmed.
            return str.Split(new char[] { '\t' });
        }

        /// <summary>
        /// Returns an empty worksheet object (creating a new one of needed)
        /// </summary>
        public static IXLWorksheet GetOrCreateEmptyWorksheet(this XLWorkbook workbook, string worksheetname)
        {
            IXLWorksheet worksheet;
            // A sheet that already exists is reused rather than replaced, so its position among
            // the template's sheets is kept.
            if (!workbook.TryGetWorksheet(worksheetname, out worksheet))
            {
                // worksheet does not exist, create it
                workbook.Worksheets.Add(worksheetname);
                worksheet = workbook.Worksheet(worksheetname);
                // Written without a newline, so the marker lands between the "Processing TAG "
                // prefix and the line count printed by the section handler.
                System.Console.Write("(created) ");
            }
            else
            {
                // Clear with no arguments wipes the whole existing sheet, so nothing the template
                // held on that sheet survives.
                worksheet.Clear();
            }
            // Every sheet returned here is hidden, whether it is new or reused, even if the
            // template showed it.
            worksheet.Visibility = XLWorksheetVisibility.Hidden;
            return worksheet;
        }
    }

    /// <summary>
    /// Maps a "nature" (output balance list)
    /// </summary>
    public sealed class Nature
    {
        /// <summary>
        /// Parses one tab-separated line: field 0 becomes Numero, field 1 Nom, and every later
        /// field becomes one amount. For "300\tName\t1.5\tx" Montants is [1.5, 0], because a field
        /// that TryParse rejects still adds its zero out value.
        /// </summary>
        public Nature(string line)
        {
            this.Montants = new List<double>();
            var strs = line.SplitTabbedLine();
            var i = 0;
            foreach (var str in strs)
            {
                if (i == 0) this.Numero = str;
                else if (i == 1) this.Nom = str;
                else
                {
                    double montant;
                    // The TryParse result is not checked, so an empty or non-numeric field adds 0
                    // and the list keeps one entry per column. Invariant culture with
                    // NumberStyles.Number reads "1,234.50" as 1234.5.
                    double.TryParse(str, NumberStyles.Number, CultureInfo.InvariantCulture, out montant);
                    this.Montants.Add(montant);
                }
                i++;
            }
        }

        public string Numero { get; private set; }
        public string Nom { get; private set; }
        public List<double> Montants { get; private set; }

        /// <summary>
        /// Checks if this nature is a subnature of the specified nature.
        /// </summary>
        public bool IsSubNatureOf(Nature nature)
        {
            // Check if the characters are the same
            if (this.Numero[0] != nature.Numero[0])
            {
                // Both Numero values must be non-empty, because indexing [0] throws on an empty
                // string.
                return false;
            }
            
            else
            {
                // check if it is a subnature
                if (this.Numero.Length == 7 && this.Numero[4] == '.')
                {
                    // True only when this Numero has seven characters with a dot at index 4 and
                    // its first four characters equal the other Numero in full: "3000.01" is a
                    // subnature of "3000" but not of "300".
                    return this.Numero.Substring(0, 4) == nature.Numero;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Adds the specified nature's montants to this nature's
        /// </summary>
        public void AddMontants(Nature nature)
        {
            // The loop runs over this nature's count, so the other nature needs at least as many
            // amounts: extra ones are ignored, and fewer make the list indexer throw
            // ArgumentOutOfRangeException.
            for (int i = 0; i < this.Montants.Count; i++)
            {
                this.Montants[i] += nature.Montants[i];
            }
        }
    }

    /// <summary>
    /// Entry point class for our command-line program
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Writes the code as a single line, replacing any earlier content of the file.
        /// </summary>
        private static void WriteErrorOutput(int errorcode, string errorfile)
        {
            using (var writer = new StreamWriter(errorfile))
            {
                writer.WriteLine(errorcode);
            }
        }

        /// <summary>
        /// Entry point method
        /// </summary>
        public static int Main(string[] args)
        {
            // Set TMPDIR to TMP
            Environment.SetEnvironmentVariable("TMPDIR", Environment.GetEnvironmentVariable("TMP"));

            // Get the assembly version
            var assemblyName = typeof(Program).Assembly.FullName;
            var version = assemblyName.Split(new char[]{','})[1].Split(new char[]{'='})[1];

            // display our banner
            Console.WriteLine("Crésus ExcelGen {0}", version);
            Console.WriteLine();

            // check command-line parameters
            if (args.Length != 3 && args.Length != 4)
            {
                Console.WriteLine("Please provide following arguments: input.xlsm output.xlsm data.txt [-waitaftererror]");
                // Blocks until a line is read and then returns 2. The .out path is not known yet,
                // so no status file is written for this case.
                Console.ReadLine();
                return 2;
            }

            // The flag counts only as the exact fourth argument; any other fourth argument is
            // accepted and ignored.
            var waitaftererror = (args.Length == 4 && args[3] == "-waitaftererror");

            // initialize invariant culture
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

            // The status file sits next to the output with the .out extension, so out/report.xlsm
            // gives out/report.out. It is written on success and on failure, but not after the
            // usage error.
            var errFile = Path.ChangeExtension(args[1], ".out");
            int warningscounter = 0;

            try
            {
                Console.Title = "Crésus ExcelGen " + Program.GetVersion();

                var inputFile = args[0];
                var outputFile = args[1];
                var dataFile = args[2];

                // The three calls must run in this order, because ReadCresusData and SaveAs both
                // use the workbook that LoadTemplate creates. The using block closes the template
                // stream after saving, and also when any step throws.
                using (WorkbookTransformer transformer = new WorkbookTransformer())
                {
                    transformer.LoadTemplate(inputFile);
                    transformer.ReadCresusData(dataFile);
                    transformer.SaveAs(outputFile);

                    // Read before the using block ends; the count comes only from sheets that were
                    // missing for detail sections.
                    warningscounter = transformer.warningscounter;
                }
            }
            catch (Exception ex)
            {
                // The previous console colour is restored so that later output is not printed in
                // red.
                var bak = Console.ForegroundColor;
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine(ex.Message);
                Console.ForegroundColor = bak;
                Console.WriteLine();

                if (waitaftererror) Console.ReadLine();
                Console.WriteLine("Error during conversion");

                // Any exception, ParserException and IO errors alike, ends with exit code 1 and a
                // .out file that holds 1; the output file is then not written, or is left as
                // SaveAs got it.
                WriteErrorOutput(1, errFile);
                return 1;
            }

            if (warningscounter>0) Console.WriteLine("Conversion completed with {0} warnings", warningscounter);
            else Console.WriteLine("Conversion completed");

            // Reached only when every section was processed and saved; warnings still give exit
            // code 0.
            WriteErrorOutput(0, errFile);
            return 0;
        }

        /// <summary>
        /// Returns the current version of this application
        /// </summary>
        private static string GetVersion()
        {
            // Takes the version from the entry assembly, while the banner above takes it from the
            // assembly that holds Program.
            return Assembly.GetEntryAssembly().GetName().Version.ToString();
        }
    }

    /// <summary>
    /// Reads the lines of one section from a StreamReader it does not own. It leaves the reader
    /// just after the end tag so the caller can continue with the next section.
    /// </summary>
    public sealed class TaggedFileReader
    {
        readonly StreamReader reader;
        readonly string tag;
        /// <summary>
        /// Holds the last line read, which is the end tag line once ReadLine returns false, or
        /// empty at end of stream.
        /// </summary>
        string line;

        public TaggedFileReader(StreamReader reader, string tag)
        {
            this.reader = reader;
            this.tag = tag;
        }

        public string Line
        {
            get
            {
                return this.line;
            }
        }

        /// <summary>
        /// Any line in angle brackets counts as a tag here, opening or closing alike. A matching
        /// name returns true, any other name throws ParserException, and lines without brackets
        /// return false.
        /// </summary>
        bool IsEndTag(string line, string tag)
        {
            string testTag;
            bool isEndTag;
            if (GetTag(line, out testTag, out isEndTag))
            {
                if (testTag == tag)
                {
                    return true;
                }
                else
                {
                    throw new ParserException(
                        string.Format("Unexpected tag {0} found when expected end tag </{1}>", line, tag));
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// A tag is a line that starts with &lt; and ends with &gt;. The inner text becomes the
        /// name, and a leading / marks an end tag: "&lt;/TEXTS&gt;" gives TEXTS with endTag true,
        /// "&lt;&gt;" gives an empty name, and a line with surrounding spaces is not a tag.
        /// </summary>
        public static bool GetTag(string line, out string tag, out bool endTag)
        {
            endTag = false;
            tag = "";
            if (line.StartsWith("<") && line.EndsWith(">"))
            {
                tag = line.Substring(1, line.Length - 2);
                if (tag.StartsWith("/"))
                {
                    tag = tag.Substring(1);
                    endTag = true;
                }
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Gets the next line inside the specified tag
        /// </summary>
        /// <returns>True if the next line returned is inside the tag</returns>
        public bool ReadLine()
        {
            // At end of stream the section simply ends and Line becomes empty; a missing end tag
            // raises no error.
            if (!this.reader.EndOfStream)
            {
                this.line = this.reader.ReadLine();
                if (IsEndTag(this.line, this.tag))
                {
                    return false;
                }
                else
                    return true;
            }
            else
            {
                this.line = string.Empty;
                return false;
            }
        }
    }

    /// <summary>
    /// Holds the workbook loaded from the template and fills it section by section. It owns the
    /// template stream until Dispose, so one instance serves one conversion.
    /// </summary>
    public class WorkbookTransformer : IDisposable
    {

        private XLWorkbook workbook;

        private FileStream templateStream;
        /// <summary>
        /// Keyed by the number parsed from field 0 of TEXTS lines. Add throws ArgumentException on
        /// a repeated key, so each number may appear only once.
        /// </summary>
        private readonly Dictionary<int, string> textDictionary = new Dictionary<int, string>();
        /// <summary>
        /// Same as textDictionary, but filled from COMPTATEXTS lines.
        /// </summary>
        private readonly Dictionary<int, string> textComptaDictionary = new Dictionary<int, string>();

        /// <summary>
        /// Incremented by OutputWarningMissingTab and read by Main after the conversion.
        /// </summary>
        public int warningscounter = 0;

        public WorkbookTransformer()
        {
        }
     
        public void LoadTemplate(string templatePath)
        {
            System.Console.WriteLine("Loading template {0}", templatePath);
            // FileShare.ReadWrite lets the open succeed even while another process has the
            // template open for writing. The stream stays open until Dispose.
            this.templateStream = File.Open(templatePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

            var sw = new Stopwatch();
            sw.Start();

            this.workbook = new XLWorkbook(templateStream);
            // Reports the time the XLWorkbook constructor took to read the template.
            System.Console.WriteLine("Read Excel template in {0} ms", sw.ElapsedMilliseconds);
        }

        public void SaveAs(string outputPath)
        {
            // GetTempFileName creates an empty file, which the save below overwrites.
            var tempfile = Path.GetTempFileName();
            System.Console.WriteLine("Writing {0}", outputPath);
            var sw = new Stopwatch();
            sw.Start();

            try
            {
                // The existing output is deleted before saving, because File.Move throws when its
                // destination exists; if the save then fails, the old output is already gone.
                if (File.Exists(outputPath))
                {
                    File.Delete(outputPath);
                }
                // The workbook is written to the temporary path first and moved into place only
                // after a full save.
                this.workbook.SaveAs(tempfile);
                System.Console.WriteLine("Written Excel workbook in {0} ms", sw.ElapsedMilliseconds);
                // After a successful move the temporary path no longer exists, and File.Delete on
                // a missing file does nothing, so the finally block still runs without error.
                File.Move(tempfile, outputPath);
            }
            finally
            {
                // The temporary file is still there when the save or the move failed.
                File.Delete(tempfile);
            }
        }

        public void ReadCresusData(string cresusDataPath)
        {
            System.Console.WriteLine("Loading {0}", cresusDataPath);
            // Decodes the data with the Windows-1252 code page, not UTF-8, so accented texts must
            // come in that encoding.
            using (StreamReader sr = new StreamReader(cresusDataPath, Encoding.GetEncoding(1252)))
            {
                this.ReadCresusDataFromStream(sr);
            }
        }

        private void ReadCresusDataFromStream(StreamReader reader)
        {
            // Lines outside any section that are not tags are skipped. Each opening tag passes the
            // same reader to ProcessSection, which reads up to the matching end tag, so sections
            // are handled one after another and never nested.
            while (!reader.EndOfStream)
            {
                var line = reader.ReadLine();
                string tag;
                bool endTag;
                if (TaggedFileReader.GetTag(line, out tag, out endTag))
                {
                    // An end tag with no open section stops the whole conversion.
                    if (endTag)
                    {
                        throw new ParserException(
                            string.Format("Illegal start tag {0}", line));
                    }
                    ProcessSection(reader, tag);
                }
            }
        }

        /// <summary>
        /// Runs the conversion processing
        /// </summary>
        private void ProcessSection(StreamReader reader, string line)
        {
            // The section name is printed without a newline, and each handler ends the line with
            // its count. NATURES-family tags map to COMPTA-family sheet names, so NATURES71 fills
            // sheet COMPTA71. The NATURES and COMPTA sections both write sheet COMPTA, and
            // whichever comes later replaces the other because the sheet is cleared.
            System.Console.Write("Processing {0} ", line);
            switch (line)
            {
                case "NATURES":
                    ProcessNatures(reader, "COMPTA", line);
                    break;
                case "NATURES71":
                    ProcessNatures(reader, "COMPTA71", line);
                    break;
                case "NATURES72":
                    ProcessNatures(reader, "COMPTA72", line);
                    break;
                case "NATURES73":
                    ProcessNatures(reader, "COMPTA73", line);
                    break;
                case "NATURES7101":
                    ProcessNatures(reader, "COMPTA7101", line);
                    break;
                case "NATURES7201":
                    ProcessNatures(reader, "COMPTA7201", line);
                    break;
                case "NATURES7301":
                    ProcessNatures(reader, "COMPTA7301", line);
                    break;
                case "NATURESGEN":
                    ProcessNatures(reader, "COMPTAGEN", line);
                    break;
                case "TEXTS":
                    ProcessTexts(reader, line);
                    break;
                case "FUNCTIONS":
                    ProcessFonctions(reader, line);
                    break;
                case "INFO":
                    ProcessInfo(reader, line);
                    break;
                case "INFOTEXTS":
                    ProcessInfoTexts(reader, line);
                    break;
                case "SYSTEMINFO":
                    ProcessSystemInfo(reader, line);
                    break;
                // Detail sections name a sheet in French and in German, taking whichever the
                // template has. The last argument keeps full codes for natures and strips the
                // prefix for functions.
                case "FUNCTIONSDETAIL":
                    ProcessFunctionDetails(reader, line, "Détail résultat fonctions", "Funktionen detailliert", false);
                    break;
                case "FUNCTIONSDETAILINVEST":
                    ProcessFunctionDetails(reader, line, "Détail Investissement Fonctions", "Funktionen Inv. detailliert", false);
                    break;
                case "NATURESDETAIL":
                    ProcessFunctionDetails(reader, line, "Détail résultat groupes de mat.", "Sachgruppen detailliert", true);
                    break;
                case "NATURESDETAILINVEST":
                    ProcessFunctionDetails(reader, line, "Détail invest. Groupes de mat.", "Sachgruppen Inv. detailliert", true);
                    break;
                // Both group tags use the same handler, which names the sheet after the tag, so
                // they fill two separate sheets.
                case "FUNCTIONSGROUP":
                    ProcessFunctionsGroup(reader, line);
                    break;
                case "FUNCTIONSGROUPINVEST":
                    ProcessFunctionsGroup(reader, line);
                    break;
                case "BILANDETAIL":
                    ProcessBilanDetails(reader, line);
                    break;
                // NATURESALL is used as both the sheet name and the end tag.
                case "NATURESALL":
                    ProcessNatures(reader, "NATURESALL", "NATURESALL");
                    break;
                case "COMPTA":
                    ProcessCompta(reader, "COMPTA");
                    break;
                case "COMPTATEXTS":
                    ProcessComptaTexts(reader, "COMPTATEXTS");
                    break;
                // An unknown tag ends the whole run with exit code 1 before anything is saved.
                default:
                    throw new ParserException(string.Format("Unknown tag {0}", line));
            }
        }

        /// <summary>
        /// Reads all lines of the section before touching the sheet, then writes Numero in column
        /// A, Nom in column B and the amounts from column C on. The printed count is the next free
        /// row, one more than the number of natures: 5 natures print 6.
        /// </summary>
        private void ProcessNatures(StreamReader reader, string worksheetname, string tag)
        {
            var lines = new List<Nature>();
            var tfr = new TaggedFileReader(reader, tag);
            while (tfr.ReadLine())
            {
                lines.Add(new Nature(tfr.Line));
            }

            var worksheet = workbook.GetOrCreateEmptyWorksheet(worksheetname);

            int i = 1;
            foreach (var nature in lines)
            {
                worksheet.Cell(i, 1).SetValue(nature.Numero);
                worksheet.Cell(i, 2).SetValue(nature.Nom);
                var j = 0;
                foreach (var montant in nature.Montants)
                {
                    worksheet.Cell(i, j + 3).SetValue(montant);
                    j += 1;
                }
                i += 1;
            }
            System.Console.WriteLine("{0} lines", i);
        }

        /// <summary>
        /// Writes field 0 to column A and, when there is a second field, writes it to column B and
        /// to textDictionary. After a two-field line, i is replaced by the parsed number before the
        /// increment, so "10\tHello" is written on the current row and the next line goes to row
        /// 11. A field 0 that is not an integer sets i to 0, adds key 0, and sends the next line to
        /// row 1.
        /// </summary>
        private void ProcessTexts(StreamReader reader, string tag)
        {
            int i = 1;
            var worksheet = workbook.GetOrCreateEmptyWorksheet("TEXT");
            var tfr = new TaggedFileReader(reader, tag);
            while (tfr.ReadLine())
            {
                var paths = tfr.Line.SplitTabbedLine();
                worksheet.Cell(i, 1).Value = paths[0];
                if (paths.Length > 1)
                {
                    worksheet.Cell(i, 2).Value = paths[1];
                    int.TryParse(paths[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out i);
                    textDictionary.Add(i, paths[1]);
                }
                i += 1;
            }
            System.Console.WriteLine("{0} lines", i);
        }

        /// <summary>
        /// Works like ProcessTexts, row numbering included, but fills the hidden COMPTATEXTS sheet
        /// and textComptaDictionary.
        /// </summary>
        private void ProcessComptaTexts(StreamReader reader, string tag)
        {
            int i = 1;
            var worksheet = workbook.GetOrCreateEmptyWorksheet("COMPTATEXTS");
            var tfr = new TaggedFileReader(reader, tag);
            while (tfr.ReadLine())
            {
                var paths = tfr.Line.SplitTabbedLine();
                worksheet.Cell(i, 1).Value = paths[0];
                if (paths.Length > 1)
                {
                    worksheet.Cell(i, 2).Value = paths[1];
                    int.TryParse(paths[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out i);
                    textComptaDictionary.Add(i, paths[1]);
                }
                i += 1;
            }
            System.Console.WriteLine("{0} lines", i);
        }

        /// <summary>
        /// Copies each field into the hidden COMPTA sheet, one row per line, starting at row 1.
        /// </summary>
        private void ProcessCompta(StreamReader reader, string tag)
        {
            int i = 1;
            var tfr = new TaggedFileReader(reader, tag);

            var worksheet = workbook.GetOrCreateEmptyWorksheet(tag);

            while (tfr.ReadLine())
            {
                var strs = tfr.Line.SplitTabbedLine();
                var j = 1;
                foreach (var str in strs)
                {
                    // The data type is set both before and after SetValue, so columns 1 and 2 end
                    // up as text and later columns as numbers, whatever type SetValue infers from
                    // the string.
                    if (j <= 2) worksheet.Cell(i, j).SetDataType(XLCellValues.Text);
                    else
                    {
                        worksheet.Cell(i, j).SetDataType(XLCellValues.Number);
                    }
                    worksheet.Cell(i, j).SetValue(str);
                    if (j <= 2) worksheet.Cell(i, j).SetDataType(XLCellValues.Text);
                    else
                    {
                        worksheet.Cell(i, j).SetDataType(XLCellValues.Number);
                    }
                    j++;
                }
                i++;
            }
            System.Console.WriteLine("{0} lines", i);
        }


        /// <summary>
        /// Copies each field to the sheet named after the tag; only column 1 is forced to text, and
        /// the other columns keep the type SetValue infers.
        /// </summary>
        private void ProcessFunctionsGroup(StreamReader reader, string tag)
        {
            int i = 1;
            var tfr = new TaggedFileReader(reader, tag);

            var worksheet = workbook.GetOrCreateEmptyWorksheet(tag);

            while (tfr.ReadLine())
            {
                var strs = tfr.Line.SplitTabbedLine();
                var j = 1;
                foreach (var str in strs)
                {
                    if (j <= 1) worksheet.Cell(i, j).SetDataType(XLCellValues.Text);
                    worksheet.Cell(i, j).SetValue(str);
                    if (j <= 1) worksheet.Cell(i, j).SetDataType(XLCellValues.Text);
                    j++;
                }
                i++;
            }
            System.Console.WriteLine("{0} lines", i);
        }

        /// <summary>
        /// Keeps rows 1 to 3, columns A to H, and clears the contents of everything else; Clear
        /// with XLClearOptions.Contents keeps formatting. The arrays are sized 4 by 10 so that the
        /// 1-based indices fit, and index 0 is never used.
        /// </summary>
        private void ClearAllButHeader(IXLWorksheet worksheet)
        {   
            string[,] contents = new string[4, 10];
            string[,] formulas = new string[4, 10];

            for (int i = 1; i <= 3; i++)
                for (int j = 1; j <= 8; j++)
                {
                    var cell = worksheet.Cell(i, j);
                    if (cell.HasFormula)
                    {
                        // A formula is saved as its A1 text rather than its result, so it stays
                        // live after the sheet is cleared.
                        formulas[i, j] = cell.FormulaA1;
                    }
                    else
                    {
                        contents[i, j] = cell.GetString();
                    }
                }

            // Header cells outside rows 1 to 3 or beyond column H lose their contents here.
            worksheet.Clear(XLClearOptions.Contents);

            for (int i = 1; i <= 3; i++)
                for (int j = 1; j <= 8; j++)
                {
                    var s = contents[i, j];
                    var formula = formulas[i, j];
                    // A saved value comes back as a string through GetString. A formula is
                    // restored only when no value was saved, and empty cells stay empty.
                    if (!string.IsNullOrEmpty(s)) worksheet.Cell(i, j).SetValue(s);
                    else if (!string.IsNullOrEmpty(formula)) worksheet.Cell(i, j).SetFormulaA1(formula);
                }
        }

        /// <summary>
        /// Tries name1 first, then name2; on failure the out value comes from the second lookup.
        /// </summary>
        private bool TryGetWorksheetMulti(ref XLWorkbook workbook, string name1, string name2, out IXLWorksheet worksheet)
        {
            if (workbook.TryGetWorksheet(name1, out worksheet)) return true;

            if (workbook.TryGetWorksheet(name2, out worksheet)) return true;

            return false;
        }

        /// <summary>
        /// Refills an existing detail sheet from row 4 down, below the three header rows. Field 1
        /// without a dot marks a group line, printed in bold; a line with a dot is a detail line.
        /// For functions only the text after the first dot is kept, so "3000.01" shows as "01",
        /// while natures keep the whole code. The remaining fields go into numeric columns.
        /// </summary>
        private void ProcessFunctionDetails(StreamReader reader, string tag, String tabname1, string tabname2, bool parnatures)
        {
            int i = 4;
            bool prevIsGrandCompte = true;
            var tfr = new TaggedFileReader(reader, tag);

            IXLWorksheet worksheet;
            // When neither sheet name exists, the section is still read to its end tag so the
            // shared reader stays in step for the next section, and one warning is counted.
            if (!TryGetWorksheetMulti(ref this.workbook, tabname1, tabname2, out worksheet))
            {
                OutputWarningMissingTab("Warning: skipping tag {0}, sheet \"{1}\" / \"{2}\", not found", tag, tabname1, tabname2);

                while (tfr.ReadLine())
                {
                    // throw away
                }
                return;
            }

            ClearAllButHeader(worksheet);

            while (tfr.ReadLine())
            {
                var strs = tfr.Line.SplitTabbedLine();
                var j = 1;
                var isGC = false;
                foreach (var str in strs)
                {
                    string text = str;
                    if (j == 1)
                    {
                        int dot = text.IndexOf('.');

                        if (dot >= 0)
                        {
                            if (!parnatures) { 
                                text = text.Substring(dot + 1);
                            }
                            isGC = false;
                            prevIsGrandCompte = false;
                        }
                        else
                        {
                            // A blank row is left before a group line that follows a detail line.
                            // prevIsGrandCompte starts true, so none comes before the first line.
                            // Trace: "30", "30.1", "30.2", "31" go to rows 4, 5, 6 and then 8.
                            if (!prevIsGrandCompte)
                            {
                                i += 1;
                            }
                            isGC = true;
                            prevIsGrandCompte = true;
                        }
                    }
                    if (j <= 2)
                    {
                        worksheet.Cell(i, j).SetValue(text);
                        worksheet.Cell(i, j).SetDataType(XLCellValues.Text);
                    }
                    else
                    {
                        worksheet.Cell(i, j).SetValue(text);
                        worksheet.Cell(i, j).SetDataType(XLCellValues.Number);
                        // Applies built-in number format 4 to each numeric cell.
                        worksheet.Cell(i, j).Style.NumberFormat.SetNumberFormatId(4);
                    }

                    // isGC is decided by field 1 alone, so every cell of a group line is bold and
                    // every cell of a detail line is not.
                    worksheet.Cell(i, j).Style.Font.Bold = isGC;
                    j++;
                }
                i++;
            }
            System.Console.WriteLine("{0} lines", i);
        }

        /// <summary>
        /// text is a format string that uses {0} to {2}. The leading blank line ends the unfinished
        /// "Processing" line, and the counter feeds the summary that Main prints.
        /// </summary>
        private void OutputWarningMissingTab(string text, string tag, string tabname1, string tabname2)
        {
            var bak = Console.ForegroundColor;
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine();
            Console.WriteLine(text, tag, tabname1, tabname2);
            this.warningscounter++;
            Console.ForegroundColor = bak;
        }

        /// <summary>
        /// Refills the balance detail sheet from row 4 down. Field 2 is a flag whose value "1"
        /// marks a group line. That field is not written, so later fields move one column left:
        /// [code, name, flag, a, b] fills A with code, B with name, C with a and D with b.
        /// </summary>
        private void ProcessBilanDetails(StreamReader reader, string tag)
        {
            int i = 4;
            bool isGC = false;
            var tfr = new TaggedFileReader(reader, tag);

            var tab1 = "Détail Bilan";
            var tab2 = "Bilanz detailliert";

            IXLWorksheet worksheet;
            if (!TryGetWorksheetMulti(ref this.workbook, tab1, tab2, out worksheet))
            {

                OutputWarningMissingTab("Warning: skipping tag {0}, sheet \"{1}\" / \"{2}\", not found", tag, tab1, tab2);

                while (tfr.ReadLine())
                {
                    // throw away
                }
                return;
            }
            ClearAllButHeader(worksheet);


            while (tfr.ReadLine())
            {
                var strs = tfr.Line.SplitTabbedLine();
                var j = 1;
                // Each line needs at least three fields; a shorter line makes this index throw
                // IndexOutOfRangeException.
                var gc = strs[2];
                var isPrevGC = isGC;
                isGC = (gc == "1");
                // A blank row is left before a group line that follows a non-group line. isGC
                // starts false, so a group line that comes first is written on row 5 and row 4
                // stays blank.
                if (isGC && !isPrevGC)
                {
                    i += 1;
                }
                var index = 0;
                foreach (var str in strs)
                {
                    if (index++ == 2)
                    {
                        continue;
                    }

                    string text = str;
                    if (j == 1)
                    {
                        int dot = text.IndexOf('.');

                        // The code is stripped only when it begins with a dot: ".123" becomes
                        // "123", while "12.3" stays as it is.
                        if (dot == 0)
                        {
                            text = text.Substring(dot + 1);
                        }
                    }

                    if (j <= 2)
                    {
                        worksheet.Cell(i, j).SetValue(text);
                        worksheet.Cell(i, j).SetDataType(XLCellValues.Text);
                    }
                    else
                    {
                        worksheet.Cell(i, j).SetValue(text);
                        worksheet.Cell(i, j).SetDataType(XLCellValues.Number);
                        worksheet.Cell(i, j).Style.NumberFormat.SetNumberFormatId(4);
                    }
                    worksheet.Cell(i, j).Style.Font.Bold = isGC;
                    j++;
                }
                i++;
            }
            System.Console.WriteLine("{0} lines", i);
        }

        /// <summary>
        /// Copies each field to the hidden FONCTIONS sheet, forcing column 1 to text the same way
        /// ProcessFunctionsGroup does.
        /// </summary>
        private void ProcessFonctions(StreamReader reader, String tag)
        {
            int i = 1;
            var worksheet = workbook.GetOrCreateEmptyWorksheet("FONCTIONS");
            var tfr = new TaggedFileReader(reader, tag);
            while (tfr.ReadLine())
            {
                var strs = tfr.Line.SplitTabbedLine();
                var j = 1;
                foreach (var str in strs)
                {
                    if (j <= 1) worksheet.Cell(i, j).SetDataType(XLCellValues.Text);
                    worksheet.Cell(i, j).SetValue(str);
                    if (j <= 1) worksheet.Cell(i, j).SetDataType(XLCellValues.Text);
                    j++;
                }
                i++;
            }
            System.Console.WriteLine("{0} lines", i);
        }

        /// <summary>
        /// Copies each field to the hidden MCHDATA sheet through Value, with no data type forced.
        /// </summary>
        private void ProcessInfo(StreamReader reader, String tag)
        {
            int i = 1;
            var worksheet = workbook.GetOrCreateEmptyWorksheet("MCHDATA");
            var tfr = new TaggedFileReader(reader, tag);
            while (tfr.ReadLine())
            {
                var strs = tfr.Line.SplitTabbedLine();
                var j = 1;
                foreach (var str in strs)
                {
                    worksheet.Cell(i, j).Value = str;
                    j++;
                }
                i++;
            }
            System.Console.WriteLine("{0} lines", i);
        }

        /// <summary>
        /// Every field goes to the hidden INFOTEXTS sheet with an apostrophe before it. Text type
        /// is set before and after the assignment, as in ProcessCompta, so each cell ends up as
        /// text.
        /// </summary>
        private void ProcessInfoTexts(StreamReader reader, String tag)
        {
            int i = 1;
            var worksheet = workbook.GetOrCreateEmptyWorksheet("INFOTEXTS");
            var tfr = new TaggedFileReader(reader, tag);
            while (tfr.ReadLine())
            {
                var strs = tfr.Line.SplitTabbedLine();
                var j = 1;
                foreach (var str in strs)
                {
                    worksheet.Cell(i, j).SetDataType(XLCellValues.Text);
                    worksheet.Cell(i, j).Value = "'" + str; // il faut forcer le '
                    worksheet.Cell(i, j).SetDataType(XLCellValues.Text);
                    j++;
                }
                i++;
            }
            System.Console.WriteLine("{0} lines", i);
        }

        /// <summary>
        /// Copies each field to the hidden SYSTEMINFO sheet and sets every cell to text after
        /// assigning it.
        /// </summary>
        private void ProcessSystemInfo(StreamReader reader, String tag)
        {
            int i = 1;
            var worksheet = workbook.GetOrCreateEmptyWorksheet("SYSTEMINFO");
            var tfr = new TaggedFileReader(reader, tag);
            while (tfr.ReadLine())
            {
                var strs = tfr.Line.SplitTabbedLine();
                var j = 1;
                foreach (var str in strs)
                {
                    worksheet.Cell(i, j).Value = str;
                    worksheet.Cell(i, j).SetDataType(XLCellValues.Text);
                    j++;
                }
                i++;
            }
            System.Console.WriteLine("{0} lines", i);
        }

        /// <summary>
        /// Dispose any read-once resources
        /// </summary>
        public void Dispose()
        {
            // Closes only the template stream and sets it to null, so a second call does nothing;
            // the workbook object itself is left as it is.
            if (this.templateStream != null)
            {
                this.templateStream.Close();
                this.templateStream = null;
            }
        }
    }
}
