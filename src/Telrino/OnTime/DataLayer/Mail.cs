/*
 * Sends plain emails over SMTP, using the settings in the system.net mailSettings config section.
 * CreateInstance returns null when no SMTP host is configured, so callers must check for null
 * before sending. SendEmail either sends synchronously and reports success, or queues the send on
 * the thread pool and returns true at once. A queued failure is then seen only in the trace
 * output.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Net.Configuration;
using System.Net.Mail;
using System.Threading;

namespace Telrino.OnTime.DataLayer
{
    public class Mail
    {
        public static Mail CreateInstance()
        {
            var smtp = ConfigurationManager.GetSection("system.net/mailSettings/smtp") as SmtpSection;
            if (smtp == null || string.IsNullOrEmpty(smtp.Network.Host))
                return null;
            return new Mail();
        }

        public bool SendEmail(MailMessage message, bool useQueue)
        {
            if (useQueue)
            {
                ThreadPool.QueueUserWorkItem(state => Send(message));
                return true;
            }
            return Send(message);
        }

        private static bool Send(MailMessage message)
        {
            try
            {
                using (var client = new SmtpClient())
                using (var mail = new System.Net.Mail.MailMessage { Subject = message.Subject, Body = message.Body })
                {
                    if (!string.IsNullOrEmpty(message.From))
                        mail.From = new MailAddress(message.From);
                    // Accepts a comma-separated address list. An empty or malformed value throws,
                    // and Send returns false.
                    mail.To.Add(message.To);
                    client.Send(mail);
                }
                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
                return false;
            }
        }
    }
}
