/*
 * Sends a plain-text message from a fixed sender through a fixed SMTP server on port 25; an
 * SmtpException is caught and dropped, so callers learn nothing of failures.
 */
using System.Web;
using System.Net.Mail;

namespace agilent_test.lib
{
      public class class_mail
      {
            public static void sendMail(string to, string subject, string body)
            {
                try {
                    using (MailMessage message = new MailMessage("noreply@labmail.example", to, subject, body))
                    using (SmtpClient client = new SmtpClient("smtp.labmail.example", 25))
                        client.Send(message);
                }catch (SmtpException)
                {

                }
            }
      }
}
