/*
 * Calls two helpers in-process. These are the code-to-label lookup and the CSV writer, whose file
 * is compared byte for byte.
 */
using System.Data;
using System.IO;
using System.Text;
using Xunit;

namespace sendho
{
    public class RulesTests
    {
        [Fact]
        public void GetAryListValueMatchesTheExactCodeElseGivesEmpty()
        {
            Assert.Equal("ＧＭ", CommonTools.GetAryListValue(CommonArray.aryObjectCode, "3"));
            // Codes are compared as exact strings, so a leading zero or an unknown code gives an
            // empty string.
            Assert.Equal("", CommonTools.GetAryListValue(CommonArray.aryObjectCode, "03"));
            Assert.Equal("", CommonTools.GetAryListValue(CommonArray.aryObjectCode, "4"));
        }

        [Fact]
        public void WriteCsvQuotesEveryCellAndDoublesQuotesInShiftJisWithLfEnds()
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("A");
            dt.Columns.Add("B");
            dt.Rows.Add("ホテル", "a\"b,c");
            dt.Rows.Add("", null);
            string dir = Path.Combine(Path.GetTempPath(), "sendho-csv") + "/";
            CSVUtil.writeCsv(dt, "t.csv", dir);

            // Both the empty string and the null cell come out as quoted empty fields, and every
            // row ends with a bare LF.
            byte[] expected = Encoding.GetEncoding("shift_jis").GetBytes("\"ホテル\",\"a\"\"b,c\"\n\"\",\"\"\n");
            Assert.Equal(expected, File.ReadAllBytes(dir + "t.csv"));
        }
    }
}
