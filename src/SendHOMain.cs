/*
 * Runs the daily report batch. Main hands control to SendHOExecute.Execute, which loads settings
 * from the ini file into a Hashtable and builds and mails the report only if every required
 * setting is present. SendHO reads today's contact history, maps stored codes to display names
 * through CommonArray, and writes a Shift_JIS CSV with a heading row into a timestamped temporary
 * folder. It then sends the CSV as an attachment to every active employee with a mail address. The
 * settings table is shared by all steps: database access and SendMailManager both read from it.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.IO;
using System.Collections;
using log4net;

namespace sendho
{
    /// <summary> 
    /// アーキテクチャ名称: ホテル情報管理システム
    /// ファイル名称 : SendHOMain.cs
    /// バージョン : Ver 1.0.0
    /// </summary>
    class SendHOMain
    {
        /// <summary> 
        /// メインです。
        /// </summary>
        /// <param name="args"> パラメータ。 </param>
        static void Main(string[] args)
        {
            SendHOExecute sendHO = new SendHOExecute();
            // Execute handles its own errors, so the process ends normally even when the report
            // fails.
            sendHO.Execute();
        }
    }

    class SendHOExecute
    {
        /// <summary> 
        ///　ini内容
        /// </summary>
        Hashtable iniValues;

        /// <summary>
        /// iniValues
        /// </summary>
        public Hashtable IniValues
        {
            set { this.iniValues = value; }
            get { return this.iniValues; }

        }

        /// <summary> 
        /// ログ初期化。
        /// </summary>
        private ILog log = LogManager.GetLogger(typeof(SendHOExecute));
        /// <summary>
        /// 日報生成用一次保存先のディレクトリを指定する
        /// </summary>
        public string TEMP_DIR = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + @"temp\";
        /// <summary> 
        /// 呼ぶ時処理
        /// </summary>
        public void Execute()
        {
            log.Info("Execute start");
            try
            {
                // A missing required setting has already been logged here, so the run stops
                // without touching the database.
                if (!GetIniValues())
                {
                    return;
                }
                SendHO();
            }
            catch (Exception ex)
            {
                // Any exception from the database, file or mail steps is logged in full here and
                // not rethrown.
                log.Error(ex.ToString());
            }
            finally
            {
                log.Info("Execute end");
            }
        }

        /// <summary> 
        /// INIファイルで読み込む
        /// </summary>
        /// <returns>読込成功の場合true</returns>
        private bool GetIniValues()
        {
            // A new table is built on each call, so Add never meets a key left over from an
            // earlier call.
            IniValues = new Hashtable();
            IniUtil dataIni = new IniUtil();

            // データベース
            string sDB = dataIni.Read("setting", "DB");
            // DB, CSVFileName, MailServer, MailFrom, MailFromDisplayName and MailUser must be
            // non-empty. The first empty one is logged and loading ends with false.
            if ("".Equals(sDB))
            {
                log.Error("ini value error: DB is empty");
                return false;
            }
            IniValues.Add("DB", sDB);

            // CSVファイル名
            string sCSVFileName = dataIni.Read("setting", "CSVFileName");
            if ("".Equals(sCSVFileName))
            {
                log.Error("ini value error: CSVFileName is empty");
                return false;
            }
            IniValues.Add("CSVFileName", sCSVFileName);

            // MAILサーバ
            string sMailSvr = dataIni.Read("setting", "MailServer");
            if ("".Equals(sMailSvr))
            {
                log.Error("ini value error: MailServer is empty");
                return false;
            }
            IniValues.Add("MailServer", sMailSvr);

            // MAILサーバポート
            string sMailSvrport = dataIni.Read("setting", "MailServerPort");
            // MailServerPort may be empty; SendMailManager then keeps the client's default port.
            IniValues.Add("MailServerPort", sMailSvrport);

            // MAIL送信元
            string sMailFrom = dataIni.Read("setting", "MailFrom");
            if ("".Equals(sMailFrom))
            {
                log.Error("ini value error: MailFrom is empty");
                return false;
            }
            IniValues.Add("MailFrom", sMailFrom);

            // MAIL送信元表示名
            string sMailFromDisplayName = dataIni.Read("setting", "MailFromDisplayName");
            if ("".Equals(sMailFromDisplayName))
            {
                log.Error("ini value error: MailFromDisplayName is empty");
                return false;
            }
            IniValues.Add("MailFromDisplayName", sMailFromDisplayName);

            // MAILユーザ
            string sMailUser = dataIni.Read("setting", "MailUser");
            if ("".Equals(sMailUser))
            {
                log.Error("ini value error: MailUser is empty");
                return false;
            }
            IniValues.Add("MailUser", sMailUser);

            // MAILパス
            string sMailPass = dataIni.Read("setting", "MailPass");
            // MailPass may be empty and is stored as read.
            IniValues.Add("MailPass", sMailPass);

            return true;
        }

        /// <summary> 
        /// ホテル対応履歴情報を取得する
        /// </summary>
        /// <returns>ホテル対応履歴情報</returns>
        private DataTable GetHotelHistoryInfo()
        {
            DBManager dbManager = new DBManager();
            try
            {
                // Each query uses its own connection, opened from the DB setting and closed in
                // finally whether the query succeeded or threw. No transaction is opened for these
                // reads.
                dbManager.OpenConnection(IniValues["DB"].ToString());
                return new SendHOBE().GetHotelHistoryInfo(dbManager);
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // Close swallows its own errors, so a failed close cannot replace the query
                // exception being rethrown.
                dbManager.Close();
            }
        }

        /// <summary> 
        /// メール送信先情報を取得する
        /// </summary>
        /// <returns>メール送信先情報</returns>
        private DataTable GetMailInfo()
        {
            DBManager dbManager = new DBManager();
            try
            {
                dbManager.OpenConnection(IniValues["DB"].ToString());
                return new SendHOBE().GetMailInfo(dbManager);
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                dbManager.Close();
            }
        }

        /// <summary>
        /// 対応履歴CSVを作成してメールで送信する
        /// </summary>
        private void SendHO()
        {
            // データ情報
            DataTable dt = GetHotelHistoryInfo();

            //　個別対応履歴情報
            if (dt.Rows.Count <= 0)
            {
                // With no entries today, nothing is written or mailed.
                return;
            }
            DateTime datenow = DateTime.Now;

            // The subfolder is named from the current time to the second, so runs started in
            // different seconds never share a folder.
            string Temp_Folder = TEMP_DIR + datenow.ToString("yyyyMMddHHmmss") + @"\";
            // ホテル対応履歴情報
            DataTable dtCsv = CreateCSVTable();
            // CSV作成
            foreach (DataRow dr in dt.Rows)
            {
                // Each history row is copied into a string-typed CSV row. Code columns are
                // replaced by display names through GetAryListValue, and a code with no table
                // entry becomes an empty cell.
                DataRow drcsv = dtCsv.NewRow();
                drcsv["HOTEL_ID"] = dr["HOTEL_ID"];
                drcsv["HOTEL_NAME"] = dr["HOTEL_NAME"];
                drcsv["HOTEL_HISTORY_O_ID"] = dr["HOTEL_HISTORY_O_ID"];
                drcsv["O_DATE"] = dr["O_DATE"];
                drcsv["O_CHARGE_NAME"] = dr["O_CHARGE_NAME"];
                drcsv["GROUP_SHOW"] = dr["GROUP_SHOW"];
                // Each code column is looked up in the table paired with it here, for example
                // SHOP_ID in aryCustomerType and O_COLLECT_RANK in aryCustomOCode.
                drcsv["SHOP_ID"] = CommonTools.GetAryListValue(CommonArray.aryCustomerType, dr["SHOP_ID"].ToString());
                drcsv["O_OBJECT_CODE"] = CommonTools.GetAryListValue(CommonArray.aryObjectCode, dr["O_OBJECT_CODE"].ToString());
                drcsv["O_RESPONSE_CLASS"] = CommonTools.GetAryListValue(CommonArray.aryResponseClass, dr["O_RESPONSE_CLASS"].ToString());
                drcsv["O_COLLECT_RANK"] = CommonTools.GetAryListValue(CommonArray.aryCustomOCode, dr["O_COLLECT_RANK"].ToString());
                drcsv["O_PROPOSAL_CODE"] = CommonTools.GetAryListValue(CommonArray.aryProposalOCode, dr["O_PROPOSAL_CODE"].ToString());
                drcsv["O_OPPOSITE"] = dr["O_OPPOSITE"];
                drcsv["O_METHOD"] = CommonTools.GetAryListValue(CommonArray.aryMethod, dr["O_METHOD"].ToString());
                // A companion ID of 0 is written as なし. Any other ID copies the joined name, which
                // leaves an empty cell when that employee is missing or deleted.
                if (dr["O_COMPANION1_ID"].ToString() == "0")
                {
                    drcsv["O_COMPANION1"] = "なし";
                }
                else
                {
                    drcsv["O_COMPANION1"] = dr["O_COMPANION1"];
                }
                if (dr["O_COMPANION2_ID"].ToString() == "0")
                {
                    drcsv["O_COMPANION2"] = "なし";
                }
                else
                {
                    drcsv["O_COMPANION2"] = dr["O_COMPANION2"];
                }
                drcsv["O_HUB_USE"] = dr["O_HUB_USE"];
                drcsv["O_HUB_PLAN"] = dr["O_HUB_PLAN"];
                drcsv["O_MEMO1"] = dr["O_MEMO1"];
                drcsv["O_MEMO2"] = dr["O_MEMO2"];
                drcsv["O_MEMO3"] = dr["O_MEMO3"];
                drcsv["O_MEMO4"] = dr["O_MEMO4"];

                dtCsv.Rows.Add(drcsv);
            }
            // writeCsv writes only data rows, so the headings are built as an ordinary row and
            // inserted at index 0 to become the first line. The 21 headings fill the 21 columns by
            // position, in CreateCSVTable's order.
            DataRow dr_title = dtCsv.NewRow();
            int cnt = 0;
            dr_title[cnt++] = "ホテルID";
            dr_title[cnt++] = "ホテル名";
            dr_title[cnt++] = "対応履歴ID";
            dr_title[cnt++] = "対応日時";
            dr_title[cnt++] = "担当名";
            dr_title[cnt++] = "群分類";
            dr_title[cnt++] = "顧客分類";
            dr_title[cnt++] = "対象コード";
            dr_title[cnt++] = "対応分類";
            dr_title[cnt++] = "対応コード";
            dr_title[cnt++] = "戦略コード";
            dr_title[cnt++] = "相手";
            dr_title[cnt++] = "手段";
            dr_title[cnt++] = "同行者１";
            dr_title[cnt++] = "同行者２";
            dr_title[cnt++] = "対象サービス";
            dr_title[cnt++] = "プラン名称";
            dr_title[cnt++] = "対応詳細";
            dr_title[cnt++] = "顧客の痛点";
            dr_title[cnt++] = "顧客要望と営業判断";
            dr_title[cnt++] = "次回アクションと期限";
            dtCsv.Rows.InsertAt(dr_title, 0);

            // 一次保存先ディレクトリが存在しない場合は作成する
            if (!Directory.Exists(Temp_Folder))
            {
                Directory.CreateDirectory(Temp_Folder);
            }
            // The file name carries only the date; the timestamped folder keeps runs apart.
            string csvName = "対応履歴_" + datenow.ToString("yyyyMMdd") + ".csv";
            CSVUtil.writeCsv(dtCsv, csvName, Temp_Folder);

            //　メールデータシート
            DataTable dtMail = GetMailInfo();

            // With no recipients the method returns before mailing, and the folder removal at its
            // end is not reached.
            if (dtMail.Rows.Count <= 0)
            {
                return;
            }
            // メール送信
            SendMailManager sendMail = new SendMailManager();
            string[] MailToaddr = MailAddressTableToArray(dtMail);

            StringBuilder strMailTitle = new StringBuilder("");
            strMailTitle.Append(datenow.ToString("yyyy年MM月dd日") + "　対応履歴データ");

            StringBuilder strMailBody = new StringBuilder("");
            strMailBody.Append(datenow.ToString("yyyy年MM月dd日") + "　対応履歴データ");
            string[] fileArray = new string[1];
            fileArray[0] = Temp_Folder + csvName;
            // Recipients are passed in the BCC position with To and CC null, so no recipient sees
            // the other addresses.
            sendMail.SendMail(null, strMailTitle.ToString(), strMailBody.ToString(), null, MailToaddr, fileArray, IniValues);
            // 一次保存先ディレクトリを削除する。
            if (Directory.Exists(Temp_Folder))
            {
                // The folder is removed regardless of the status string SendMail returns, since
                // that string is not checked.
                deleteFolder(Temp_Folder);
            }
        }

        /// <summary>
        /// CSVのフォーマットを作る
        /// </summary>
        /// <returns>CSV用DataTable</returns>
        private DataTable CreateCSVTable()
        {
            // All 21 columns are strings, so display names, formatted dates and null database
            // values can be stored alike. The column names match the source columns copied in
            // SendHO.
            return new System.Data.DataTable
            {
                Columns =
                {
                    {"HOTEL_ID" , Type.GetType("System.String")},
                    {"HOTEL_NAME" , Type.GetType("System.String")},
                    {"HOTEL_HISTORY_O_ID" , Type.GetType("System.String")},
                    {"O_DATE" , Type.GetType("System.String")},
                    {"O_CHARGE_NAME" , Type.GetType("System.String")},
                    {"GROUP_SHOW" , Type.GetType("System.String")},
                    {"SHOP_ID" , Type.GetType("System.String")},
                    {"O_OBJECT_CODE" , Type.GetType("System.String")},
                    {"O_RESPONSE_CLASS" , Type.GetType("System.String")},
                    {"O_COLLECT_RANK" , Type.GetType("System.String")},
                    {"O_PROPOSAL_CODE" , Type.GetType("System.String")},
                    {"O_OPPOSITE" , Type.GetType("System.String")},
                    {"O_METHOD" , Type.GetType("System.String")},
                    {"O_COMPANION1" , Type.GetType("System.String")},
                    {"O_COMPANION2" , Type.GetType("System.String")},
                    {"O_HUB_USE" , Type.GetType("System.String")},
                    {"O_HUB_PLAN" , Type.GetType("System.String")},
                    {"O_MEMO1" , Type.GetType("System.String")},
                    {"O_MEMO2" , Type.GetType("System.String")},
                    {"O_MEMO3" , Type.GetType("System.String")},
                    {"O_MEMO4" , Type.GetType("System.String")}
                }
            };
        }

        /// <summary>
        /// 一次保存先のファイルフォルダを削除する
        /// </summary>
        /// <param name="dir"></param>
        private void deleteFolder(string dir)
        {
            try
            {
                //ディレクトリ内の全ファイルの削除
                foreach (string d in Directory.GetFileSystemEntries(dir))
                {
                    // Only files are deleted. A subdirectory would remain, and the non-recursive
                    // Directory.Delete would then throw, which is only logged below.
                    if (File.Exists(d))
                    {
                        //ファイルの場合は属性を削除してからファイルを削除する
                        FileInfo fi = new System.IO.FileInfo(d);
                        // The attribute flags are tested through their text form. A read-only file
                        // is reset to Normal because File.Delete refuses read-only files.
                        if (fi.Attributes.ToString().IndexOf("ReadOnly") != -1)
                        {
                            fi.Attributes = FileAttributes.Normal;
                        }
                        File.Delete(d);
                    }
                }

                //ディレクトリの削除
                Directory.Delete(dir);
            }
            catch (Exception ex)
            {
                // Cleanup errors are logged and swallowed, so they do not fail the run after the
                // mail step.
                log.Error(ex.Message);
                log.Error(ex.StackTrace);
            }
        }


        /// <summary> 
        /// dataTableの中のメールを１つの配列に出す
        /// </summary>
        /// <param name="dtAddress"> メールアドレス一覧。</param>
        /// <returns>メールアドレス配列</returns>
        private string[] MailAddressTableToArray(DataTable dtAddress)
        {
            // One entry is built per row from its first column, wrapped in angle brackets. An
            // empty address becomes <>, which SendMail skips.
            string[] arr = new string[dtAddress.Rows.Count];

            for (int i = 0; i < arr.Length; i++)
            {
                StringBuilder str = new StringBuilder("");
                str.Append("<");
                str.Append(dtAddress.Rows[i][0].ToString());
                str.Append(">");
                arr[i] = str.ToString();
            }
            return arr;
        }
    }
}
