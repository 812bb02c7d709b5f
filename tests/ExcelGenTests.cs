/*
 * Checks the ExcelGen program from outside. Each test builds a template workbook with ClosedXML
 * and writes a tab-separated data file of tagged sections. It then runs the program with the
 * template, output and data paths, and reads back the output workbook and the status file written
 * next to it. Conversions run in a fresh AppDomain, so the exit code comes back as a return value.
 * The usage test starts a real process instead. The Nature class is checked directly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using ClosedXML.Excel;
using Quanotra.ExcelGen;
using Xunit;

namespace Quanotra.Tests
{
    public class ExcelGenTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder and its
        /// files never collide; Dispose deletes the folder with all its contents.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "excelgen-" + Guid.NewGuid().ToString("N"));

        // The test host shadow-copies this assembly; the program and its packages stay in the output folder.
        static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Quanotra.ExcelGen.exe");

        public ExcelGenTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Two sheets named like the program's detail targets. Each has title cells in rows 1 and
        /// 2, a formula in C3 and a stale value in A9, so the conversion test can check that rows 1
        /// to 3 survive and A9 is cleared.
        /// </summary>
        string Template()
        {
            var path = Path.Combine(dir, "template.xlsm");
            using (var wb = new XLWorkbook())
            {
                foreach (var name in new[] { "Détail Bilan", "Funktionen detailliert" })
                {
                    var ws = wb.Worksheets.Add(name);
                    ws.Cell(1, 1).Value = "Titre";
                    ws.Cell(2, 1).Value = "Compte";
                    ws.Cell(3, 3).FormulaA1 = "1+1";
                    ws.Cell(9, 1).Value = "old";
                }
                wb.SaveAs(path);
            }
            return path;
        }

        /// <summary>
        /// ExecuteAssembly runs the program's entry point in a new AppDomain with the three paths
        /// and returns Main's int result, so no process is needed. The template is rebuilt on every
        /// call.
        /// </summary>
        int Convert(string data, out string output)
        {
            var dataFile = Path.Combine(dir, "data.txt");
            // Test strings use \n; they are written with CRLF line ends in code page 1252, one
            // byte for each accented letter.
            File.WriteAllText(dataFile, data.Replace("\n", "\r\n"), Encoding.GetEncoding(1252));
            output = Path.Combine(dir, "out.xlsm");
            return AppDomain.CreateDomain("excelgen").ExecuteAssembly(Exe, new[] { Template(), output, dataFile });
        }

        [Fact]
        public void ConversionWritesEachSectionIntoItsSheet()
        {
            string output;
            var rc = Convert(
                "<NATURES71>\n3000\tSalaires\t1,234.50\tx\n</NATURES71>\n" +
                "<TEXTS>\n5\tCommune de Genève\n</TEXTS>\n" +
                "<COMPTA>\n0100\t0200\t12.5\n</COMPTA>\n" +
                "<INFO>\nCommune\tGenève\n</INFO>\n" +
                "<BILANDETAIL>\n1\tActif\t1\t100\n.100\tCaisse\t0\t40\n2\tPassif\t1\t100\n</BILANDETAIL>\n" +
                "<FUNCTIONSDETAIL>\n0\tAdministration\t10\n0.300\tSalaires\t5\n</FUNCTIONSDETAIL>\n" +
                "<NATURESDETAIL>\n3000\tSalaires\t5\n</NATURESDETAIL>\n", out output);

            Assert.Equal(0, rc);
            Assert.Equal("0", File.ReadAllText(Path.ChangeExtension(output, ".out")).Trim());
            using (var wb = new XLWorkbook(output))
            {
                // NATURES71 goes to a hidden COMPTA71 sheet: "1,234.50" reads as 1234.5 with the
                // comma as thousands separator, and the non-numeric "x" becomes 0.
                var compta71 = wb.Worksheet("COMPTA71");
                Assert.Equal(XLWorksheetVisibility.Hidden, compta71.Visibility);
                Assert.Equal("Salaires", compta71.Cell(1, 2).GetString());
                Assert.Equal(1234.5, compta71.Cell(1, 3).GetDouble());
                Assert.Equal(0, compta71.Cell(1, 4).GetDouble());
                Assert.Equal("Commune de Genève", wb.Worksheet("TEXT").Cell(1, 2).GetString());
                var compta = wb.Worksheet("COMPTA");
                Assert.Equal(XLDataType.Text, compta.Cell(1, 1).DataType);
                Assert.Equal("0100", compta.Cell(1, 1).GetString());
                Assert.Equal(12.5, compta.Cell(1, 3).GetDouble());
                Assert.Equal("Genève", wb.Worksheet("MCHDATA").Cell(1, 2).GetString());

                // Bilan trace: the data starts below the kept title rows. Actif lands in row 5 in
                // bold after an empty row 4. ".100" loses its dot in row 6, not bold. Passif lands
                // in row 8 after an empty row 7, and row 9 is cleared.
                var bilan = wb.Worksheet("Détail Bilan");
                Assert.Equal("Titre", bilan.Cell(1, 1).GetString());
                Assert.Equal("1+1", bilan.Cell(3, 3).FormulaA1);
                Assert.True(bilan.Cell(4, 1).IsEmpty());
                Assert.Equal("Actif", bilan.Cell(5, 2).GetString());
                Assert.Equal(100, bilan.Cell(5, 3).GetDouble());
                Assert.True(bilan.Cell(5, 1).Style.Font.Bold);
                Assert.Equal("100", bilan.Cell(6, 1).GetString());
                Assert.False(bilan.Cell(6, 1).Style.Font.Bold);
                Assert.True(bilan.Cell(7, 1).IsEmpty());
                Assert.Equal("Passif", bilan.Cell(8, 2).GetString());
                Assert.True(bilan.Cell(9, 1).IsEmpty());

                var functions = wb.Worksheet("Funktionen detailliert");
                Assert.Equal("Administration", functions.Cell(4, 2).GetString());
                Assert.Equal("300", functions.Cell(5, 1).GetString());
            }
        }

        /// <summary>
        /// An unknown tag, a closing tag with no opening one, and a closing tag that doesn't match
        /// the open section each give status 1 and no output workbook.
        /// </summary>
        [Theory]
        [InlineData("<UNKNOWN>\n</UNKNOWN>\n")]
        [InlineData("</TEXTS>\n")]
        [InlineData("<TEXTS>\n1\ta\n</INFO>\n")]
        public void MalformedDataFailsWithStatusOne(string data)
        {
            string output;
            Assert.Equal(1, Convert(data, out output));
            Assert.Equal("1", File.ReadAllText(Path.ChangeExtension(output, ".out")).Trim());
            Assert.False(File.Exists(output));
        }

        [Fact]
        public void WrongArgumentCountPrintsUsageAndExitsTwo()
        {
            // Under Mono a .exe is started through the runtime with its path as first argument;
            // "only-one" is a single argument where three are needed.
            var isMono = Type.GetType("Mono.Runtime") != null;
            var info = new ProcessStartInfo(isMono ? "mono" : Exe, isMono ? "\"" + Exe + "\" only-one" : "only-one")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            using (var process = Process.Start(info))
            {
                // Closing standard input makes any read from it end at once; output is read to its
                // end before WaitForExit so a full pipe cannot stall the child.
                process.StandardInput.Close();
                var text = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(2, process.ExitCode);
                Assert.Contains("input.xlsm output.xlsm data.txt", text);
            }
        }

        /// <summary>
        /// Fields after code and name are amounts, and one that doesn't parse counts as 0. A
        /// sub-nature's code is the parent's code followed by a dot, so 30000.1 is not under 3000.
        /// AddMontants adds place by place: 1234.5 + 10 = 1244.5 and 0 + 2.5 = 2.5.
        /// </summary>
        [Fact]
        public void NatureRules()
        {
            var parent = new Nature("3000\tSalaires\t1,234.50\tbad");
            Assert.Equal(new[] { 1234.5, 0 }, parent.Montants);

            Assert.True(new Nature("3000.01\tJetons").IsSubNatureOf(parent));
            Assert.False(new Nature("30000.1\tAutre").IsSubNatureOf(new Nature("3000\tx")));
            Assert.False(new Nature("3000.01\tJetons").IsSubNatureOf(new Nature("4000\tx")));

            parent.AddMontants(new Nature("3000.01\tJetons\t10\t2.5"));
            Assert.Equal(new[] { 1244.5, 2.5 }, parent.Montants);
        }
    }
}
