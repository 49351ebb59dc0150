using System;
using WixToolset.Dtf.WindowsInstaller;

namespace SetupBootstrapper
{
    /// <summary>
    /// Base of everything that runs Windows Installer. It raises the status, message, progress and
    /// error events the windows listen to, and answers the installer's external UI messages.
    /// </summary>
    public abstract class MSIInstallation
    {
        /// <summary>
        /// a status key ("progrInstall", "statDone", ...) and the package name
        /// </summary>
        public event msiStatus PackageStatusUpdate;
        /// <summary>
        /// the text of an ActionStart message
        /// </summary>
        public event msiMessage NewMsiMessage;
        /// <summary>
        /// the fields of a Progress message, split on ' '
        /// </summary>
        public event msiProgress MsiProgressUpdate;
        /// <summary>
        /// a failed installation: package name, error key, message and error code
        /// </summary>
        public event msiError ReportError;

        /// <summary>
        /// set to make the running installation answer Cancel to the next message
        /// </summary>
        protected bool cancel;

        /// <summary>
        /// the messages the external UI handler gets in silent mode
        /// </summary>
        public static InstallLogModes ilm = InstallLogModes.ActionStart | InstallLogModes.Progress | InstallLogModes.Error | InstallLogModes.Warning | InstallLogModes.Info;

        /// <summary>
        /// the name shown for the installation
        /// </summary>
        public abstract string Name { get; }

        protected void statusUpdate(string status, string name)
        {
            PackageStatusUpdate?.Invoke(status, name);
        }

        protected void msiMessage(string message)
        {
            NewMsiMessage?.Invoke(message);
        }

        protected void progressUpdate(string[] messages)
        {
            MsiProgressUpdate?.Invoke(messages);
        }

        protected void reportError(string name, string error, string message, int errorCode)
        {
            ReportError?.Invoke(name, error, message, errorCode);
        }

        /// <summary>
        /// Silent: no installer UI, the messages go to actionStartHandler filtered by ilm.
        /// Otherwise the full installer UI and no messages to the handler.
        /// </summary>
        protected void setUserInterface(InstallUIOptions uiOptions)
        {
            var externalUIHandler = new ExternalUIHandler(this.actionStartHandler);
            if (uiOptions == InstallUIOptions.Silent)
            {
                Installer.SetInternalUI(InstallUIOptions.Silent);
                Installer.SetExternalUI(externalUIHandler, ilm);
            }
            else
            {
                Installer.SetExternalUI(externalUIHandler, InstallLogModes.None);
                Installer.SetInternalUI(InstallUIOptions.Full);
            }
        }

        /// <summary>
        /// the external UI handler: ActionStart text goes to msiMessage, Progress text split on ' '
        /// goes to progressUpdate ("1: 0 2: 5000 3: 0 4: 1" gives [1] = "0", [3] = "5000", [7] = "1")
        /// </summary>
        /// <returns>Cancel once cancel is set, OK for a handled message, None otherwise</returns>
        protected MessageResult actionStartHandler(InstallMessage messageType, string message, MessageButtons buttons, MessageIcon icon, MessageDefaultButton defaultButton)
        {
            if (cancel)
            {
                return MessageResult.Cancel;
            }
            switch (messageType)
            {
                case InstallMessage.ActionStart:
                    msiMessage(message);
                    return MessageResult.OK;
                case InstallMessage.Progress:
                    progressUpdate(message.Split(' '));
                    return MessageResult.OK;
                default:
                    return MessageResult.None;
            }
        }
    }
}
