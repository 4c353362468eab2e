/*
 * Builds the plugin's one-page settings screen within the host setup framework. The constructor
 * keeps the host form and the config and language readers, initialises setup and sets the title.
 * CF_setupReadSettings fills the parallel ButtonHandler, ButtonText and ButtonValue arrays row by
 * row, pairing each used row with a handler. SetDisplayName edits the display name through a
 * keyboard dialog and saves it to the language store, while SetLogEvents saves its value to the
 * configuration store.
 */
namespace Shoutcast
{
    using System;
    using System.Windows.Forms;
    using centrafuse.Plugins;

    public class Setup : CFSetup
    {
        /// <summary>
        /// Path prefixes for the configuration and language entries.
        /// </summary>
        public static string ConfigSection = "/APPCONFIG/";
        public static string LanguageControlSection = "/APPLANG/SHOUTCAST/";
        public static string LanguageSection = "/APPLANG/SETUP/";

        public Setup(ICFMain mForm, ConfigReader config, LanguageReader lang)
        {
            MainForm = mForm;
            pluginConfig = config;
            pluginLang = lang;
            CF_initSetup(1, 1);
            CF_updateText("TITLE", pluginLang.ReadField("/APPLANG/SETUP/TITLE"));
        }

        public override void CF_setupReadSettings(int currentpage, bool advanced)
        {
            try
            {
                // Each ButtonValue[row++] assignment moves to the next row, so each page branch
                // below fills eight consecutive rows starting at CFSetupButton.One.
                int row = CFSetupButton.One;
                // Advanced mode puts the log-events setting in the fifth row, while basic mode
                // shows only the display name.
                if (advanced)
                {
                    if (currentpage == 1)
                    {
                        ButtonHandler[row] = SetDisplayName;
                        ButtonText[row] = pluginLang.ReadField("APPLANG/SETUP/DISPLAYNAME");
                        ButtonValue[row++] = pluginLang.ReadField("APPLANG/SHOUTCAST/DISPLAYNAME");
                        // Unused rows get a null handler and empty text and value, so every one of
                        // the eight rows is set on each read.
                        ButtonHandler[row] = null;
                        ButtonText[row] = "";
                        ButtonValue[row++] = "";
                        ButtonHandler[row] = null;
                        ButtonText[row] = "";
                        ButtonValue[row++] = "";
                        ButtonHandler[row] = null;
                        ButtonText[row] = "";
                        ButtonValue[row++] = "";
                        ButtonHandler[row] = SetLogEvents;
                        ButtonText[row] = pluginLang.ReadField("/APPLANG/SETUP/LOGEVENTS");
                        ButtonValue[row++] = pluginConfig.ReadField("/APPCONFIG/LOGEVENTS");
                        ButtonHandler[row] = null;
                        ButtonText[row] = "";
                        ButtonValue[row++] = "";
                        ButtonHandler[row] = null;
                        ButtonText[row] = "";
                        ButtonValue[row++] = "";
                        ButtonHandler[row] = null;
                        ButtonText[row] = "";
                        ButtonValue[row++] = "";
                    }
                }
                else if (currentpage == 1)
                {
                    ButtonHandler[row] = SetDisplayName;
                    ButtonText[row] = pluginLang.ReadField("APPLANG/SETUP/DISPLAYNAME");
                    ButtonValue[row++] = pluginLang.ReadField("APPLANG/SHOUTCAST/DISPLAYNAME");
                    ButtonHandler[row] = null;
                    ButtonText[row] = "";
                    ButtonValue[row++] = "";
                    ButtonHandler[row] = null;
                    ButtonText[row] = "";
                    ButtonValue[row++] = "";
                    ButtonHandler[row] = null;
                    ButtonText[row] = "";
                    ButtonValue[row++] = "";
                    ButtonHandler[row] = null;
                    ButtonText[row] = "";
                    ButtonValue[row++] = "";
                    ButtonHandler[row] = null;
                    ButtonText[row] = "";
                    ButtonValue[row++] = "";
                    ButtonHandler[row] = null;
                    ButtonText[row] = "";
                    ButtonValue[row++] = "";
                    ButtonHandler[row] = null;
                    ButtonText[row] = "";
                    ButtonValue[row++] = "";
                }
            }
            catch (Exception exception)
            {
                // Errors are logged with message and stack trace and then swallowed, so rows
                // filled before the failure stay as they are.
                CFTools.writeError(exception.Message, exception.StackTrace);
            }
        }

        private void SetDisplayName(ref object value)
        {
            try
            {
                object resultTag;
                string resultValue;
                string resultText;
                // The value holds the pressed row's index, and that row's current value seeds the
                // keyboard dialog.
                if (CF_systemDisplayDialog(CF_Dialogs.KeyBoard, pluginLang.ReadField("/APPLANG/SETUP/DISPLAYNAME"), ButtonValue[(int) value], null, out resultValue, out resultText, out resultTag, null, true, true, true, true, false, false, 1) == DialogResult.OK)
                {
                    // Only an OK result is saved; on cancel neither the store nor the shown value
                    // changes.
                    pluginLang.WriteField("/APPLANG/SHOUTCAST/DISPLAYNAME", resultValue);
                    // Updating the row's value lets the screen show the new name without reading
                    // the language store again.
                    ButtonValue[(int) value] = resultValue;
                }
            }
            catch (Exception exception)
            {
                // A failure while showing the dialog or saving is logged and swallowed, leaving
                // the row's previous value.
                CFTools.writeError(exception.Message, exception.StackTrace);
            }
        }

        private void SetLogEvents(ref object value)
        {
            // The value is stored in its string form under the log-events key.
            pluginConfig.WriteField("/APPCONFIG/LOGEVENTS", value.ToString());
        }
    }
}
