using System;
using System.Configuration;
using System.IO;
using System.Net.Configuration;
using System.Net.Mail;
using Briretro.BLL.Objects;
using BusinessApp.Model;

namespace BusinessApp.AppService.V2.DomainLogic.Emails
{
    /// <summary>
    /// Sends BusinessApp's e-mails through the mail host of Web.config (system.net/mailSettings); a relative pickup
    /// directory is taken from the site root.
    /// </summary>
    public class BusinessAppEmailSender
    {
        public void SendCreationFailed(BA_Site site, PrincipalDto requester, string message, uint lcid)
        {
            Send(requester, "The site '" + site.Name + "' could not be created", "The site '" + site.Name + "' could not be created.\r\n\r\n" + message);
        }

        /// <summary>
        /// Only the exception's Message goes into the mail; stack trace and inner exceptions are
        /// left out.
        /// </summary>
        public void SendCreationFailed(BA_Site site, PrincipalDto requester, Exception ex, uint lcid)
        {
            SendCreationFailed(site, requester, ex.Message, lcid);
        }

        private static void Send(PrincipalDto to, string subject, string body)
        {
            // Mono's SmtpClient takes only the network settings from the configuration: the delivery method is set here.
            var settings = (SmtpSection)ConfigurationManager.GetSection("system.net/mailSettings/smtp");
            using (var client = new SmtpClient { DeliveryMethod = settings.DeliveryMethod })
            using (var mail = new MailMessage { Subject = subject, Body = body })
            {
                if (client.DeliveryMethod == SmtpDeliveryMethod.SpecifiedPickupDirectory)
                {
                    // Path.Combine keeps an absolute configured location as it is; only a relative
                    // one is joined to the site root.
                    client.PickupDirectoryLocation = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, settings.SpecifiedPickupDirectory.PickupDirectoryLocation));
                    // CreateDirectory does nothing when the directory already exists.
                    Directory.CreateDirectory(client.PickupDirectoryLocation);
                }
                // A null or malformed address makes MailAddress throw before anything is sent.
                mail.To.Add(new MailAddress(to.Email, to.DisplayName));
                client.Send(mail);
            }
        }
    }
}
