// Stand-in of the back-office host's common services (edition, company setup, mail), written for
// this project: the company and the edition come from the back-office data file, mail really goes
// out through SMTP.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Xml.Serialization;
using Brarovo.Data;
using Brarovo.Framework.Data;

namespace Brarovo.Common
{
    public enum BackVisualizationMode
    {
        Local,
        Network
    }

    public static class Edition
    {
        private static BackVisualizationMode? currentEdition;

        /// <summary>
        /// Starts as the data file's edition.
        /// </summary>
        public static BackVisualizationMode CurrentEdition
        {
            get { return currentEdition ?? EntityManager.INSTANCE.Data.Edition; }
            set { currentEdition = value; }
        }
    }

    public class CompanySetup
    {
        public static CompanySetup INSTANCE
        {
            get { return EntityManager.INSTANCE.Data.Company; }
        }

        [XmlAttribute]
        public string CompanyName { get; set; }

        /// <summary>
        /// The time of day new documents get, as HH:mm.
        /// </summary>
        [XmlAttribute]
        public string DocumentDefaultTime { get; set; } = "00:00";

        public DateTime GetDocumentDefaultTime(DocumentType type, DateTime date)
        {
            return date.Date + TimeSpan.ParseExact(DocumentDefaultTime, @"hh\:mm", CultureInfo.InvariantCulture);
        }
    }

    public class MailSettings
    {
        private readonly List<string> emailsTo;

        public MailSettings(string emailFrom, List<string> emailsTo, string host, int port, bool useDefaultCredentials, string login, string password, bool enableSsl)
        {
            EmailFrom = emailFrom;
            this.emailsTo = emailsTo;
            Host = host;
            Port = port;
            UseDefaultCredentials = useDefaultCredentials;
            Login = login;
            Password = password;
            EnableSsl = enableSsl;
        }

        public string EmailFrom { get; }
        public string Host { get; }
        public int Port { get; }
        public bool UseDefaultCredentials { get; }
        public string Login { get; }
        public string Password { get; }
        public bool EnableSsl { get; }

        /// <summary>
        /// The recipients that are given.
        /// </summary>
        public IEnumerable<string> EmailsTo
        {
            get { return emailsTo.Where(e => !string.IsNullOrWhiteSpace(e)); }
        }

        /// <summary>
        /// Holds when the sender, the first recipient, the host and a port are given.
        /// </summary>
        public bool IsCorrect()
        {
            return !string.IsNullOrWhiteSpace(EmailFrom) && emailsTo.Count > 0 && !string.IsNullOrWhiteSpace(emailsTo[0])
                && !string.IsNullOrWhiteSpace(Host) && Port > 0;
        }

        public string GetEmailsToAsString(string separator)
        {
            return string.Join(separator, EmailsTo);
        }
    }

    public static class MailUtil
    {
        public static void SendMail(string subject, string body, MailSettings settings)
        {
            using (var message = new MailMessage { From = new MailAddress(settings.EmailFrom), Subject = subject, Body = body })
            using (var client = new SmtpClient(settings.Host, settings.Port) { EnableSsl = settings.EnableSsl })
            {
                foreach (var emailTo in settings.EmailsTo)
                {
                    message.To.Add(emailTo);
                }
                client.UseDefaultCredentials = settings.UseDefaultCredentials;
                if (!settings.UseDefaultCredentials && !string.IsNullOrEmpty(settings.Login))
                {
                    client.Credentials = new NetworkCredential(settings.Login, settings.Password);
                }
                client.Send(message);
            }
        }
    }
}

namespace Brarovo.Common.Extensions
{
    public static class SequenceExtensions
    {
        public static string Join(this IEnumerable<string> values, string separator)
        {
            return string.Join(separator, values);
        }

        public static IEnumerable<T> AsSequence<T>(this T item)
        {
            yield return item;
        }

        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
            {
                action(item);
            }
        }
    }
}
