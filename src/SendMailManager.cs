/*
 * Sends one mail through the SMTP server named in the settings Hashtable, authenticating with the
 * configured user and password over SSL. SendMail fills in the sender, subject, HTML body,
 * attachments and the To, CC and BCC lists, skipping null and "<>" entries, then sends once. A
 * failure of the send itself is logged and returned as a message; success returns an empty string.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Mail;
using log4net;

namespace sendho
{
    /// <summary>
    /// メール共通処理
    /// </summary>
    public class SendMailManager
    {
        /// <summary> 
        /// ログ初期化。
        /// </summary>
        private ILog log;

        /// <summary> 
        /// ログ読み込み。
        /// </summary>
        public SendMailManager()
        {
            this.log = LogManager.GetLogger(GetType());
        }
        /// <summary>
        /// メール送信
        /// </summary>
        /// <param name="aryMailTo"></param> 
        /// <param name="strMailTitle"></param> 
        /// <param name="strMailBody"></param> 
        /// <param name="aryCC"></param>
        /// <param name="aryBCC"></param>
        /// <param name="arrAttach"></param>
        /// <param name="param"></param>
        public string SendMail(string[] aryMailTo, string strMailTitle, string strMailBody, string[] aryCC, string[] aryBCC, string[] arrAttach, Hashtable param)
        {
            SmtpClient client = new SmtpClient();
            // Every settings key read here must be present in param, since ToString on a missing
            // key throws a NullReferenceException. GetIniValues adds all of them before returning
            // true.
            NetworkCredential cred = new System.Net.NetworkCredential(param["MailUser"].ToString(), param["MailPass"].ToString());

            // Both the client and the message are disposed when the block ends, whether the send
            // succeeded or threw.
            using (client)
            using (MailMessage m = new MailMessage())
            {
                MailAddress mfrom = new MailAddress(param["MailFrom"].ToString(), param["MailFromDisplayName"].ToString());
                client.Host = param["MailServer"].ToString();
                // SMTPサーバ
                if(param["MailServerPort"].ToString() != "")
                {
                    // An empty port leaves the client's default. A non-numeric value makes
                    // int.Parse throw a FormatException, which is outside the send's try and so
                    // reaches the caller.
                    client.Port = int.Parse(param["MailServerPort"].ToString());
                }
                client.UseDefaultCredentials = false;
                client.Credentials = cred;
                // Idle SMTP connections are released after one second, so they do not linger once
                // a send is done. Mono has no SmtpClient.ServicePoint, so it is skipped there.
                if (Type.GetType("Mono.Runtime") == null)
                {
                    client.ServicePoint.MaxIdleTime = 1000;
                }
                client.EnableSsl = true;
                m.From = mfrom;
                m.Subject = strMailTitle;
                m.IsBodyHtml = true;
                m.Body = strMailBody;
                if (arrAttach != null)
                {
                    foreach (string att in arrAttach)
                    {
                        if (att != null)
                        {
                            // Each attachment opens its file by path, so a missing file throws
                            // here, outside the send's try.
                            m.Attachments.Add(new Attachment(att));
                        }
                    }
                }
                if (aryMailTo != null)
                {
                    foreach (string address in aryMailTo)
                    {
                        // "<>" is the form an empty address takes in MailAddressTableToArray, so
                        // such entries are dropped along with nulls.
                        if (address != null && "<>" != address)
                        {
                            m.To.Add(address);
                        }
                    }
                }
                if (aryCC != null)
                {
                    foreach (string cc in aryCC)
                    {
                        if (cc != null && "<>" != cc)
                        {
                            m.CC.Add(cc);
                        }
                    }
                }
                if (aryBCC != null)
                {
                    foreach (string bcc in aryBCC)
                    {
                        if (bcc != null && "<>" != bcc)
                        {
                            m.Bcc.Add(bcc);
                        }
                    }
                }
                try
                {
                    // The using blocks dispose the client and the message, which releases the
                    // attachment file handles.
                    client.Send(m);
                }
                catch (Exception ex)
                {
                    this.log.Error(ex);
                    // On failure the caller receives a non-empty message, while the exception
                    // itself is only logged.
                    return "メールが送信できない";
                }
            }
            return "";
        }

    }
}
