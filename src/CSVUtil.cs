/*
 * Reads a Shift_JIS comma-separated file into a DataTable whose column names come from its first
 * line, and writes a DataTable back out as Shift_JIS text with every field in double quotes.
 * readCsv logs any failure and returns null. writeCsv closes its streams and lets exceptions reach
 * the caller. CsvFormat is the quoting step writeCsv applies to each cell.
 */
using System;
using System.Text;
using System.Data;
using System.IO;
using log4net;

namespace sendho
{
    class CSVUtil

    {
        /// <summary>
        /// ログ初期化。
        /// </summary>
        private static ILog log = LogManager.GetLogger(typeof(CSVUtil));

        /// <summary>
        /// CSVファイルを読み込む
        /// </summary>
        /// <param name="path"></param>
        /// <param name="fileName">CSVファイル名</param>
        /// <returns></returns>
        public static DataTable readCsv(string path, string fileName)
        {
            DataTable dt = new DataTable();
            FileStream fs = null;
            StreamReader sr = null;
            String line = null;
            String[] tmp = null;
            bool bcontinue = true;
            try
            {
                // The path and file name are joined by plain concatenation, so path must already
                // end with a directory separator.
                string csvPath = path + fileName;
                fs = new System.IO.FileStream(csvPath, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                sr = new StreamReader(fs, System.Text.Encoding.GetEncoding("shift_jis"));
                while ((line = sr.ReadLine()) != null)
                {
                    // bcontinue is true only for the first line read, which becomes the header.
                    // Each comma-separated token is added as a column name, so the table has
                    // exactly as many columns as the first line has fields.
                    if (bcontinue)
                    {
                        tmp = line.Split(',');
                        for (int i = 0; i < tmp.Length; i++)
                        {
                            DataColumn dataColumn = new DataColumn(tmp[i]);
                            dt.Columns.Add(dataColumn);
                        }
                        bcontinue = false;
                    }
                    else
                    {
                        // Data fields fill the row by position. A line with fewer fields leaves
                        // the trailing columns empty. A line with more fields than the header
                        // makes dr[j] throw, and the catch below turns that into a null result.
                        tmp = line.Split(',');
                        DataRow dr = dt.NewRow();
                        for (int j = 0; j < tmp.Length; j++)
                        {
                            dr[j] = tmp[j];
                        }
                        dt.Rows.Add(dr);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a missing file, is logged and reported as null rather
                // than rethrown, so callers must test the result.
                log.Error(ex.Message);
                log.Error(ex.StackTrace);
                return null;
            }
            finally
            {
                if (sr != null) sr.Close();
                if (fs != null) fs.Close();
            }
            return dt;
        }

        /// <summary> 
        /// CSVファイルを出す
        /// </summary>
        /// <param name="dt">出力データ</param>
        /// <param name="fileName">CSVファイル名</param>
        /// <param name="path"></param>
        public static void writeCsv(DataTable dt, string fileName, string path)
        {
            FileStream fs = null;
            StreamWriter sw = null;
            try
            {
                string csvPath = path + fileName;
                System.IO.FileInfo cFileInfo = new System.IO.FileInfo(csvPath);
                // Missing parent directories are created first, so FileMode.Create can open the
                // path; it replaces any existing file.
                if (!cFileInfo.Directory.Exists)
                {
                    cFileInfo.Directory.Create();
                }
                fs = new System.IO.FileStream(csvPath, FileMode.Create, FileAccess.Write);
                sw = new System.IO.StreamWriter(fs, System.Text.Encoding.GetEncoding("shift_jis"));
                string rowStr = "";
                int dtCols = dt.Columns.Count;
                int dtRows = dt.Rows.Count;
                // Only Rows are written, never column names, so a caller wanting a heading line
                // must supply it as the first data row.
                for (int i = 0; i < dtRows; i++)
                {
                    rowStr = "";
                    for (int j = 0; j < dtCols; j++)
                    {
                        string cellValue = dt.Rows[i][j].ToString();
                        // Inner quotes are doubled before each cell is wrapped in quotes, so
                        // values containing commas or quotes survive; for example ab"c is written
                        // as "ab""c".
                        cellValue = string.Format("\"{0}\"", CsvFormat(cellValue));
                        rowStr += cellValue;
                        if (j < dtCols - 1)
                        {
                            rowStr += ",";
                        }
                    }
                    sw.Write(rowStr);
                    // Lines end with a bare line feed rather than the platform newline, and the
                    // last row also gets one.
                    sw.Write("\n");
                }
            }
            finally
            {
                if (sw != null) sw.Close();
                if (fs != null) fs.Close();
            }
        }

        /// <summary>
        /// Doubles every double quote in str, as CSV quoting requires. str must not be null; in
        /// writeCsv this holds because ToString on a DBNull cell yields an empty string.
        /// </summary>
        public static string CsvFormat(string str)
        {
            str = str.Replace("\"", "\"\"");
            return str;
        }
    }
}
