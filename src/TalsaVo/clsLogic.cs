/*
 * Splits a table of annotation records into one CSV per source document and completion date.
 * LoadTemplate fills the annotator lookup once. Then, for each input file, LoadInputData reads the
 * CSV or first Excel sheet into dtInputRecords, and ProcessInputData groups its rows. For each
 * group, ProcessInputData rebuilds dtSplitRecords through AddDataTableColn, AddDataTableRecords
 * (which calls SetLabel) and GenerateOutput. The three DataTable fields carry state between these
 * calls, so ProcessInputData only works after LoadInputData.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace TalsaVo
{
    class clsLogic
    {
        #region Properties
        /// <summary>
        /// Name of the input file being processed; it is used only in the log block written for
        /// each split group.
        /// </summary>
        internal string FileName { get; set; }
        #endregion

        #region Variable
        /// <summary>
        /// Annotator template rows, searched by Annotator_Id in SetLabel to swap raw IDs for
        /// Annotator_Code.
        /// </summary>
        DataTable dtAnnotator = new DataTable();
        /// <summary>
        /// Rows of the current input file with upper-cased column names; replaced on each
        /// LoadInputData call.
        /// </summary>
        DataTable dtInputRecords = new DataTable();
        /// <summary>
        /// Output table for one group, recreated per group in ProcessInputData before its columns
        /// are added.
        /// </summary>
        DataTable dtSplitRecords = new DataTable();
        #endregion

        #region Internal Methods

        internal bool LoadTemplate()
        {
            try
            {
                // The template goes through the same CSV reader, so its header names come back
                // upper-cased and trimmed.
                dtAnnotator = ConvertCSV2DataTable(clsSettings.Instance.Template);
                

                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        internal bool LoadInputData(FileInfo objFile)
        {
            try
            {
                dtInputRecords = new DataTable();
                // Any other extension leaves an empty table with no columns.
                if (objFile.Extension.ToUpper() == ".CSV")
                {
                    dtInputRecords = ConvertCSV2DataTable(objFile.FullName);
                }
                else if (objFile.Extension.ToUpper() == ".XLSX" || objFile.Extension.ToUpper() == ".XLS")
                {
                    dtInputRecords = ReadExcel(objFile);
                }

                // Columns with these names are dropped from the input if present, and absent names
                // are skipped. Contains ignores case here.
                string[] strColumns = new string[] { "ANNOTATOR_ID", "COMMENTS", "LABEL", "LABEL2", "LABEL3", "STATUS" };
                foreach (string col in strColumns)
                {
                    if (dtInputRecords.Columns.Contains(col))
                    {
                        dtInputRecords.Columns.Remove(col);
                    }
                }
                dtInputRecords.AcceptChanges();

                return true;

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        internal void ProcessInputData()
        {
            try
            {
                // Rows are grouped by a cleaned SOURCE_DOCUMENT_URI plus the raw COMPLETEDDATE
                // value, and each group becomes one output file. The same URI with two different
                // date values yields two groups.
                var result = (from record in dtInputRecords.Rows.OfType<DataRow>()
                              group record by new
                              {
                                  // Turns the URI into a file name. Quotes, backslashes and
                                  // slashes are deleted, then Split on the platform's invalid
                                  // file-name characters plus Concat drops those too. For example,
                                  // ab/cd:ef becomes abcd:ef, then abcdef where ':' is invalid.
                                  SourceID = string.Concat(Convert.ToString(record["SOURCE_DOCUMENT_URI"]).Replace("\"", "").Replace("\\", "").Replace("/", "").Split(Path.GetInvalidFileNameChars())),
                                  CompletedDate = record["COMPLETEDDATE"]
                              } into g
                              select new
                              {
                                  SourceID = g.Key.SourceID,
                                  CompletedDate = g.Key.CompletedDate,
                                  Data = g.ToList()
                              }).ToList();
                int cnt = 0;
                foreach (var val in result)
                {
                    string strFile = string.Empty;
                    string strRowCount = string.Empty;
                    string strErrLog = string.Empty;

                    // A fresh table is needed per group: AddDataTableColn adds its columns again
                    // each time, and rows of earlier groups must not be written twice.
                    dtSplitRecords = new DataTable();
                    try
                    {
                        strFile = "Split file name : " + val.SourceID + ".csv";
                        // A group with an empty or missing completion date is reported and
                        // skipped, because the date picks the output folder.
                        if (string.IsNullOrEmpty(Convert.ToString(val.CompletedDate)))
                        {
                            throw new Exception("Completed date is not available");
                        }
                        AddDataTableColn();

                        AddDataTableRecords(val.Data);
                        GenerateOutput(Convert.ToString(val.CompletedDate), val.SourceID);
                        // Only groups whose file was written are counted, giving the written/total
                        // figure printed after the loop.
                        cnt++;
                        strRowCount = "No of records : " + Convert.ToString(dtSplitRecords.Rows.Count) + "/" + Convert.ToString(val.Data.Count);
                    }
                    catch (Exception ex)
                    {
                        // On failure, the count shows the rows added before the throw: 0/5 when
                        // the date is missing, 5/5 when only writing the file failed.
                        strRowCount = "No of records : " + Convert.ToString(dtSplitRecords.Rows.Count) + "/" + Convert.ToString(val.Data.Count);
                        strErrLog = ex.Message;
                    }
                    finally
                    {
                        // Runs for every group, so each split file, written or not, gets one log
                        // block. strErrLog stays empty on success.
                        clsLog.WriteException(strErrLog, FileName, strFile, strRowCount);
                    }
                }
                Console.WriteLine("\nTotal split files: (" + Convert.ToString(cnt) + "/" + Convert.ToString(result.Count()) + ")");
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        #endregion

        #region Private Methods 

        /// <summary>
        /// Reads a CSV by splitting each line on commas. The first line supplies column names,
        /// upper-cased and trimmed; later lines fill rows by position with untrimmed values.
        /// </summary>
        private DataTable ConvertCSV2DataTable(string strCSV)
        {
            try
            {
                DataTable dt = new DataTable();
                var dataRows = File.ReadLines(strCSV).ToList();
                for (var rowCounter = 0; rowCounter < dataRows.Count; rowCounter++)
                {
                    var line = dataRows.ElementAt(rowCounter);
                    // Commas inside each double-quoted span become the token ?*? so the split
                    // below ignores them, and each field turns the token back into commas. For
                    // a,"b,c",d the fields are a, "b,c" and d, with the quotes kept.
                    var matches = Regex.Matches(line, "\"([\\s\\S]+?)\"");
                    if (matches != null && matches.Count > 0)
                    {
                        foreach (Match val in matches)
                        {
                            line = line.Replace(val.Value, val.Value.Replace(",", "?*?"));
                        }
                    }
                    string[] strCol = line.Split(',');
                    if (rowCounter == 0)
                    {
                        for (int count = 0; count < strCol.Count(); count++)
                        {
                            // Duplicate header names make Columns.Add throw, which aborts reading
                            // the whole file.
                            dt.Columns.Add(strCol[count].Replace("?*?", ",").ToUpper().Trim());
                        }
                    }
                    else
                    {
                        DataRow dt_Row = dt.NewRow();
                        for (int count = 0; count < strCol.Count(); count++)
                        {
                            // A line with more fields than the header throws here; a shorter one
                            // leaves the remaining cells DBNull.
                            dt_Row[count] = strCol[count].Replace("?*?", ",");
                        }
                        dt.Rows.Add(dt_Row);
                    }
                }
                return dt;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Reads the first table listed in the workbook's OLE DB schema. HDR=Yes makes the first
        /// row the headers, and IMEX=1 reads mixed-type columns as text.
        /// </summary>
        private DataTable ReadExcel(FileInfo objFile)
        {
            try
            {
                string connString = string.Empty;
                DataTable dtxls = new DataTable();

                // .xls uses the Jet 4.0 provider and .xlsx the ACE 12.0 provider; the matching
                // provider must be installed for Open to succeed.
                if (objFile.Extension.ToLower().CompareTo(".xls") == 0)
                {
                    connString = "provider=Microsoft.Jet.OLEDB.4.0;Data Source="
                               + objFile.FullName + ";Extended Properties='Excel 8.0;HDR=Yes;IMEX=1';";
                }
                else
                {
                    connString = "Provider=Microsoft.ACE.OLEDB.12.0;Data Source="
                               + objFile.FullName + ";Extended Properties='Excel 12.0;HDR=Yes;IMEX=1';";
                }
                using (OleDbConnection conn = new OleDbConnection(connString))
                {
                    conn.Open();
                    DataTable dtSchema = conn.GetOleDbSchemaTable(OleDbSchemaGuid.Tables,
                                             new object[] { null, null, null, "TABLE" });

                    string strSheetName = dtSchema.Rows[0].Field<string>("TABLE_NAME");
                    OleDbDataAdapter oda = new OleDbDataAdapter("select * from [" + strSheetName + "]", conn);
                    oda.Fill(dtxls);

                    // Header names are upper-cased and trimmed like the CSV reader's, so later
                    // lookups by name behave the same for both formats.
                    for (int i = 0; i < dtxls.Columns.Count; i++)
                    {
                        dtxls.Columns[i].ColumnName = dtxls.Columns[i].ColumnName.ToUpper().Trim();
                    }
                }
                return dtxls;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Builds the output columns in the order of this list. A listed column is added if the
        /// input has it, while the adjudicator and per-annotator label columns are always added for
        /// SetLabel to fill. AddDataTableRecords later removes the unused label groups.
        /// </summary>
        private void AddDataTableColn()
        {
            if (dtInputRecords.Columns != null && dtInputRecords.Columns.Count > 0)
            {

                string[] strColumns = new string[] {"BATCH_ID" , "BATCH_UUID", "DOCUMENT_UUID", "FILE_UUID" , "TEXT_UUID",
                "TEXT_ID", "ROW_ID" , "SECTION" , "TEXT", "ADJ_LABEL" , "ADJ_LABEL2", "ADJ_LABEL3" , "ADJ_COMMENTS",
                "ADJ_ANNOTATOR_ID" , "LABEL_ANNOTATOR1"  , "LABEL2_ANNOTATOR1"  , "LABEL3_ANNOTATOR1"  , "COMMENTS_ANNOTATOR1",
                "ANNOTATOR_ID_ANNOTATOR1" , "LABEL_ANNOTATOR2" , "LABEL2_ANNOTATOR2" , "LABEL3_ANNOTATOR2" , "COMMENTS_ANNOTATOR2" ,
                "ANNOTATOR_ID_ANNOTATOR2" , "LABEL_ANNOTATOR3" , "LABEL2_ANNOTATOR3" , "LABEL3_ANNOTATOR3" , "COMMENTS_ANNOTATOR3" ,
                "ANNOTATOR_ID_ANNOTATOR3" , "TASK" , "TIMESTAMP_DELIVERED_TO_VENDOR" , "TIMESTAMP_VENDOR_DELIVERY", "DOCUMENT_TYPE" ,
                "SECTOR", "SOURCE_DOCUMENT_URI"}; 

                foreach (string col in strColumns)
                {
                    if (dtInputRecords.Columns.Contains(col) 
                                            || col == "ADJ_LABEL" || col == "ADJ_LABEL2" || col == "ADJ_LABEL3" || col == "ADJ_COMMENTS"
                                            || col == "ADJ_ANNOTATOR_ID" || col == "LABEL_ANNOTATOR1" || col == "LABEL2_ANNOTATOR1" || col == "LABEL3_ANNOTATOR1"
                                            || col == "COMMENTS_ANNOTATOR1" || col == "ANNOTATOR_ID_ANNOTATOR1" || col == "LABEL_ANNOTATOR2" || col == "LABEL2_ANNOTATOR2"
                                            || col == "LABEL3_ANNOTATOR2" || col == "COMMENTS_ANNOTATOR2" || col == "ANNOTATOR_ID_ANNOTATOR2" || col == "LABEL_ANNOTATOR3"
                                            || col == "LABEL2_ANNOTATOR3" || col == "LABEL3_ANNOTATOR3" || col == "COMMENTS_ANNOTATOR3" || col == "ANNOTATOR_ID_ANNOTATOR3")
                    {
                        dtSplitRecords.Columns.Add(col);
                    }
                }
            }
        }

        /// <summary>
        /// Copies each group row into the output table. The four category columns go through
        /// SetLabel; every other input column with a same-named output column is copied as is,
        /// except COMPLETEDDATE.
        /// </summary>
        private void AddDataTableRecords(List<DataRow> lstRows)//Group data by file
        {
            foreach (DataRow row in lstRows)
            {
                DataRow rowSplit = dtSplitRecords.NewRow();
                foreach (DataColumn colnInput in dtInputRecords.Columns)
                {
                    if (colnInput.ColumnName.Equals("ARBITRATOR_CATEGORY")
                        || colnInput.ColumnName.Equals("ANNOTATOR_0_CATEGORY")
                        || colnInput.ColumnName.Equals("ANNOTATOR_1_CATEGORY")
                        || colnInput.ColumnName.Equals("ANNOTATOR_2_CATEGORY"))
                    {
                        SetLabel(ref rowSplit, row, colnInput.ColumnName);
                    }
                    else if (!colnInput.ColumnName.Equals("COMPLETEDDATE") 
                            && dtSplitRecords.Columns.Contains(colnInput.ColumnName))
                    {
                        rowSplit[colnInput.ColumnName] = row[colnInput.ColumnName];
                    }
                }
                dtSplitRecords.Rows.Add(rowSplit);
            }
            //To Remove Empty column
            if (!dtInputRecords.Columns.Contains("ARBITRATOR_CATEGORY"))
            {
                // Each block of derived columns stays only if its source category column exists in
                // the input. An input without ANNOTATOR_2_CATEGORY, for example, gets no
                // *_ANNOTATOR3 columns.
                dtSplitRecords.Columns.Remove("ADJ_LABEL");
                dtSplitRecords.Columns.Remove("ADJ_LABEL2");
                dtSplitRecords.Columns.Remove("ADJ_LABEL3");
                dtSplitRecords.Columns.Remove("ADJ_COMMENTS");
                dtSplitRecords.Columns.Remove("ADJ_ANNOTATOR_ID");
            }
            if (!dtInputRecords.Columns.Contains("ANNOTATOR_0_CATEGORY"))
            {
                dtSplitRecords.Columns.Remove("LABEL_ANNOTATOR1");
                dtSplitRecords.Columns.Remove("LABEL2_ANNOTATOR1");
                dtSplitRecords.Columns.Remove("LABEL3_ANNOTATOR1");
                dtSplitRecords.Columns.Remove("COMMENTS_ANNOTATOR1");
                dtSplitRecords.Columns.Remove("ANNOTATOR_ID_ANNOTATOR1");
            }
            if (!dtInputRecords.Columns.Contains("ANNOTATOR_1_CATEGORY"))
            {
                dtSplitRecords.Columns.Remove("LABEL_ANNOTATOR2");
                dtSplitRecords.Columns.Remove("LABEL2_ANNOTATOR2");
                dtSplitRecords.Columns.Remove("LABEL3_ANNOTATOR2");
                dtSplitRecords.Columns.Remove("COMMENTS_ANNOTATOR2");
                dtSplitRecords.Columns.Remove("ANNOTATOR_ID_ANNOTATOR2");
            }
            if (!dtInputRecords.Columns.Contains("ANNOTATOR_2_CATEGORY"))
            {
                dtSplitRecords.Columns.Remove("LABEL_ANNOTATOR3");
                dtSplitRecords.Columns.Remove("LABEL2_ANNOTATOR3");
                dtSplitRecords.Columns.Remove("LABEL3_ANNOTATOR3");
                dtSplitRecords.Columns.Remove("COMMENTS_ANNOTATOR3");
                dtSplitRecords.Columns.Remove("ANNOTATOR_ID_ANNOTATOR3");
            }
        }

        /// <summary>
        /// Fills one group of output columns from a category column. The first |-separated part
        /// goes to the first label and the next parts to the second and third. The matching ID
        /// column gets the template's Annotator_Code, or the raw ID when the template has no match.
        /// </summary>
        private void SetLabel(ref DataRow drSplit, DataRow drInput, string strColName)
        {
            string strCategory = string.Empty;
            string strLabel1 = string.Empty;
            string strLabel2 = string.Empty;
            string strLabel3 = string.Empty;
            string strAnnId = string.Empty;
            string strEmpId = string.Empty;

            strCategory = Convert.ToString(drInput[strColName]).Trim();
            // The adjudication columns stay empty when every annotator category present equals the
            // arbitrator's: X against X and X skips them, while one Y among them fills them. If no
            // annotator category column exists, they are always filled.
            if (strColName.Equals("ARBITRATOR_CATEGORY"))
            {
                List<string> lstAnnotator = new List<string>();
                string strAname = string.Empty;
                for (int annotator = 0; annotator <= 2; annotator++)
                {
                    strAname = "ANNOTATOR_" + Convert.ToString(annotator) + "_CATEGORY";
                    if (drInput.Table.Columns.Contains(strAname))
                    {
                        lstAnnotator.Add(Convert.ToString(drInput[strAname]).Trim());
                    }
                }
                if (lstAnnotator != null && lstAnnotator.Count > 0)
                {
                    List<string> lstCnt = lstAnnotator.Where(objAnnotator => objAnnotator == strCategory).ToList();
                    if (lstAnnotator.Count == lstCnt.Count)
                    {
                        return;
                    }
                }
                strLabel1 = "ADJ_LABEL";
                strLabel2 = "ADJ_LABEL2";
                strLabel3 = "ADJ_LABEL3";
                strAnnId = "ADJ_ANNOTATOR_ID";
                strEmpId = Convert.ToString(drInput["ARBITRATOR_ID"]);
            }
            else if (strColName.Equals("ANNOTATOR_0_CATEGORY"))
            {
                strLabel1 = "LABEL_ANNOTATOR1";
                strLabel2 = "LABEL2_ANNOTATOR1";
                strLabel3 = "LABEL3_ANNOTATOR1";
                strAnnId = "ANNOTATOR_ID_ANNOTATOR1";
                strEmpId = Convert.ToString(drInput["ANNOTATOR_0_ID"]);
            }
            else if (strColName.Equals("ANNOTATOR_1_CATEGORY"))
            {
                strLabel1 = "LABEL_ANNOTATOR2";
                strLabel2 = "LABEL2_ANNOTATOR2";
                strLabel3 = "LABEL3_ANNOTATOR2";
                strAnnId = "ANNOTATOR_ID_ANNOTATOR2";
                strEmpId = Convert.ToString(drInput["ANNOTATOR_1_ID"]);
            }
            else if (strColName.Equals("ANNOTATOR_2_CATEGORY"))
            {
                strLabel1 = "LABEL_ANNOTATOR3";
                strLabel2 = "LABEL2_ANNOTATOR3";
                strLabel3 = "LABEL3_ANNOTATOR3";
                strAnnId = "ANNOTATOR_ID_ANNOTATOR3";
                strEmpId = Convert.ToString(drInput["ANNOTATOR_2_ID"]);
            }
            else
            {
                return;
            }

            strCategory = strCategory.Trim();
            // An empty category leaves all three labels unset, but the ID below is still recorded.
            if (!string.IsNullOrEmpty(strCategory))
            {
                // Label 1 is the text before the first | or the whole string when there is none,
                // so both A|B|C and A give A.
                Regex objExpr = new Regex(@"(([\s\S]+?)\|[\s\S]+)|([\s\S]+)");
                Match objMatch = objExpr.Match(strCategory);
                if (objMatch.Success)
                {
                    drSplit[strLabel1] = !string.IsNullOrEmpty(objMatch.Groups[2].Value) ? objMatch.Groups[2].Value : objMatch.Groups[3].Value;
                }

                // The first alternative needs two bars: A|B|C|D gives B and C|D, because the last
                // part keeps any further bars. With one bar, the second alternative gives B for
                // A|B and sets label 3 to an empty string. With no bar nothing matches and labels
                // 2 and 3 stay DBNull.
                objExpr = new Regex(@"(([\s\S]+?)\|([\s\S]+?)\|([\s\S]+))|(([\s\S]+?)\|([\s\S]+))");
                objMatch = objExpr.Match(strCategory);
                if (objMatch.Success)
                {
                    drSplit[strLabel2] = !string.IsNullOrEmpty(objMatch.Groups[3].Value) ? objMatch.Groups[3].Value : objMatch.Groups[7].Value;
                    drSplit[strLabel3] = objMatch.Groups[4].Value;
                }
            }
            strEmpId = strEmpId.Trim();
            if (!string.IsNullOrEmpty(strEmpId))
            {
                drSplit[strAnnId] = strEmpId;

                // Single quotes are doubled for the Select filter syntax, and only the first
                // matching template row is used.
                DataRow dr = dtAnnotator.Select("Annotator_Id='" + strEmpId.Replace("'", "''") + "'").FirstOrDefault();
                if (dr != null)
                {
                    drSplit[strAnnId] = dr.Field<string>("Annotator_Code");
                }
            }
        }

        private void GenerateOutput(string strCompleteDate ,string strFileName)
        {
            try
            {
                List<string> lstSplitRecord = new List<string>();
                dtSplitRecords.AcceptChanges();
                string strGetCols = string.Empty;
                for (int col1 = 0; col1 < dtSplitRecords.Columns.Count; col1++)
                {
                    // Annotator suffixes are stripped from header names, so LABEL_ANNOTATOR1 and
                    // LABEL_ANNOTATOR2 both appear as LABEL, and ANNOTATOR_ID_ANNOTATOR2 as
                    // ANNOTATOR_ID; only column order tells them apart.
                    strGetCols = strGetCols + Regex.Replace(dtSplitRecords.Columns[col1].ColumnName, @"(\S+?)_ANNOTATOR\d", "$1");
                    if (col1 < dtSplitRecords.Columns.Count - 1)
                    {
                        strGetCols = strGetCols + ",";
                    }
                }
                lstSplitRecord.Add(strGetCols);

                foreach (DataRow row in dtSplitRecords.Rows)
                {
                    strGetCols = string.Empty;
                    for (int col2 = 0; col2 < row.ItemArray.Length; col2++)
                    {
                        string strValue = Convert.ToString(row.ItemArray[col2]);
                        // A value with a comma is wrapped in quotes with inner quotes doubled,
                        // unless it already starts and ends with a quote, as quoted CSV input
                        // fields do. Values without commas are written unchanged.
                        strGetCols = strGetCols + (strValue.Contains(",") && !(strValue.StartsWith("\"") && strValue.EndsWith("\"")) ? "\"" + strValue.Replace("\"", "\"\"") + "\"" : strValue);
                        if (col2 < row.ItemArray.Length - 1)
                        {
                            strGetCols = strGetCols + ",";
                        }
                    }
                    lstSplitRecord.Add(strGetCols);
                }

                // Only the first d/d/dddd run in the value is kept, so a trailing time is dropped.
                // With no such run the value becomes empty and the check below throws.
                strCompleteDate = Regex.Match(strCompleteDate, @"\d{1,2}\/\d{1,2}\/\d{4}").Value;
                var strDateParts = strCompleteDate.Split('/');
                if (strDateParts == null || strDateParts.Length != 3 || !(strDateParts[0].Length == 1 || strDateParts[0].Length == 2)
                    || !(strDateParts[1].Length == 1 || strDateParts[1].Length == 2) || strDateParts[2].Length != 4)
                {
                    throw new Exception("Complete date format is worng.");
                }

                // Convert.ToDateTime reads the kept text with the current culture, so whether the
                // first number is the month or the day depends on the machine.
                string strOutputPath = clsSettings.Instance.Output + Path.DirectorySeparatorChar + Convert.ToDateTime(strCompleteDate).ToString("yyyyMMdd");
                if (!Directory.Exists(strOutputPath))
                {
                    Directory.CreateDirectory(strOutputPath);
                }
                strOutputPath = strOutputPath + Path.DirectorySeparatorChar + strFileName + ".csv";

                // Two groups that map to the same date folder and file name, or a rerun over the
                // same input, throw here and are logged as failed.
                if (File.Exists(strOutputPath))
                {
                    throw new Exception("Output already exist.");
                }
                // Creates the empty file before the header and rows are appended.
                File.WriteAllText(strOutputPath, "");
                File.AppendAllLines(strOutputPath, lstSplitRecord);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        #endregion
    }
}
