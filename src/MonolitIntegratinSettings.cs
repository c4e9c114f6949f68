/*
 * Holds settings for a SQL Server connection, for error-notification email and SMTP, and an
 * invoice flush count. They are exposed as properties carrying System.ComponentModel attributes
 * that describe how they are displayed. Load first lets the base class read its part, then reads
 * each value from an attribute of a required child element of the settings node. Save writes every
 * value back to that same element, which must already exist; Save never creates it. Booleans are
 * stored as "true" or "false", and integers as their ToString text, so the output of Save reads
 * back the same through Load.
 */
using System;
using System.ComponentModel;

using Brarovo.IntegrationPlugin;

namespace Brarovo.Integration.Monolit {
    /// <summary>
    /// Marked serializable, so every property below, passwords included, is part of the serialized
    /// object.
    /// </summary>
    [Serializable]
    public class MonolitIntegratinSettings : IntegrationSettings {

        #region Settings XML element alias

        /// <summary>
        /// The XML attribute names used by both Load and Save; changing a value here changes which
        /// attribute both of them read and write.
        /// </summary>
        private static class MonolitSettingsXmlAlias {
            /// <summary>
            /// The name of the child element under the settings node that holds all of the
            /// attributes below; Load and Save throw when it is absent.
            /// </summary>
            public const string MonolitSettings             = "monolit";
            public const string SqlServer                   = "SqlServer";
            public const string DataBase                    = "DataBase";
            public const string IntegratedSecurity          = "IntegratedSecurity";
            public const string Login                       = "Login";
            public const string Password                    = "Password";
            public const string EmailFrom                   = "EmailFrom";
            /// <summary>
            /// The attribute is named EmailToOne, not EmailToFirst, so existing XML must use that
            /// spelling.
            /// </summary>
            public const string EmailToFirst                = "EmailToOne";
            public const string EmailToSecond               = "EmailToSecond";
            public const string Host                        = "Host";
            public const string HostPort                    = "HostPort";
            public const string UseDefaultCredentials       = "UseDefaultCredentials";
            public const string CredentialLogin             = "CredentialLogin";
            public const string CredentialPassword          = "CredentialPassword";
            public const string EnableSSL                   = "EnableSSL";
            /// <summary>
            /// Hidden from the editor (see the Browsable attribute on the property), but still read
            /// and written like the others.
            /// </summary>
            public const string FlushingInvoiceCount        = "FlushingInvoiceCount";
        }

        #endregion

        #region Settings interface

        #region Monolit

        /// <summary>
        /// Stored as free text; nothing in this class checks it before Save writes it out.
        /// </summary>
        [Category("Подключение к системе Монолит")]
        [DisplayName("Сервер Монолит")]
        [Description("SQL Server на котором находится система Монолит")]
        public string SqlServer { get; set; }

        [Category("Подключение к системе Монолит")]
        [DisplayName("База данных Монолит")]
        [Description("База данных системы Монолит")]
        public string DataBase { get; set; }

        /// <summary>
        /// Persisted as the lowercase text "true" or "false" under the IntegratedSecurity
        /// attribute.
        /// </summary>
        [Category("Подключение к системе Монолит")]
        [DisplayName("Windows аутентификация")]
        [Description("Использовать Windows аутентификацию для доступа к БД системы Монолит")]
        public bool IntegratedSecurity { get; set; }

        [Category("Подключение к системе Монолит")]
        [DisplayName("Логин")]
        [Description("Логин для доступа к БД Монолит")]
        public string Login { get; set; }

        /// <summary>
        /// PasswordPropertyText only masks the value when it is displayed; Load and Save handle it
        /// as an ordinary string attribute.
        /// </summary>
        [Category("Подключение к системе Монолит")]
        [DisplayName("Пароль")]
        [Description("Пароль для доступа к БД Монолит")]
        [PasswordPropertyText(true)]
        public string Password { get; set; }

        #endregion

        #region Email

        [Category("Уведомления об ошибках, при экспорте накладных")]
        [DisplayName("Адрес отправителя *")]
        [Description("Адрес отправителя")]
        public string EmailFrom { get; set; }

        [Category("Уведомления об ошибках, при экспорте накладных")]
        [DisplayName("Адрес получателя *")]
        [Description("Адрес получателя")]
        public string EmailToFirst { get; set; }

        [Category("Уведомления об ошибках, при экспорте накладных")]
        [DisplayName("Адрес получателя копии (CC)")]
        [Description("Адрес получателя копии (CC)")]
        public string EmailToSecond { get; set; }


        #region SMTPsettings

        [Category("Уведомления об ошибках, при экспорте накладных")]
        [DisplayName("Host name *")]
        [Description("Имя или IP адррес компьюетра, который используется для отправки сообщений по SMTP")]
        public string Host { get; set; }

