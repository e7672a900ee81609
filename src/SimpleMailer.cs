/*
 * Sends plain-text UTF-8 mail through an SMTP server, using the credentials and sender address
 * given at construction. Send splits a comma-separated recipient list and skips entries that fail
 * the IsEmailCorrect pattern. Each remaining recipient gets its own message and its own
 * SmtpClient, sent either blocking or asynchronously.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Mail;
using System.Net;
using System.Text.RegularExpressions;

namespace SELLERO
{
    public class SimpleMailer
    {
        public SimpleMailer(string _host, int _port, string _login, string _password, string _replyTo)
        {
            host = _host;
            port = _port;
            login = _login;
            password = _password;
            replyTo = _replyTo;
        }

        public void Send(string _to, string _subject, string _body, bool _async)
        {
            List<string> lst = new List<string>();

            // Split the recipients string into an array
            string[] parts = _to.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
            // When there are no entries, as with an empty or commas-only string, the whole trimmed
            // string is tried, and the pattern check then drops it.
            if (parts.Length > 0)
            {
                for (int i = 0; i < parts.Length; i++)
                {
                    lst.Add(parts[i].Trim());
                }
            }
            else
            {
                lst.Add(_to.Trim()); // Only one address in the recipients string
            }

            foreach (string to in lst)
            {
                if (!IsEmailCorrect(to)) continue; // If mail address is bad, than ignore it

                MailAddress oFrom = new MailAddress(replyTo, "SELLERO Monitor");
                MailAddress oTo = new MailAddress(to);
                MailMessage oMail = new MailMessage(oFrom, oTo);

                oMail.BodyEncoding = Encoding.GetEncoding("UTF-8");
                oMail.SubjectEncoding = Encoding.GetEncoding("UTF-8");
                oMail.Subject = _subject;
                oMail.IsBodyHtml = false;
                oMail.Body = _body;

                SmtpClient SMTP = new SmtpClient(host, port);
                NetworkCredential auth = new NetworkCredential(login, password);
                SMTP.Credentials = auth;

                if (!_async)
                {
                    // An exception from Send leaves the loop, so the remaining recipients get no
                    // mail.
                    SMTP.Send(oMail);
                    oMail.Dispose();
                    SMTP.Dispose();
                }
                else
                {
                    // Released when the send ends.
                    SMTP.SendCompleted += delegate { oMail.Dispose(); SMTP.Dispose(); };
                    // The completion handler does not read the token string.
                    SMTP.SendAsync(oMail, "asda");
                }
            }
        }

        /// <summary>
        /// Method checks email corectness
        /// </summary>
        /// <param name="_email">Email</param>
        /// <returns></returns>
        public static bool IsEmailCorrect(string _email)
        {
            // Accepts a local part of letters, digits, underscore, hyphen and dot, then either a
            // bracketed three-octet prefix or dot-terminated labels. The address must end in two
            // to four letters or one to three digits, with an optional closing bracket.
            string strRegex = @"^([a-zA-Z0-9_\-\.]+)@((\[[0-9]{1,3}" +
                  @"\.[0-9]{1,3}\.[0-9]{1,3}\.)|(([a-zA-Z0-9\-]+\" +
                  @".)+))([a-zA-Z]{2,4}|[0-9]{1,3})(\]?)$";
            Regex re = new Regex(strRegex);

            if (re.IsMatch(_email))
                return true;
            else
                return false;
        }

        #region properties

        private string host;

        private int port;

        private string login;

        private string password;

        private string replyTo;

        #endregion
    }
}
