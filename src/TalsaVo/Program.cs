/*
 * Runs the batch once. It loads the annotator lookup template, then reads each .csv, .xlsx or .xls
 * file in the Input folder in turn, has clsLogic split it into per-document files, and moves it
 * into a new timestamped folder under Processed_files whether or not splitting succeeded. One
 * clsLogic instance serves every file, so the template loaded first stays available while FileName
 * and the input table change per file. Errors are logged through clsLog and never rethrown.
 */
using System;
using System.IO;
using System.Linq;

namespace TalsaVo
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                clsLogic objLogic = new clsLogic();
                #region Load TEMPLATE  for Annotator Id
                Console.WriteLine("Collecting annotator infromation from template...");
                // Must run before any file is read. A missing template makes the settings throw,
                // and the outer catch ends the run with no file touched.
                objLogic.LoadTemplate();
                #endregion

                #region Get Input Files
                string[] extensions = new[] { ".csv", ".xlsx", ".xls" };
                DirectoryInfo objDirInfo = new DirectoryInfo(clsSettings.Instance.Input);
                // The extension test ignores case because the extension is lowered first. Other
                // files in the folder stay where they are.
                FileInfo[] objFiles = objDirInfo.GetFiles().Where(f => extensions.Contains(f.Extension.ToLower())).ToArray();
                if (objFiles.Length == 0)
                {
                    throw new Exception("Input file is not available");
                }
                #endregion

                #region Process File
                string strProcessFileDir = string.Empty;
                foreach (FileInfo objFile in objFiles)
                {
                    try
                    {
                        strProcessFileDir = string.Empty;
                        objLogic.FileName = objFile.Name;
                        Console.WriteLine("\nCollecting data from input file (\"" + objFile.Name + "\") for spliting...");
                        objLogic.LoadInputData(objFile);
                        Console.WriteLine("File spliting process started...\n");
                        objLogic.ProcessInputData();
                        Console.WriteLine("\nFile spliting process completed...");
                    }
                    catch (Exception ex)
                    {
                        clsLog.WriteException(ex.Message);
                    }
                    // Reached after success or failure alike, so a file that failed to split still
                    // leaves Input and is not picked up again on the next run.
                    strProcessFileDir = clsSettings.Instance.ProcessFile + Path.DirectorySeparatorChar + DateTime.Now.ToString("yyyyMMdd-hhmmss");
                    if (!Directory.Exists(strProcessFileDir))
                    {
                        Directory.CreateDirectory(strProcessFileDir);
                    }
                    try
                    {
                        File.Move(objFile.FullName, strProcessFileDir + Path.DirectorySeparatorChar + objFile.Name);
                    }
                    catch (Exception ex)
                    {
                        clsLog.WriteException(ex.Message);
                    }
                }
                #endregion
            }
            catch (Exception ex)
            {
                clsLog.WriteException(ex.Message);
            }
            finally
            {
                // Every path waits ten seconds before Main returns.
                System.Threading.Thread.Sleep(10000);
            }
        }
    }
}