        /// <summary>
        /// When the attribute is missing, Load sets this to 1, not to a standard SMTP port.
        /// </summary>
        [Category("Уведомления об ошибках, при экспорте накладных")]
        [DisplayName("Port *")]
        [Description("Порт сервера, который используется для отправки сообщений по SMTP")]
        public int HostPort { get; set; }

        /// <summary>
        /// Read the same way as the other booleans, so only a text of true, in any case and with
        /// any surrounding whitespace, enables it.
        /// </summary>
        [Category("Уведомления об ошибках, при экспорте накладных")]
        [DisplayName("Аутентификация")]
        [Description("Аутентификация для доступа на сервер.")]
        public bool UseDefaultCredentials { get; set; }

        [Category("Уведомления об ошибках, при экспорте накладных")]
        [DisplayName("Логин")]
        [Description("Логин для доступа на сервер.")]
        public string CredentialLogin { get; set; }

        [Category("Уведомления об ошибках, при экспорте накладных")]
        [DisplayName("Пароль")]
        [Description("Пароль доступа на сервер.")]
        [PasswordPropertyText(true)]
        public string CredentialPassword { get; set; }

        [Category("Уведомления об ошибках, при экспорте накладных")]
        [DisplayName("SSL аутентификация")]
        [Description("Использовать SSL аутентификацию.")]
        public bool EnableSSL { get; set; }

        #endregion

        #endregion

        /// <summary>
        /// Browsable(false) keeps it out of the editor; when the attribute is missing, Load
        /// defaults it to 1.
        /// </summary>
        [Browsable(false)]
        public int FlushingInvoiceCount { get; set; }

        #endregion

        /// <summary>
        /// The base class loads its part before this element is looked up, so a missing element
        /// throws only after the base settings have been read.
        /// </summary>
        public override void Load(System.Xml.XmlNode settingsNode)
        {
            base.Load(settingsNode);

            // The alias is used as an XPath relative to settingsNode, so it matches only a direct
            // child element with that name.
            var monolitSettingsElement = settingsNode.SelectSingleNode(MonolitSettingsXmlAlias.MonolitSettings);
            if (monolitSettingsElement == null)
            {
                // The message names the element and this runtime type; the caller has to handle
                // the exception, because no property is set past this point.
                throw new Brarovo.Framework.Common.BrarovoException(
                    string.Format("'{0}' must be defined for {1}", MonolitSettingsXmlAlias.MonolitSettings, GetType()));
            }

            // Missing string attributes become empty strings, never null.
            this.SqlServer = Brarovo.Framework.Xml.XmlHelper.GetAttrValue<String>(
                monolitSettingsElement, MonolitSettingsXmlAlias.SqlServer, "");
            this.DataBase = Brarovo.Framework.Xml.XmlHelper.GetAttrValue<String>(
                monolitSettingsElement, MonolitSettingsXmlAlias.DataBase, "");
            // A boolean is true only when the trimmed, lowercased text equals "true": " True "
            // gives true, while "1", "yes" or a missing attribute gives false.
            this.IntegratedSecurity =
                Brarovo.Framework.Xml.XmlHelper.GetAttrValue<String>(
                    monolitSettingsElement, MonolitSettingsXmlAlias.IntegratedSecurity, "").Trim().ToLower() == "true";
            this.Login = Brarovo.Framework.Xml.XmlHelper.GetAttrValue<String>(
                monolitSettingsElement, MonolitSettingsXmlAlias.Login, "");
            this.Password = Brarovo.Framework.Xml.XmlHelper.GetAttrValue<String>(
                monolitSettingsElement, MonolitSettingsXmlAlias.Password, "");

            this.EmailFrom = Brarovo.Framework.Xml.XmlHelper.GetAttrValue<String>(
                    monolitSettingsElement, MonolitSettingsXmlAlias.EmailFrom, "");
            this.EmailToFirst = Brarovo.Framework.Xml.XmlHelper.GetAttrValue<String>(
                    monolitSettingsElement, MonolitSettingsXmlAlias.EmailToFirst, "");
            this.EmailToSecond = Brarovo.Framework.Xml.XmlHelper.GetAttrValue<String>(
                    monolitSettingsElement, MonolitSettingsXmlAlias.EmailToSecond, "");
            this.Host = Brarovo.Framework.Xml.XmlHelper.GetAttrValue<String>(
                monolitSettingsElement, MonolitSettingsXmlAlias.Host, "");
            // A missing HostPort attribute gives 1.
            this.HostPort = Brarovo.Framework.Xml.XmlHelper.GetAttrValue<int>(
                monolitSettingsElement, MonolitSettingsXmlAlias.HostPort, 1);
            this.UseDefaultCredentials =
                Brarovo.Framework.Xml.XmlHelper.GetAttrValue<String>(
                    monolitSettingsElement, MonolitSettingsXmlAlias.UseDefaultCredentials, "").Trim().ToLower() == "true";
            this.CredentialLogin = Brarovo.Framework.Xml.XmlHelper.GetAttrValue<String>(
                monolitSettingsElement, MonolitSettingsXmlAlias.CredentialLogin, "");
            this.CredentialPassword = Brarovo.Framework.Xml.XmlHelper.GetAttrValue<String>(
                monolitSettingsElement, MonolitSettingsXmlAlias.CredentialPassword, "");
            this.EnableSSL =
                Brarovo.Framework.Xml.XmlHelper.GetAttrValue<String>(
                    monolitSettingsElement, MonolitSettingsXmlAlias.EnableSSL, "").Trim().ToLower() == "true";

            // A missing FlushingInvoiceCount attribute gives 1.
            this.FlushingInvoiceCount = Brarovo.Framework.Xml.XmlHelper.GetAttrValue<Int32>(
                monolitSettingsElement, MonolitSettingsXmlAlias.FlushingInvoiceCount, 1);
        }

