/*
 * Integration tests that run the TalsaVo split on real files in folders beside the test assembly.
 * The constructor wipes the work folders and writes an annotator template mapping E1 to ARB01 and
 * E2 to ANN02. Each test copies samples from Data into Input, runs either the clsLogic steps or
 * Program.Main by reflection, and checks output CSVs, the log text and archived inputs. Parallel
 * runs are turned off because all tests share these folders.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalsaVo.Tests
{
    //The classes find Input/, Output/, Log/, Processed_files/ and the template beside the running assembly
    public class clsTalsaVoTests
    {
        #region Variable
        /// <summary>
        /// BaseDirectory ends with a directory separator, so plain concatenation such as strAppPath
        /// + "Input" gives a valid path.
        /// </summary>
        static readonly string strAppPath = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Expected output for docs/a.pdf: the TEXT value keeps its quotes because it contains a
        /// comma, and the LABEL to ANNOTATOR_ID headers repeat once per annotator.
        /// </summary>
        const string strDocA = "BATCH_ID,TEXT_ID,TEXT,ADJ_LABEL,ADJ_LABEL2,ADJ_LABEL3,ADJ_COMMENTS,ADJ_ANNOTATOR_ID,"
                             + "LABEL,LABEL2,LABEL3,COMMENTS,ANNOTATOR_ID,LABEL,LABEL2,LABEL3,COMMENTS,ANNOTATOR_ID,SOURCE_DOCUMENT_URI\n"
                             + "7,1,\"Hello, world\",A,B,C,,ARB01,A,B,,,ANN02,A,,,,E9,docs/a.pdf\n"
                             + "7,2,Plain text,,,,,,A,,,,ANN02,A,,,,E9,docs/a.pdf\n";
        #endregion

        /// <summary>
        /// xUnit builds a new instance for each test, so no test sees outputs, logs or archives
        /// left by another that could turn a split into an "already exist" case.
        /// </summary>
        public clsTalsaVoTests()
        {
            foreach (string strDir in new[] { "Input", "Output", "Log", "Processed_files" })
            {
                if (Directory.Exists(strAppPath + strDir))
                {
                    Directory.Delete(strAppPath + strDir, true);
                }
            }
            Directory.CreateDirectory(strAppPath + "Input");
            File.WriteAllText(strAppPath + "Annotator_Template.csv", "Annotator_Id,Annotator_Code\nE1,ARB01\nE2,ANN02\n");
        }

        #region Helpers
        static FileInfo AddInput(string strName)
        {
            string strInput = Path.Combine(strAppPath, "Input", strName);
            // Copies rather than moves, so the sample in Data stays for later tests; File.Copy
            // throws if the name is already in Input.
            File.Copy(Path.Combine(strAppPath, "Data", strName), strInput);
            return new FileInfo(strInput);
        }

        //The steps of Program.Main for one input file
        static void Split(FileInfo objFile)
        {
            clsLogic objLogic = new clsLogic();
            objLogic.LoadTemplate();
            objLogic.FileName = objFile.Name;
            objLogic.LoadInputData(objFile);
            objLogic.ProcessInputData();
        }

        static string ReadOutput(string strDate, string strDocument)
        {
            return File.ReadAllText(Path.Combine(strAppPath, "Output", strDate, strDocument + ".csv"));
        }

        static string ReadLog()
        {
            // Joins every .log file under Log at any depth, so assertions need not know the log
            // file name or folder.
            return string.Concat(Directory.GetFiles(strAppPath + "Log", "*.log", SearchOption.AllDirectories).Select(File.ReadAllText));
        }

        static void RunMain()
        {
            // Main is not public, hence the NonPublic flag; any exception it throws arrives
            // wrapped in a TargetInvocationException.
            typeof(clsLogic).Assembly.GetType("TalsaVo.Program")
                .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { new string[0] });
        }
        #endregion

        [Fact]
        public void CsvSplitsLabelsMapsCodesAndDropsColumns()
        {
            Split(AddInput("batch.csv"));

            Assert.Equal(strDocA, ReadOutput("20240115", "docsa.pdf"));
        }

        [Theory]
        [InlineData("batch.xlsx")]
        [InlineData("batch.xls")]
        public void ExcelSplitsAsCsvDoes(string strName)
        {
            Split(AddInput(strName));

            Assert.Equal(strDocA, ReadOutput("20240115", "docsa.pdf"));
            // The workbooks also yield a document in the 20240116 folder; only its existence is
            // checked.
            Assert.True(File.Exists(Path.Combine(strAppPath, "Output", "20240116", "docsb.pdf.csv")));
        }

        [Fact]
        public void RunSplitsLogsAndArchivesInput()
        {
            AddInput("batch.csv");

            RunMain();

            Assert.Equal(strDocA, ReadOutput("20240115", "docsa.pdf"));
            string strLog = ReadLog();
            Assert.Contains("Input file name : batch.csv", strLog);
            Assert.Contains("Split file name : docsa.pdf.csv", strLog);
            Assert.Contains("No of records : 2/2", strLog);
            // After the run, Input must be empty and batch.csv must sit in exactly one subfolder
            // of Processed_files.
            Assert.Empty(Directory.GetFiles(strAppPath + "Input"));
            Assert.Single(Directory.GetFiles(strAppPath + "Processed_files", "batch.csv", SearchOption.AllDirectories));
        }

        [Fact]
        public void RunGoesOnWhenAnInputCannotBeMoved()
        {
            AddInput("batch.csv");
            AddInput("batch.xlsx");
            // Fills Processed_files folders stamped with each of the next ten seconds with files
            // named like both inputs, so a move during the run meets a same-named file; both
            // inputs must still be logged.
            for (int i = 0; i < 10; i++)
            {
                string strTaken = Path.Combine(strAppPath, "Processed_files", DateTime.Now.AddSeconds(i).ToString("yyyyMMdd-hhmmss"));
                Directory.CreateDirectory(strTaken);
                File.WriteAllText(Path.Combine(strTaken, "batch.csv"), "");
                File.WriteAllText(Path.Combine(strTaken, "batch.xlsx"), "");
            }

            RunMain();

            string strLog = ReadLog();
            Assert.Contains("Input file name : batch.csv", strLog);
            Assert.Contains("Input file name : batch.xlsx", strLog);
        }

        [Fact]
        public void RunWithoutInputLogsIt()
        {
            File.WriteAllText(Path.Combine(strAppPath, "Input", "notes.txt"), "");

            RunMain();

            Assert.Contains("Input file is not available", ReadLog());
        }

        [Fact]
        public void BadDatesAndRepeatedSplitsAreLoggedWithoutOutput()
        {
            string strInput = Path.Combine(strAppPath, "Input", "dates.csv");
            File.WriteAllText(strInput, "TEXT_ID,SOURCE_DOCUMENT_URI,COMPLETEDDATE,ANNOTATOR_0_CATEGORY,ANNOTATOR_0_ID\n"
                                      + "1,nodate,,A,E2\n2,isodate,2024-01-15,A,E2\n");

            FileInfo objBatch = AddInput("batch.csv");

            // nodate has no COMPLETEDDATE and isodate uses a dashed date; both are logged with
            // their own message.
            Split(new FileInfo(strInput));
            Split(objBatch);
            // The second split of the same batch must log that its output already exists.
            Split(objBatch);

            string strLog = ReadLog();
            Assert.Contains("Split file name : nodate.csv\nNo of records : 0/1\nLog : Completed date is not available", strLog);
            Assert.Contains("Split file name : isodate.csv\nNo of records : 1/1\nLog : Complete date format is worng.", strLog);
            Assert.Contains("Split file name : docsa.pdf.csv\nNo of records : 2/2\nLog : Output already exist.", strLog);
            // Only the two batch outputs exist, so neither bad-date row produced a file.
            Assert.Equal(new[] { "docsa.pdf.csv", "docsb.pdf.csv" },
                Directory.GetFiles(strAppPath + "Output", "*.csv", SearchOption.AllDirectories).Select(Path.GetFileName).OrderBy(s => s));
        }
    }
}
