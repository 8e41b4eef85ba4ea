/*
 * Sends one mail message; comm.AsynSendMail runs AsynSendMail on a background thread. The
 * constructor only stores the message parts. AsynSendMail tries the system server, optionally
 * retries through the developer server from configuration, and logs a final failure instead of
 * rethrowing it. Send builds a fresh message and client for each attempt and disposes both
 * afterwards.
 */
using System;
using System.Configuration;
using System.Net;
using System.Net.Mail;
using System.Text;
using ims.Common;
using ims.Model;

namespace ims.web
{
    /// <summary>
    /// 一封邮件的发送任务：经Vars.SmtpInfo的服务器发送；失败且tryDeveloperSmtpOnError时改经开发者的服务器
    /// （web.config的appSettings：DeveloperSmtp为“主机:端口”，DeveloperEmail为其发信地址）；仍失败则记入错误日志。
    /// </summary>
    public class MailTask
    {
        private readonly string toAddrs, content, subject, sender;
        private readonly string[] attachments;
        private readonly bool isBodyHtml, tryDeveloperSmtpOnError;

        public MailTask(string toAddrs, string content, string subject, string sender, string[] attachments, bool isBodyHtml, bool tryDeveloperSmtpOnError)
        {
            this.toAddrs = toAddrs;
            this.content = content;
            this.subject = subject;
            this.sender = sender;
            this.attachments = attachments;
            this.isBodyHtml = isBodyHtml;
            this.tryDeveloperSmtpOnError = tryDeveloperSmtpOnError;
        }

        public static SmtpInfo DeveloperSmtp
        {
            get
            {
                // A missing setting splits to a single empty host. A value with no colon uses port
                // 25, and a non-numeric port makes int.Parse throw. For example, "hostA:587" gives
                // host hostA and port 587.
                string[] hostPort = (ConfigurationManager.AppSettings["DeveloperSmtp"] ?? "").Split(':');
                SmtpInfo info = new SmtpInfo();
                info.Host = hostPort[0];
                info.Port = hostPort.Length > 1 ? int.Parse(hostPort[1]) : 25;
                info.Email = ConfigurationManager.AppSettings["DeveloperEmail"] ?? "";
                return info;
            }
        }

        public void AsynSendMail()
        {
            try
            {
                // Vars.SmtpInfo is read at send time, so a changed server applies to tasks sent
                // later.
                Send(ims.DAL.Comm.Vars.SmtpInfo);
            }
            catch (Exception e)
            {
                try
                {
                    // This throw goes to the inner catch with e2 being the same exception as e, so
                    // the log shows only one message.
                    if (!tryDeveloperSmtpOnError)
                        throw;
                    Send(DeveloperSmtp);
                }
                catch (Exception e2)
                {
                    // When both servers fail, the log line gives the first error, a full-width
                    // semicolon, then the second error.
                    funcs.ErrorLog(DateTime.Now.ToString("yyyy-MM-dd HH:mm") + " " + sender + " 邮件发送失败：" + (e2 == e ? "" : e.Message + "；") + e2.Message);
                }
            }
        }

        private void Send(SmtpInfo smtp)
        {
            using (MailMessage m = new MailMessage())
            using (SmtpClient client = new SmtpClient(smtp.Host, smtp.Port))
            {
                // The sender string is only the display name. The address comes from whichever
                // server settings are being tried, so the retry sends from DeveloperEmail.
                m.From = new MailAddress(smtp.Email, sender, Encoding.UTF8);
                // Recipients may be separated by commas or semicolons. Empty entries are dropped
                // and each address is trimmed, so "a; b," gives two recipients.
                foreach (string addr in toAddrs.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                    m.To.Add(addr.Trim());
                m.Subject = subject;
                m.SubjectEncoding = m.BodyEncoding = Encoding.UTF8;
                m.Body = content;
                m.IsBodyHtml = isBodyHtml;
                // Null means no attachments. Each path becomes a file attachment and is disposed
                // with the message.
                foreach (string file in attachments ?? new string[0])
                    m.Attachments.Add(new Attachment(file));
                // Credentials are sent only when a user name is configured; otherwise the client
                // connects without them.
                if (!string.IsNullOrEmpty(smtp.UserName))
                    client.Credentials = new NetworkCredential(smtp.UserName, smtp.Password);
                client.Send(m);
            }
        }
    }
}
