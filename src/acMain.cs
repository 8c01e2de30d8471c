using Bricscad.ApplicationServices;
using Bricscad.EditorInput;

namespace acMain
{
    /// <summary>
    /// Base class of the tools: binds ToolMain.mInitialize to the active document.
    /// </summary>
    class acMain
    {
        #region Basis

        /// <summary>
        /// Sets ToolMain.mInitialize._doc, _db and _ed to the active document, its database and editor.
        /// </summary>
        internal static void _myInit()
        {
            ToolMain.mInitialize._doc = Application.DocumentManager.MdiActiveDocument;
            ToolMain.mInitialize._db = ToolMain.mInitialize._doc.Database;
            ToolMain.mInitialize._ed = ToolMain.mInitialize._doc.Editor;
        }

        #endregion Basis
    }

    /// <summary>
    /// Selects the configuration a run uses: the tool's settings stored for this user.
    /// </summary>
    static class ConfigTemplate
    {
        #region Basis

        /// <summary>
        /// Reloads the stored settings from the user's settings file and names that file on the editor.
        /// </summary>
        internal static void SelectConfig(Editor _ed)
        {
            AcLayerFilterImport.Properties.Settings.Default.Reload();
            string _ConfigFile = System.Configuration.ConfigurationManager.OpenExeConfiguration(System.Configuration.ConfigurationUserLevel.PerUserRoamingAndLocal).FilePath;
            _ed.WriteMessage("\nKonfiguration aus " + _ConfigFile + " geladen.");
        }

        #endregion Basis
    }
}
