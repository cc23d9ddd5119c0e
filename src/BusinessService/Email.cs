using System;
using System.Configuration;
using System.Net.Mail;

namespace BusinessService
{
    /// <summary>
    /// Sends HTML mail through the SMTP host and port of the settings (smtpHost, smtpPort,
    /// emailFrom).
    /// </summary>
    public class Email
    {
        public static void send(string i_to, string i_subject, string i_htmlBody)
        {
            MailMessage message = new MailMessage(ConfigurationManager.AppSettings["emailFrom"], i_to, i_subject, i_htmlBody);
            message.IsBodyHtml = true;
            SmtpClient client = new SmtpClient(ConfigurationManager.AppSettings["smtpHost"], Convert.ToInt32(ConfigurationManager.AppSettings["smtpPort"]));
            client.Send(message);
        }
    }
}
