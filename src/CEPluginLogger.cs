using System;
using System.IO;

namespace CEPlugin
{
    /// <summary>
    /// Appends errors to a log file in the model folder. It is called from catch blocks, so it
    /// never throws: before InitializeTarget names the folder it writes nowhere, and a log file
    /// that cannot be written is passed over.
    /// </summary>
    internal class CEPluginLogger
    {
        const string LOG_FILE_NAME = "CEPlugin.log";

        string log_path;

        public static CEPluginLogger Current { get; } = new CEPluginLogger();

        public bool IsInitialized => log_path != null;

        public void InitializeTarget(string model_path)
        {
            log_path = Path.Combine(model_path, LOG_FILE_NAME);
        }

        public void Error(Exception exception)
        {
            Error(exception, string.Empty);
        }

        public void Error(Exception exception, string message)
        {
            if (!IsInitialized)
                return;
            try
            {
                File.AppendAllText(log_path, $"{DateTime.UtcNow:u} {message}{Environment.NewLine}{exception}{Environment.NewLine}");
            }
            catch (Exception)
            {
                // Nothing is left to report a failing log to.
            }
        }
    }
}