        /// <summary>
        /// Mirrors Load attribute for attribute. The target element has to exist already, for
        /// example from an earlier Load of the same document, or Save throws.
        /// </summary>
        public override void Save(System.Xml.XmlNode settingsNode)
        {
            base.Save(settingsNode);

            var monolitSettingsElement = settingsNode.SelectSingleNode(MonolitSettingsXmlAlias.MonolitSettings);
            if (monolitSettingsElement == null)
            {
                throw new Brarovo.Framework.Common.BrarovoException(
                    string.Format("'{0}' must be defined for {1}", MonolitSettingsXmlAlias.MonolitSettings, GetType()));
            }

            // Strings are written as held; a property that was never set is passed on as null.
            Brarovo.Framework.Xml.XmlHelper.SetAttribute(
                monolitSettingsElement, MonolitSettingsXmlAlias.SqlServer, SqlServer);
            Brarovo.Framework.Xml.XmlHelper.SetAttribute(
                monolitSettingsElement, MonolitSettingsXmlAlias.DataBase, DataBase);
            // Booleans are written as lowercase text so that Load's comparison with "true" reads
            // them back unchanged.
            Brarovo.Framework.Xml.XmlHelper.SetAttribute(
                monolitSettingsElement, MonolitSettingsXmlAlias.IntegratedSecurity, IntegratedSecurity ? "true" : "false");
            Brarovo.Framework.Xml.XmlHelper.SetAttribute(
                monolitSettingsElement, MonolitSettingsXmlAlias.Login, Login);
            Brarovo.Framework.Xml.XmlHelper.SetAttribute(
                monolitSettingsElement, MonolitSettingsXmlAlias.Password, Password);

            Brarovo.Framework.Xml.XmlHelper.SetAttribute(
                monolitSettingsElement, MonolitSettingsXmlAlias.EmailFrom, EmailFrom);
            Brarovo.Framework.Xml.XmlHelper.SetAttribute(
                monolitSettingsElement, MonolitSettingsXmlAlias.EmailToFirst, EmailToFirst);
            Brarovo.Framework.Xml.XmlHelper.SetAttribute(
                monolitSettingsElement, MonolitSettingsXmlAlias.EmailToSecond, EmailToSecond);
            Brarovo.Framework.Xml.XmlHelper.SetAttribute(
                monolitSettingsElement, MonolitSettingsXmlAlias.Host, Host);
            // Integers are written with ToString, which Load parses back through
            // GetAttrValue<int>.
            Brarovo.Framework.Xml.XmlHelper.SetAttribute(
                monolitSettingsElement, MonolitSettingsXmlAlias.HostPort, HostPort.ToString());
            Brarovo.Framework.Xml.XmlHelper.SetAttribute(
                monolitSettingsElement, MonolitSettingsXmlAlias.UseDefaultCredentials, UseDefaultCredentials ? "true" : "false");
            Brarovo.Framework.Xml.XmlHelper.SetAttribute(
                monolitSettingsElement, MonolitSettingsXmlAlias.CredentialLogin, CredentialLogin);
            Brarovo.Framework.Xml.XmlHelper.SetAttribute(
                monolitSettingsElement, MonolitSettingsXmlAlias.CredentialPassword, CredentialPassword);
            Brarovo.Framework.Xml.XmlHelper.SetAttribute(
                monolitSettingsElement, MonolitSettingsXmlAlias.EnableSSL, EnableSSL ? "true" : "false");

            Brarovo.Framework.Xml.XmlHelper.SetAttribute(
                monolitSettingsElement, MonolitSettingsXmlAlias.FlushingInvoiceCount, FlushingInvoiceCount.ToString());
        }
    }
}
