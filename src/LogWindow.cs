/*
 * Hands out one lazily made shared instance whose logging and showing calls do nothing, so callers
 * can log without any window appearing.
 */
using System.Windows;

namespace RevitUniClassWizard
{
    public class LogWindow
    {
        private static LogWindow _instance;
        private static readonly object _lock = new object();
        
        public static LogWindow Instance
        {
            get
            {
                // Checking again under the lock stops two threads that both saw null from each
                // making its own instance.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new LogWindow();
                        }
                    }
                }
                return _instance;
            }
        }
        
        public void Log(string message, LogLevel level = LogLevel.Info)
        {
            // No operation, UI logging disabled
        }
        
        public void Show()
        {
            // No operation, UI logging disabled
        }
        
        public bool IsVisible => false;
    }
}
