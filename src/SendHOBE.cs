/*
 * Supplies the queries and lookup tables behind the daily report. SendHOBE runs two SELECT
 * statements on a DBManager supplied by the caller. One lists the mail addresses of active
 * employees. The other gathers today's contact history entries joined to hotel, employee,
 * equipment and group masters. CommonArray holds code-to-name pairs as two-column string arrays,
 * and CommonTools.GetAryListValue turns a stored code into its display name by scanning one of
 * them.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Net.Mail;
using log4net;

namespace sendho
{
    class SendHOBE
    {
        /// <summary> 
        /// ログ初期化。
        /// </summary>
        private ILog log = LogManager.GetLogger(typeof(SendHOBE));

        /// <summary> 
        /// メール送信先情報を取得する
        /// </summary>
        /// <param name="con"></param>
        /// <returns></returns>
        public DataTable GetMailInfo(DBManager con)
        {
            DataTable dt = null;

            StringBuilder sb = new StringBuilder();
            try
            {
                sb.Append("SELECT MAIL ");
                sb.Append("  FROM MST_EMPLOYEE ");
                sb.Append(" WHERE DELETE_FLAG = 0 ");
                sb.Append("   AND STATUS = 1 ");
                // Only employees with DELETE_FLAG 0, STATUS 1 and a non-null MAIL are returned.
                // The single MAIL column is later read by position.
                sb.Append("   AND MAIL IS NOT NULL");

                dt = con.DoSearch(sb.ToString());
            }
            catch (Exception)
            {
                // The failing SQL is logged next to the error and the exception is rethrown, so
                // the caller still sees the failure.
                log.Error("GetMailInfo error");
                log.Error(sb.ToString());
                throw;
            }

            return dt;
        }

        /// <summary> 
        /// 個別対応履歴情報を取得する
        /// </summary>
        /// <param name="con"></param>
        /// <returns></returns>
        public DataTable GetHotelHistoryInfo(DBManager con)
        {
            DataTable dt = null;

            StringBuilder sb = new StringBuilder();
            try
            {
                sb.Append("SELECT  MH.HOTEL_HISTORY_O_ID, ");
                sb.Append("        MH.HOTEL_ID, ");
                sb.Append("        MHT.HOTEL_NAME,  ");
                // O_DATE comes back already formatted as year/month/day hour:minute text, so it is
                // copied into the CSV unchanged.
                sb.Append("        TO_CHAR(MH.O_DATE, 'YYYY/MM/DD HH24:MI') AS O_DATE,  ");
                sb.Append("        ME.EMPLOYEE_NAME AS O_CHARGE_NAME,  ");
                sb.Append("        MHT.SHOP_ID, ");
                sb.Append("        MG.GROUP_SHOW, ");
                sb.Append("        MH.O_OBJECT_CODE, ");
                sb.Append("        MH.O_RESPONSE_CLASS, ");
                sb.Append("        MH.O_COLLECT_RANK, ");
                sb.Append("        MH.O_PROPOSAL_CODE, ");
                sb.Append("        ME_C1.EMPLOYEE_NAME AS O_COMPANION1,  ");
                sb.Append("        ME_C2.EMPLOYEE_NAME AS O_COMPANION2,  ");
                // The raw companion IDs are returned beside the joined names, so the caller can
                // recognise an ID of 0 separately from a name that is missing for another reason.
                sb.Append("        MH.O_COMPANION1 AS O_COMPANION1_ID,  ");
                sb.Append("        MH.O_COMPANION2 AS O_COMPANION2_ID,  ");
                sb.Append("        MH.O_OPPOSITE, ");
                sb.Append("        MH.O_METHOD,  ");
                sb.Append("        MEE.MAKER AS O_HUB_USE, ");
                // The equipment model number is shown only when O_HUB_PLAN has a value. The
                // equipment row itself is matched through O_HUB_USE with EQUIPMENT_TYPE 21.
                sb.Append("        (CASE WHEN MH.O_HUB_PLAN IS NOT NULL THEN MEE.MODEL_NUMBER END) AS O_HUB_PLAN, ");
                sb.Append("        MH.O_MEMO1, ");
                sb.Append("        MH.O_MEMO2, ");
                sb.Append("        MH.O_MEMO3, ");
                sb.Append("        MH.O_MEMO4 ");
                sb.Append("  FROM  TBL_HOTEL_HISTORY_O MH ");
                // Every master is LEFT JOINed with its DELETE_FLAG 0 test inside the join. A
                // history row whose master is missing or deleted therefore still appears, with
                // nulls in those columns.
                sb.Append("  LEFT  JOIN MST_HOTEL_E MHT ON MHT.HOTEL_ID = MH.HOTEL_ID AND MHT.DELETE_FLAG = 0 ");
                sb.Append("  LEFT  JOIN MST_EMPLOYEE ME ON ME.EMPLOYEE_ID = MH.O_CHARGE AND ME.DELETE_FLAG = 0 ");
                sb.Append("  LEFT  JOIN MST_EMPLOYEE ME_C1 ON ME_C1.EMPLOYEE_ID = MH.O_COMPANION1 AND ME_C1.DELETE_FLAG = 0 ");
                sb.Append("  LEFT  JOIN MST_EMPLOYEE ME_C2 ON ME_C2.EMPLOYEE_ID = MH.O_COMPANION2 AND ME_C2.DELETE_FLAG = 0 ");
                sb.Append("  LEFT  JOIN MST_EQUIPMENT_E MEE ON MEE.DELETE_FLAG = 0 AND MEE.EQUIPMENT_TYPE =21 AND MEE.EQUIPMENT_ID = MH.O_HUB_USE ");
                sb.Append("  LEFT  JOIN MST_GROUP_E MG ON MG.GROUP_ID = MHT.GROUP_ID AND MG.DELETE_FLAG = 0 ");
                sb.Append(" WHERE  MH.DELETE_FLAG = 0  ");
                // Entries are limited to those whose ENTRY_DATE falls on the database server's
                // current calendar day, compared as formatted date strings.
                sb.Append("   AND  TO_CHAR(MH.ENTRY_DATE, 'YYYY/MM/DD') = TO_CHAR(NOW(), 'YYYY/MM/DD') ");
                // Rows come ordered by hotel, then by contact time, and keep this order in the
                // CSV.
                sb.Append(" ORDER  BY MH.HOTEL_ID,MH.O_DATE ");
                dt = con.DoSearch(sb.ToString());
            }
            catch (Exception)
            {
                log.Error("GetHotelHistoryOInfo error");
                log.Error(sb.ToString());
                throw;
            }

            return dt;
        }

    }


    /// <summary>
    /// 項目介在用クラス
    /// </summary>
    public class CommonArray
    {
        /// <summary>
        /// 対象コード
        /// </summary>
        public static string[,] aryObjectCode = new string[,] {
            {"1","社長・担当役員"},
            {"3","ＧＭ"},
            {"5","部門支配人・マネージャー"},
            {"7","一般社員"},
            {"99","その他"}
            };

        /// <summary>
        /// 対応コード
        /// </summary>
        public static string[,] aryCustomOCode = new string[,] {
            {"23","新商品の提案"},
            {"1","新規営業"},
            {"3","休眠営業"},
            {"5","クロスセル営業"},
            {"7","POC提案"},
            {"9","紹介依頼"},
            {"11","導入支援"},
            {"13","サポート対応"},
            {"14","定例会議"},
            {"15","定期巡回"},
            {"17","挨拶訪問"},
            {"19","受注連絡"},
            {"21","失注連絡"},
            {"25","サービスデモ"},
            {"99","その他"}
         };

        /// <summary>
        /// 戦略コード
        /// </summary>
        public static string[,] aryProposalOCode = new string[,] {
            {"1","群戦略"},
            {"2","高価値戦略（3000万超）"},
            {"13","高価値（開業支援）"},
            {"15","高価値（改修工事支援）"},
            {"17","高価値（現場支援サービス）"},
            {"19","高価値（ミカタ提案）"},
            {"3","四隅（RS）"},
            {"5","四隅（HK）"},
            {"7","四隅（インフラ）"},
            {"9","四隅（PMS連携）"},
            {"11","ペア訪問（二軸推進）"},
            {"99","その他"}
        };

        /// <summary>
        /// 手段
        /// </summary>
        public static string[,] aryMethod = new string[,] {
            {"1","架電"},
            {"3","受電"},
            {"5","訪問"},
            {"7","メール"},
            {"9","オンライン"},
            {"19","その他"}
            };

        /// <summary>
        /// 顧客分類
        /// </summary>
        public static string[,] aryCustomerType = new string[,] {
           {"1","分類S"},
           {"2","分類K"},
           {"3","分類P"},
           {"4","見込客"},
           {"5","休眠客"},
           {"9","その他"}
            };

        /// <summary>
        /// 対応分類
        /// </summary>
        public static string[,] aryResponseClass = new string[,] {
            {"1","商談"},
            {"3","商談外"},
            {"5","入電対応"},
            {"7","定例会議"},
            {"9","点検・立会"},
            {"19","その他"}
            };
    }


    /// <summary>
    /// 共通ツール
    /// </summary>
    public class CommonTools
    {
        /// <summary> 
        /// 配列の内容を抽出する
        /// </summary>
        /// <param name="aryArrayList"> リスト。</param>
        /// <param name="strIndexValue"> コード値。</param>
        /// <returns>名称</returns>
        public static string GetAryListValue(string[,] aryArrayList, string strIndexValue)
        {
            string titleName = string.Empty;
            // Rows are scanned in order, and the first one whose code column equals strIndexValue
            // supplies the name. With no match the empty string is returned. For example,
            // aryMethod with "5" yields 訪問, while "05" or an empty value yields "".
            for (int i = 0; i < aryArrayList.GetLength(0); i++)
            {
                // Equals is an exact, case-sensitive string comparison, so the code text must
                // match the table entry character for character.
                if (aryArrayList[i, 0].Equals(strIndexValue))
                {
                    titleName = aryArrayList[i, 1];
                    break;
                }
            }
            return titleName;
        }
    }
}
