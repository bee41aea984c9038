/*
 * Sends launcher messages to the log and, unless display is switched off, to a message box. The
 * static constructor turns display on and initialises logging the first time any member is used,
 * so any call here also sets up log4net. DisplayError and DisplayInfo log and then show a box,
 * while LogError and LogInfo only log.
 */
using System.Windows.Forms;

namespace LocalServerLauncher
{
    internal class MessageService
    {
        public static bool DisplayMessage;

        static MessageService()
        {
            DisplayMessage = true;

            LoggerService.Init();
        }

        public static void Stop()
        {
            LoggerService.Stop();
        }

        public static DialogResult Display(string message, MessageBoxIcon icon, MessageBoxButtons button = MessageBoxButtons.OK)
        {
            // When DisplayMessage is false, no box appears and None is returned; this is how
            // silent mode suppresses the UI.
            return DisplayMessage ? MessageBox.Show(message, @"Contoso SmartScripting Bridge", button, icon) : DialogResult.None;
        }

        public static void DisplayError(string message) //Launchers UI messages
        {
            LoggerService.Log.Error(message);

            Display(message, MessageBoxIcon.Error);
        }

        public static void DisplayInfo(string message)
        {
            LoggerService.Log.Info(message);

            Display(message, MessageBoxIcon.Information);
        }

        public static void LogError(string message)
        {
            LoggerService.Log.Error(message);
        }

        public static void LogInfo(string message)
        {
            LoggerService.Log.Info(message);
 
        }
    }
}
