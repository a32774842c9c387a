/*
 * Runs the built SendHO.exe end to end and checks what it mails. Seed resets the database through
 * Sql, RunSendHO empties the Maildir and runs a fresh copy of the build under mono, and the
 * asserts then read the single delivered message from the Maildir. All tests share the database
 * tables, /tmp/sendho/exe and the Maildir, so each test seeds first and relies on RunSendHO to
 * clear the previous run's mail.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using MimeKit;
using Npgsql;
using Xunit;

namespace sendho
{
    /// <summary>
    /// Runs the built SendHO.exe as README.md starts it, against the PostgreSQL and SMTP stand-in
    /// that test.sh starts. One class, so its tests never run at the same time.
    /// </summary>
    public class JobTests
    {
        static readonly string TestBin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Goes five folders up from the test output folder. For example,
        /// tests/SendHO.Tests/bin/Debug/net48/ leads to the repository root.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(TestBin, "../../../../.."));
        /// <summary>
        /// Parent.Name is the build configuration folder of the test output, such as Debug, so the
        /// program is taken from the same configuration under src/bin.
        /// </summary>
        static readonly string ExeDir = Path.Combine(Root, "src", "bin", new DirectoryInfo(TestBin).Parent.Name, "net48");
        static readonly string NewMail = "/tmp/sendho/Maildir/new";

        [Fact]
        public void MailsTodaysHistoryAsShiftJisCsvToEveryActiveEmployee()
        {
            Seed();
            string dir = RunSendHO(null);

            DateTime now = DateTime.Now;
            // Single throws unless exactly one mail file arrived.
            MimeMessage mail = MimeMessage.Load(Directory.GetFiles(NewMail).Single());
            // Recipients are read from the X-RcptTo header and sorted, so the order the program
            // uses does not matter. From Seed, the deleted employee, the STATUS 2 employee and the
            // one with an empty mail must all be left out.
            string[] rcpt = mail.Headers["X-RcptTo"].Split(',').Select(a => a.Trim()).OrderBy(a => a).ToArray();
            Assert.Equal(new[] { "sato@example.com", "yamada@example.com" }, rcpt);
            // An empty To header shows that recipients are not exposed to each other.
            Assert.Empty(mail.To);
            Assert.Equal(IniValue("MailFromDisplayName"), mail.From.Mailboxes.Single().Name);
            Assert.Equal(now.ToString("yyyy年MM月dd日") + "　対応履歴データ", mail.Subject);

            MimePart csv = mail.Attachments.OfType<MimePart>().Single();
            Assert.Equal("対応履歴_" + now.ToString("yyyyMMdd") + ".csv", csv.FileName);
            MemoryStream bytes = new MemoryStream();
            csv.Content.DecodeTo(bytes);
            // The text is split on LF only. The trailing empty element comes from the LF that ends
            // the last row.
            string[] lines = Encoding.GetEncoding("shift_jis").GetString(bytes.ToArray()).Split('\n');
            // Rows are expected by hotel ID and then by visit time within a hotel, which is why
            // history 3 comes before history 2. The row entered a day earlier and the row with the
            // delete flag set must not appear. Null columns become empty quoted cells.
            Assert.Equal(new[]
            {
                "\"ホテルID\",\"ホテル名\",\"対応履歴ID\",\"対応日時\",\"担当名\",\"群分類\",\"顧客分類\",\"対象コード\",\"対応分類\",\"対応コード\",\"戦略コード\",\"相手\",\"手段\",\"同行者１\",\"同行者２\",\"対象サービス\",\"プラン名称\",\"対応詳細\",\"顧客の痛点\",\"顧客要望と営業判断\",\"次回アクションと期限\"",
                "\"10\",\"ホテル青葉\",\"3\",\"2026/12/02 09:00\",\"佐藤花子\",\"A群\",\"分類S\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\"",
                "\"10\",\"ホテル青葉\",\"2\",\"2026/12/02 15:00\",\"佐藤花子\",\"A群\",\"分類S\",\"社長・担当役員\",\"商談外\",\"新規営業\",\"群戦略\",\"GM\",\"架電\",\"山田太郎\",\"なし\",\"\",\"\",\"m1\",\"\",\"\",\"\"",
                "\"20\",\"ホテル桜\",\"1\",\"2026/12/01 10:00\",\"山田太郎\",\"A群\",\"見込客\",\"ＧＭ\",\"商談\",\"新商品の提案\",\"高価値戦略（3000万超）\",\"支配人\",\"訪問\",\"なし\",\"佐藤花子\",\"メーカーA\",\"MODEL-1\",\"言った \"\"はい\"\"\",\"痛点\",\"要望\",\"次回\"",
                ""
            }, lines);
            // The program's temp folder must be left empty after the run.
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(dir, "temp")));
        }

        [Fact]
        public void EmptyRequiredIniValueIsLoggedAndNothingIsSent()
        {
            Seed();
            string dir = RunSendHO("MailFromDisplayName");

            Assert.Contains("ini value error: MailFromDisplayName is empty", File.ReadAllText(Path.Combine(dir, "SendHO.log")));
            Assert.Empty(Directory.GetFiles(NewMail));
        }

        [Fact]
        public void DayWithNoRowsEnteredSendsNothing()
        {
            Seed();
            // Removes exactly the rows that count as today's live entries, leaving only the
            // past-day and deleted rows.
            Sql("DELETE FROM TBL_HOTEL_HISTORY_O WHERE DELETE_FLAG = 0 AND ENTRY_DATE >= current_date");
            RunSendHO(null);

            Assert.Empty(Directory.GetFiles(NewMail));
        }

        /// <summary>
        /// Copies the built program to /tmp/sendho/exe, empties emptyKey in its SendHO.ini,
        /// runs it with MONO_IOMAP=all mono and returns the folder.
        /// </summary>
        static string RunSendHO(string emptyKey)
        {
            // Clears old mail so that Single and Empty see only this run's output.
            foreach (string old in Directory.GetFiles(NewMail))
            {
                File.Delete(old);
            }
            // Replaces the folder each run so that an ini edited by an earlier test cannot leak
            // into this one.
            string dir = "/tmp/sendho/exe";
            if (Directory.Exists(dir))
            {
                Directory.Delete(dir, true);
            }
            Directory.CreateDirectory(dir);
            foreach (string file in Directory.GetFiles(ExeDir))
            {
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            }
            string ini = Path.Combine(dir, "SendHO.ini");
            // When emptyKey is null, the prefix is just "=", so ordinary key=value lines pass
            // through unchanged.
            File.WriteAllLines(ini, File.ReadAllLines(ini).Select(l => l.StartsWith(emptyKey + "=") ? emptyKey + "=" : l));

            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(dir, "SendHO.exe") + "\"");
            start.UseShellExecute = false;
            // Lets Mono resolve Windows-style separators and letter case in the program's paths.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process run = Process.Start(start))
            {
                // Waits up to two minutes, and the test fails if the process has not exited by
                // then.
                Assert.True(run.WaitForExit(120000), "SendHO.exe did not end");
            }
            return dir;
        }

        static string IniValue(string key)
        {
            // Reads the source ini rather than the run copy, so the original value is returned
            // even after RunSendHO blanked it.
            string line = File.ReadAllLines(Path.Combine(Root, "src", "SendHO.ini")).Single(l => l.StartsWith(key + "="));
            return line.Substring(key.Length + 1);
        }

        static void Sql(string sql, params object[] values)
        {
            using (NpgsqlConnection con = new NpgsqlConnection(IniValue("DB")))
            using (NpgsqlCommand cmd = new NpgsqlCommand(sql, con))
            {
                for (int i = 0; i < values.Length; i++)
                {
                    // Parameters are named p0, p1 and so on to match the @p placeholders. A null
                    // value is sent as DBNull.
                    cmd.Parameters.AddWithValue("p" + i, values[i] ?? DBNull.Value);
                }
                con.Open();
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Two hotels' rows entered today, one entered yesterday, one deleted; employees active,
        /// deleted, with STATUS 2 and with an empty mail.
        /// </summary>
        static void Seed()
        {
            // Empties all five tables, so every test starts from the same rows.
            Sql("TRUNCATE MST_GROUP_E, MST_HOTEL_E, MST_EMPLOYEE, MST_EQUIPMENT_E, TBL_HOTEL_HISTORY_O");
            Sql("INSERT INTO MST_GROUP_E VALUES (@p0, @p1, 0)", 1, "A群");
            Sql("INSERT INTO MST_HOTEL_E VALUES (@p0, @p1, @p2, 1, 0), (@p3, @p4, @p5, 1, 0)", 10, "ホテル青葉", 1, 20, "ホテル桜", 4);
            Sql("INSERT INTO MST_EQUIPMENT_E VALUES (@p0, 21, @p1, @p2, 0)", 100, "メーカーA", "MODEL-1");
            Sql("INSERT INTO MST_EMPLOYEE VALUES (1, @p0, @p1, 1, 0), (2, @p2, @p3, 1, 0), (3, @p4, @p5, 1, 1), (4, @p6, @p7, 2, 0), (5, @p8, @p9, 1, 0)",
                "山田太郎", "yamada@example.com", "佐藤花子", "sato@example.com", "鈴木", "deleted@example.com", "田中", "status2@example.com", "高橋", "");
            // The last column is set to now() minus @p19 days, so 0 means entered today and 1
            // means entered a day earlier.
            string history = "INSERT INTO TBL_HOTEL_HISTORY_O VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11, @p12, @p13, @p14, @p15, @p16, @p17, @p18, now() - @p19 * interval '1 day')";
            // The embedded quotes check that the CSV writer doubles them.
            Sql(history, 1, 20, new DateTime(2026, 12, 1, 10, 0, 0), 1, 3, 1, 23, 2, 0, 2, "支配人", 5, 100, "P", "言った \"はい\"", "痛点", "要望", "次回", 0, 0);
            Sql(history, 2, 10, new DateTime(2026, 12, 2, 15, 0, 0), 2, 1, 3, 1, 1, 1, 0, "GM", 1, null, null, "m1", null, null, null, 0, 0);
            Sql(history, 3, 10, new DateTime(2026, 12, 2, 9, 0, 0), 2, null, null, null, null, 3, null, null, null, null, null, null, null, null, null, 0, 0);
            // Its final value of 1 dates this row a day back.
            Sql(history, 4, 10, new DateTime(2026, 12, 2, 8, 0, 0), 1, 1, 1, 1, 1, 0, 0, "old", 1, null, null, "yesterday", null, null, null, 0, 1);
            // Its second-to-last value of 1 is the flag that marks this row deleted.
            Sql(history, 5, 10, new DateTime(2026, 12, 2, 8, 30, 0), 1, 1, 1, 1, 1, 0, 0, "gone", 1, null, null, "deleted", null, null, null, 1, 0);
        }
    }
}
