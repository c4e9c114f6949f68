// Stand-in of the back-office host's plug-in base classes, written for this project: settings
// loaded from the host's XML, the periodic run on a timer and one run at a time.
using System;
using System.Threading;
using System.Xml;
using Brarovo.Framework.Common;

namespace Brarovo.IntegrationPlugin
{
    [Serializable]
    public abstract class BasePluginSettings
    {
        /// <summary>
        /// Parses the settings XML and hands its document element to Load(XmlNode).
        /// </summary>
        public void Load(string xml)
        {
            var document = new XmlDocument();
            document.LoadXml(xml);
            Load(document.DocumentElement);
        }

        public virtual void Load(XmlNode settingsNode)
        {
        }

        public virtual void Save(XmlNode settingsNode)
        {
        }
    }

    [Serializable]
    public abstract class IntegrationSettings : BasePluginSettings
    {
    }

    public abstract class BaseIntegrationPlugin : MarshalByRefObject, IPlugin
    {
        protected LogWrapper logWrapper;
        private readonly object runLock = new object();
        private Timer timer;

        protected BaseIntegrationPlugin()
        {
            logWrapper = new LogWrapper(GetType());
        }

        public event EventHandler ProcessStarted;

        public event EventHandler ProcessStopped;

        public event Action<Exception> OnError;

        public abstract string DisplayName { get; }

        public abstract BasePluginSettings Settings { get; set; }

        public abstract void LoadSettings(string settingsXml);

        public abstract Type GetControlPanelType();

        protected abstract void RunPeriodicalProcess();

        protected virtual void OnStart()
        {
        }

        protected virtual void RegisterSingletonObjectForUsingThroughIpc(int pluginId)
        {
        }

        /// <summary>
        /// Registers the plug-in for IPC, starts it, and runs its periodic process every runPeriod;
        /// a tick that finds a run going is passed.
        /// </summary>
        public void Start(int pluginId, TimeSpan runPeriod)
        {
            RegisterSingletonObjectForUsingThroughIpc(pluginId);
            OnStart();
            timer = new Timer(state =>
            {
                if (!Monitor.TryEnter(runLock))
                {
                    return;
                }
                try
                {
                    ForcedRunProcess();
                }
                catch (Exception ex)
                {
                    logWrapper.Log.Error("Periodic run failed: " + ex.Message, ex);
                }
                finally
                {
                    Monitor.Exit(runLock);
                }
            }, null, runPeriod, runPeriod);
        }

        /// <summary>
        /// Runs the periodic process now, after any run under way; the failure reaches the caller.
        /// </summary>
        public void ForcedRunProcess()
        {
            lock (runLock)
            {
                ProcessStarted?.Invoke(this, EventArgs.Empty);
                try
                {
                    RunPeriodicalProcess();
                }
                finally
                {
                    ProcessStopped?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        protected void RaiseOnErrorEvent(Exception ex)
        {
            OnError?.Invoke(ex);
        }
    }
}
