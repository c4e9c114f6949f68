// Stand-in of the back-office host's framework (common types, XML helpers, server state, message
// boxes), written for this project: only the members the plug-in calls.
using System;
using System.Globalization;
using System.IO;
using System.Runtime.Remoting;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using log4net;
using log4net.Config;

namespace Brarovo.Framework.Common
{
    public interface IPlugin
    {
    }

    public interface IPluginControl
    {
        IPlugin Plugin { get; set; }
    }

    /// <summary>
    /// Wraps a log4net logger; without a configuration of the host's, log4net writes to the console.
    /// </summary>
    public class LogWrapper
    {
        static LogWrapper()
        {
            if (!LogManager.GetRepository().Configured)
            {
                BasicConfigurator.Configure();
            }
        }

        public LogWrapper(Type owner)
        {
            Log = LogManager.GetLogger(owner);
        }

        public ILog Log { get; }
    }

    /// <summary>
    /// A value shown by its name, as in the host's combo boxes.
    /// </summary>
    public class NamedValue
    {
        public NamedValue(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public object Value { get; }

        public override string ToString()
        {
            return Name;
        }
    }

    public class BrarovoException : Exception
    {
        public BrarovoException(string message) : base(message)
        {
        }
    }

    public static class RemotingHelper
    {
        /// <summary>
        /// Registers T as the well-known singleton serving I, under a name made from the plug-in's id.
        /// </summary>
        public static void RegisterSingletonObjectForUsingThroughIpc<T, I>(int id) where T : I
        {
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(T), typeof(I).Name + id, WellKnownObjectMode.Singleton);
        }
    }

    public static class GuidGenerator
    {
        public static Guid Next()
        {
            return Guid.NewGuid();
        }
    }
}

namespace Brarovo.Framework.Common.XmlSerialization
{
    public static class Serializer
    {
        /// <summary>
        /// The object's XML; equal values give equal text.
        /// </summary>
        public static string GetXmlText(object value)
        {
            using (var writer = new StringWriter(CultureInfo.InvariantCulture))
            {
                new XmlSerializer(value.GetType()).Serialize(writer, value);
                return writer.ToString();
            }
        }

        internal static object FromXmlText(string xml, Type type)
        {
            using (var reader = new StringReader(xml))
            {
                return new XmlSerializer(type).Deserialize(reader);
            }
        }
    }
}

namespace Brarovo.Framework.Xml
{
    public static class XmlHelper
    {
        /// <summary>
        /// The attribute's text converted to T with the invariant culture, or the default when the
        /// attribute is missing.
        /// </summary>
        public static T GetAttrValue<T>(XmlNode node, string name, T defaultValue)
        {
            var attribute = node.Attributes?[name];
            if (attribute == null)
            {
                return defaultValue;
            }
            return (T)Convert.ChangeType(attribute.Value, typeof(T), CultureInfo.InvariantCulture);
        }

        public static void SetAttribute(XmlNode node, string name, string value)
        {
            ((XmlElement)node).SetAttribute(name, value);
        }
    }
}

namespace Brarovo.Framework.Windows.Common.Services
{
    using Brarovo.Framework.Data;

    public static class ServerHelper
    {
        public static bool ServerConnected
        {
            get { return ServerInstance.INSTANCE != null && ServerInstance.INSTANCE.Connected; }
        }
    }

    /// <summary>
    /// The server the host is connected to, as the back-office data file describes it; null when the
    /// file has no server.
    /// </summary>
    public class ServerInstance
    {
        public static ServerInstance INSTANCE
        {
            get { return EntityManager.INSTANCE.Data.Server; }
        }

        [XmlAttribute]
        public bool Connected { get; set; }

        public ServerNode CurrentNode { get; set; } = new ServerNode();

        public ServerNode ChainNode { get; set; }
    }

    public class ServerNode
    {
        [XmlAttribute]
        public bool Chain { get; set; }
    }
}

namespace Brarovo.UI.Common.Helpers
{
    public static class GuiUtil
    {
        public static void ShowErrorMessage(IWin32Window owner, string text, string caption)
        {
            ShowMessageBox(owner, text, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public static void ShowInfoMessage(IWin32Window owner, string text)
        {
            ShowMessageBox(owner, text, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public static DialogResult ShowMessageBox(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return MessageBox.Show(owner, text, caption, buttons, icon);
        }
    }
}
