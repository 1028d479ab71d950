/*
 * Builds and sends one HTML email over SMTP, using sender, copy and server details from the
 * current settings. SendEmail assembles the MimeKit message, then opens a MailKit connection whose
 * security depends on the SSL setting, sends the message and disconnects. It reports the outcome
 * as text: "Email Sent" on success, or the exception message on any failure. Callers must
 * therefore compare the returned string instead of catching exceptions.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;

using MimeKit;

using System;
using System.Linq;

using MailKit.Net.Smtp;
using MailKit.Security;

using torveDex.Data;

namespace torveDex.Services
{
    public class EmailService
    {
        private IOptionsMonitor<Settings> _settings;
        private ISyncLoggingService _logging;
        private Utilities _utilities;
        public EmailService(IOptionsMonitor<Settings> settings, ISyncLoggingService logging, Utilities utilities)
        {
            _settings = settings;
            _logging = logging;
            _utilities = utilities;
        }

        public string SendEmail(string sTo, string sSubject, string sBody, string sAttachment = null)
        {
            try
            {
                var emailMessage = new MimeMessage();
                emailMessage.From.Add(new MailboxAddress(_settings.CurrentValue.Email.FromName, _settings.CurrentValue.Email.FromEmail));

                // A comma-separated recipient string becomes several mailboxes, each trimmed, so
                // two addresses joined by ", " give two clean entries. A single address without a
                // comma is used as given, without trimming.
                if (sTo.Contains(","))
                {
                    InternetAddressList lstTo = new InternetAddressList();
                    string[] toaddresses = sTo.Split(",");
                    foreach (string toaddress in toaddresses)
                    {
                        lstTo.Add(new MailboxAddress("", toaddress.Trim()));
                    }
                    emailMessage.To.AddRange(lstTo);
                }
                else
                {
                    emailMessage.To.Add(new MailboxAddress("", sTo));
                }

                // Cc and Bcc each take one address from settings and are skipped when that setting
                // is empty.
                if (!(string.IsNullOrEmpty(_settings.CurrentValue.Email.Cc)))
                {
                    emailMessage.Cc.Add(new MailboxAddress("", _settings.CurrentValue.Email.Cc));
                }

                if (!(string.IsNullOrEmpty(_settings.CurrentValue.Email.BCc)))
                {
                    emailMessage.Bcc.Add(new MailboxAddress("", _settings.CurrentValue.Email.BCc));
                }

                emailMessage.Subject = sSubject;
                var builder = new BodyBuilder
                {
                    HtmlBody = sBody,
                };

                if (sAttachment != null)
                {
                    // sAttachment is a file path. BodyBuilder reads the file when it is added, so
                    // a missing file throws and its message becomes the return value.
                    builder.Attachments.Add(sAttachment);
                }

                emailMessage.Body = builder.ToMessageBody();

                using (var client = new SmtpClient())
                {
                    string strEmailPass = _utilities.DecryptString(_settings.CurrentValue.Email.SMTPPass);

                    // With SSL on, smtp.office365.com is reached with STARTTLS and any other host
                    // lets MailKit choose; a login follows in both cases. With SSL off, the
                    // connection is plain, revocation checks are off and no login is made.
                    if (_settings.CurrentValue.Email.useSSL)
                    {
                        if (_settings.CurrentValue.Email.SMTPServer.ToLower() == "smtp.office365.com")
                        {
                            client.Connect(_settings.CurrentValue.Email.SMTPServer, Convert.ToInt32(_settings.CurrentValue.Email.SMTPPort), SecureSocketOptions.StartTls);
                        }
                        else
                        {
                            client.Connect(_settings.CurrentValue.Email.SMTPServer, Convert.ToInt32(_settings.CurrentValue.Email.SMTPPort), SecureSocketOptions.Auto);
                        }

                        client.Authenticate(_settings.CurrentValue.Email.SMTPUser, strEmailPass);
                    }
                    else
                    {
                        client.CheckCertificateRevocation = false;
                        client.Connect(_settings.CurrentValue.Email.SMTPServer, Convert.ToInt32(_settings.CurrentValue.Email.SMTPPort), SecureSocketOptions.None);
                    }

                    client.Send(emailMessage);
                    client.Disconnect(true);

                    return "Email Sent";
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }
}
