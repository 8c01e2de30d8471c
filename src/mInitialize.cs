using Bricscad.ApplicationServices;
using Bricscad.EditorInput;
using Teigha.DatabaseServices;
using Teigha.Runtime;

namespace ToolMain
{
    /// <summary>
    /// The plug-in's start: the commands that the CAD program registers, and the active document,
    /// database and editor that the tools work on (set by acMain._myInit).
    /// </summary>
    public class mInitialize
    {
        #region Basis

        internal static Document _doc;
        internal static Database _db;
        internal static Editor _ed;

        #endregion Basis

        #region Befehle

        [CommandMethod("RunLayerFilterImport")]
        public static void RunLayerFilterImport()
        {
            AcLayerFilterImport.Tool.RunLayerFilterImport();
        }

        [CommandMethod("RunLayerFilterListe")]
        public static void RunLayerFilterListe()
        {
            AcLayerFilterImport.Tool.RunLayerFilterListe();
        }

        [CommandMethod("RunTool")]
        public static void RunTool()
        {
            AcLayerFilterImport.Tool.RunTool(false, false);
        }

        #endregion Befehle
    }
}
