/*
 * Copies layer filters and layer groups from a chosen DWG file into the drawing open in BricsCAD,
 * and prints the current drawing's filter tree to the command line. The import works in stages. It
 * asks for a file and optionally clones every layer of that file. It reads a temporary copy into a
 * side database and rebuilds that file's filter hierarchy from the leaves upward as detached
 * copies. It then attaches the top-level copies under the current drawing's root when no filter of
 * the same name exists there. The current drawing, its editor and document are taken from
 * ToolMain.mInitialize. Recursive helpers pass results through static fields: a filter counter
 * that callers zero before each walk, and the last search hit, which callers read right after
 * searching.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Bricscad.ApplicationServices;
using Bricscad.EditorInput;
using Teigha.DatabaseServices;
using Teigha.Runtime;
using Teigha.LayerManager;

namespace AcLayerFilterImport
{
    /// <summary>
    /// Holds only static members; the state kept between calls lives in the static fields
    /// _Settings, _LayerFiltersExist, _FoundedLayerFilter, _MessagesShow and _ImportLayer.
    /// </summary>
    class Tool : acMain.acMain
    {
        #region Basis

        /// <summary>
        /// Assigned by both RunTool overloads. RunLayerFilterImport reads the settings into a local
        /// of the same name, which hides this field inside that method.
        /// </summary>
        internal static AcLayerFilterImport.Properties.Settings _Settings;

        /// <summary>
        ///  für http://forum.bricsys.com/index.php?showtopic=6400
        /// </summary>
        public static void RunTool(bool _ExportToAutoCAD, bool _Batch)
        {
            // Loads the settings, runs the shared initialization and the configuration selection
            // on the current editor, then continues with the database held by
            // ToolMain.mInitialize.
            _Settings = AcLayerFilterImport.Properties.Settings.Default;
            acMain.acMain._myInit();
            acMain.ConfigTemplate.SelectConfig(ToolMain.mInitialize._ed);
            RunTool(ToolMain.mInitialize._db);
        }
 
        /// <summary>
        /// Refreshes _Settings, then opens a transaction on the given database and commits it right
        /// away.
        /// </summary>
        public static void RunTool(Database _db)
        {
            _Settings = AcLayerFilterImport.Properties.Settings.Default;
            using (Transaction _myT = _db.TransactionManager.StartTransaction())
            {
                _myT.Commit();
            }
           
        }

        /// <summary>
        ///  für http://forum.bricsys.com/index.php?showtopic=6400
        /// </summary>
        public static void RunLayerFilterImport()
        {
            // Lets the user pick one DWG file and imports its layer filters and groups into the
            // current drawing.
            acMain.acMain._myInit();
            var _Settings = AcLayerFilterImport.Properties.Settings.Default;
            System.Windows.Forms.OpenFileDialog _Dialog = new System.Windows.Forms.OpenFileDialog();
            // The dialog is preset only when a real path is stored and that file still exists; the
            // stored value "--" counts as no previous file.
            if ((_Settings.LastFile != "--") && System.IO.File.Exists(_Settings.LastFile))
            {
                _Dialog.FileName = _Settings.LastFile;
            }
            // Description|pattern form, so the dialog lists only .dwg files.
            _Dialog.Filter = @"AutoCAD Zeichnung | *.dwg";
            _Dialog.DefaultExt = ".dwg";
            _Dialog.Multiselect = false;
            string _FileName= "";
            // Cancelling changes neither the settings nor the drawing. On OK the path is saved
            // before the import starts, so it is remembered even when the import fails.
            if (_Dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                _FileName = _Dialog.FileName;
                _Settings.LastFile = _FileName;
                _Settings.Save();
                ImportLayerFilterFromDrawing(_FileName);
            }
        }

        /// <summary>
        ///  für http://forum.bricsys.com/index.php?showtopic=6400
        /// </summary>
        public static void RunLayerFilterListe()
        {
            // Prints every filter of the current drawing as an indented tree, one line per filter,
            // using the int overload of RecurseLayerFilter.
            acMain.acMain._myInit();
            LayerFilterTree _LFTree = ToolMain.mInitialize._db.LayerFilters;
            // The counter is only incremented by the walk, so it must be zeroed first or the count
            // of an earlier walk would carry over.
            _LayerFiltersExist = 0;
            RecurseLayerFilter(_LFTree.Root, 0);
        }

        /// <summary>
        /// Imports the filters and groups of fileName into the current drawing. The source is read
        /// from a temporary copy into a database without a document while the active document is
        /// locked. The side database, the lock and the temp copy are released in finally, whether
        /// the import succeeds or throws.
        /// </summary>
        private static bool ImportLayerFilterFromDrawing(string fileName)
        {
            // Asks whether the source drawing's layers are cloned as well; Ja is the default and
            // Enter is accepted.
            PromptKeywordOptions _pkO = new PromptKeywordOptions("\nLayer für Gruppenfilter importieren?");
            _pkO.Keywords.Add("Ja");
            _pkO.Keywords.Add("Nein");
            _pkO.AppendKeywordsToMessage = true;
            _pkO.AllowNone = true;
            _pkO.Keywords.Default = "Ja";
            PromptResult _pr = ToolMain.mInitialize._ed.GetKeywords(_pkO);
            // The comparison is exact. Only the result Nein turns layer import off; Ja, Enter or
            // any other result leaves it on.
            if (_pr.StringResult == "Nein")
            {
                _ImportLayer = false;
            }
            else
            {
                _ImportLayer = true;
            }
            bool _Returns = false;
            // When the file no longer exists, nothing is read or changed after the prompt and
            // false is returned.
            if (System.IO.File.Exists(fileName) == true)
            {
                // The separator is appended only when the temp path lacks one, so the file name is
                // joined correctly either way.
                string _TempDir = System.IO.Path.GetTempPath();
                if (_TempDir.EndsWith(@"\") == false)
                {
                    _TempDir += @"\";
                }
                // Eight-character base name from GenPass. The source drawing is read from this
                // copy, and finally deletes the copy afterwards.
                string _TempTeilname = GenPass();
                string _TempDrawingName = _TempDir + _TempTeilname + @".dwg";
                System.IO.File.Copy(fileName, _TempDrawingName);
                // Locked for the whole import because the current drawing's layer table and filter
                // tree are written; the lock is disposed in finally.
                DocumentLock _Lock = Bricscad.ApplicationServices.Application.DocumentManager.MdiActiveDocument.LockDocument();
                // An empty database with no default objects and no document, as ReadDwgFile needs
                // in order to fill it.
                Database _sourceDb = new Database(false,false);
                ToolMain.mInitialize._ed.WriteMessage(fileName + @".. gefunden.");
                try
                {
                    // Reads the temp copy with read sharing, code page conversion allowed and an
                    // empty password.
                    _sourceDb.ReadDwgFile(_TempDrawingName,System.IO.FileShare.Read,true,"");

                    if (_ImportLayer)
                    {
                        #region Importieren aller Layer im Zieldokument in aktuelle Datenbank

                        // Runs before GetAllLayer, so the name map built next already contains the
                        // cloned layers and group copies can link to them.
                        ImportAllLayerFromDrawing(_sourceDb);

                        #endregion
                    }
                    // Name-to-ObjectId map of the current drawing's layers, used to relink group
                    // members. A source layer whose name is not a key here is left out of the
                    // copied group.
                    Hashtable _AllLayerInDwg = GetAllLayer();
                    Teigha.DatabaseServices.TransactionManager _sourceDbTransactionManager = _sourceDb.TransactionManager;
                    // This transaction belongs to the source database. Source group members are
                    // opened through it, and the current drawing's tree is changed while it is
                    // open. The source database is never saved and is disposed in finally.
                    using (Transaction _Ta = _sourceDbTransactionManager.StartTransaction())
                    {
                        //connect to layerfilters of opened drawing
                        LayerFilterTree _lfSourceTree = _sourceDb.LayerFilters;
                        LayerFilter _lfSource = _lfSourceTree.Root;

                        #region get structure

                        // Filled with every filter below the source root in the order
                        // LayerFilterRecurse yields.
                        List<LayerFilter> _DeepestLF = new List<LayerFilter>(); // alle
                        List<LayerFilter> _groupLFFound = new List<LayerFilter>();
                        System.Collections.Hashtable _OldParentsHT = new Hashtable();
                        LayerFilterRecurse(_lfSource, _DeepestLF);
                        // Leaves, meaning filters without nested filters, start the bottom-up
                        // walk. Example: root → A → {B, C} and C → D give the leaves B and D.
                        foreach (LayerFilter _LF in _DeepestLF)
                        {
                            if (_LF.NestedFilters.Count == 0)
                            {
                                _groupLFFound.Add(_LF);
                            }
                        }
                        foreach (LayerFilter _LF in _groupLFFound)
                        {
                            _DeepestLF.Remove(_LF);
                        }

                        #endregion

                        #region erst alle layerfilter/layergruppen erstellen, die keine kinder haben

                        // Builds the copies level by level. Each outer round takes the work list
                        // and groups items by parent. It nests each item's copy into a copy of its
                        // parent and queues every parent seen for the first time as the next work
                        // list. In the example, round 1 handles B and D, creating A' and C' with
                        // B' and D' inside. Round 2 handles A and C and nests C' into A'. Round 3
                        // handles the source root, whose Parent is null, so nothing more is
                        // queued.
                        List<LayerFilter> _LFramDeepestLF = new List<LayerFilter>();
                        // Maps a source filter to its detached copy. Keys are parents copied while
                        // their children were handled, or children that could not be nested
                        // because the parent is null, dynamically generated or without a copy. A
                        // value is null when no copy could be made.
                        Hashtable _NewCreatedHT = new Hashtable();
                        while (_groupLFFound.Count > 0)
                        {
                            // A fresh queue for the parents first seen in this round.
                            _LFramDeepestLF = new List<LayerFilter>();
                            while (_groupLFFound.Count > 0)
                            {

                                // neue filter anlegen
                                LayerFilter _LFParentRAM = _groupLFFound[0].Parent;
                                bool _LFExist = (_groupLFFound[0].Name == "ausgeschaltene RL");
                                object _newFilterRAM = null;
                                // Each parent is copied once. The copy made for its first child is
                                // found again in _NewCreatedHT for its other children, in this
                                // round or a later one.
                                if (_LFParentRAM != null && !_LFParentRAM.DynamicallyGenerated)
                                {
                                    if (_LFParentRAM != null && _NewCreatedHT.Contains(_LFParentRAM))
                                    {
                                        _newFilterRAM = (LayerFilter)_NewCreatedHT[_LFParentRAM];
                                    }
                                    else
                                    {
                                        // A plain LayerFilter copy is tried first. Only when that
                                        // throws is the source checked for being exactly a
                                        // LayerGroup; if so, a group copy with relinked members is
                                        // built, otherwise no copy is made.
                                        try
                                        {
                                            _newFilterRAM = new LayerFilter();
                                            ((LayerFilter)_newFilterRAM).Name = _LFParentRAM.Name;
                                            ((LayerFilter)_newFilterRAM).FilterExpression = _LFParentRAM.FilterExpression;
                                            // Keyed by the source parent so that later children
                                            // and later rounds nest into this same copy.
                                            _NewCreatedHT.Add(_LFParentRAM, _newFilterRAM);

                                        }
                                        catch
                                        {
                                            if (_LFParentRAM.GetType() == typeof(LayerGroup))
                                            {
                                                LayerGroup _newFilterRAMGroup = new LayerGroup();
                                                _newFilterRAMGroup.Name = _LFParentRAM.Name;
                                                try
                                                {
                                                    // Member ids belong to the source database, so each
                                                    // record is opened through _Ta and matched by name
                                                    // to the current drawing. An exception stops
                                                    // relinking for this group but keeps the members
                                                    // already added, and the group copy is still kept.
                                                    LayerCollection _ListLayerOfLG = ((LayerGroup)_LFParentRAM).LayerIds;
                                                    foreach (ObjectId _LayerId in _ListLayerOfLG)
                                                    {
                                                        LayerTableRecord _LayerTableRecord = (LayerTableRecord)_Ta.GetObject(_LayerId, Teigha.DatabaseServices.OpenMode.ForRead);
                                                        if (_AllLayerInDwg.Contains(_LayerTableRecord.Name))
                                                        {
                                                            _newFilterRAMGroup.LayerIds.Add((ObjectId)_AllLayerInDwg[_LayerTableRecord.Name]);
                                                        }
                                                        _LayerTableRecord.Close();
                                                    }
                                                }
                                                catch (System.Exception ex)
                                                {
                                                    ToolMain.mInitialize._ed.WriteMessage("\n" + _newFilterRAMGroup.Name + ": Error during copy: " + ex.Message);
                                                }
                                                _newFilterRAM = _newFilterRAMGroup;
                                                _NewCreatedHT.Add(_LFParentRAM, _newFilterRAM);
                                            }
                                            else
                                            {
                                                _newFilterRAM = null;
                                            }
                                        }
                                    }
                                }
                                // Collects this item and its siblings with the same parent. They
                                // are removed from the work list together and recorded under that
                                // parent below.
                                List<LayerFilter> _List = new List<LayerFilter>();
                                // An item already in _NewCreatedHT is a parent copied in an
                                // earlier round; that copy, with its nested children, is nested
                                // into the parent copy instead of copying the item again.
                                _List.Add(_groupLFFound[0]);
                                // das erste Element wurde schon für die Parent-Liste eingelesen
                                if (_newFilterRAM != null && _NewCreatedHT.Contains(_groupLFFound[0]))
                                {
                                    ((LayerFilter)_newFilterRAM).NestedFilters.Add((LayerFilter)_NewCreatedHT[_groupLFFound[0]]);
                                }
                                else
                                {
                                    // Otherwise the item gets a fresh copy, built with the same
                                    // filter-then-group fallback as its parent.
                                    object _newFilterRAMChild = null;
                                    try
                                    {
                                        _newFilterRAMChild = new LayerFilter();
                                        ((LayerFilter)_newFilterRAMChild).Name = _groupLFFound[0].Name;
                                        ((LayerFilter)_newFilterRAMChild).FilterExpression = _groupLFFound[0].FilterExpression;
                                    }
                                    catch
                                    {
                                        if (_groupLFFound[0].GetType() == typeof(LayerGroup))
                                        {
                                            LayerGroup _newFilterRAMGroupChild = new LayerGroup();
                                            _newFilterRAMGroupChild.Name = _groupLFFound[0].Name;
                                            try
                                            {
                                                LayerCollection _ListLayerOfLG = ((LayerGroup)_groupLFFound[0]).LayerIds;
                                                foreach (ObjectId _LayerId in _ListLayerOfLG)
                                                {
                                                    LayerTableRecord _LayerTableRecord = (LayerTableRecord)_Ta.GetObject(_LayerId, Teigha.DatabaseServices.OpenMode.ForRead);
                                                    if (_AllLayerInDwg.Contains(_LayerTableRecord.Name))
                                                    {
                                                        _newFilterRAMGroupChild.LayerIds.Add((ObjectId)_AllLayerInDwg[_LayerTableRecord.Name]);
                                                    }
                                                    _LayerTableRecord.Close();
                                                }
                                            }
                                            catch (System.Exception ex)
                                            {
                                                ToolMain.mInitialize._ed.WriteMessage("\n" + _newFilterRAMGroupChild.Name + ": Error during copy: " + ex.Message);
                                            }
                                            _newFilterRAMChild = _newFilterRAMGroupChild;
                                        }
                                        else
                                        {
                                            _newFilterRAMChild = null;
                                        }
                                    }
                                    // Children whose parent is the root or dynamic, or whose parent
                                    // copy failed, are keyed under themselves; the Contains check
                                    // prevents a duplicate-key exception on a repeated node.
                                    if (_LFParentRAM == null || _LFParentRAM.DynamicallyGenerated || _newFilterRAM == null)
                                    {
                                        // When the item is already a key, the fresh copy is
                                        // dropped and the earlier copy with its nested children
                                        // stays.
                                        if (_groupLFFound[0] == null || !_NewCreatedHT.Contains(_groupLFFound[0]))
                                        {
                                            _NewCreatedHT.Add(_groupLFFound[0], _newFilterRAMChild);
                                        }
                                    }
                                    else
                                    {
                                        // Nesting uses the exact runtime type: only copies that
                                        // are exactly LayerFilter or LayerGroup are added to the
                                        // parent copy.
                                        if (_newFilterRAMChild != null)
                                        {
                                            if (_newFilterRAMChild.GetType() == typeof(LayerFilter))
                                            {
                                                ((LayerFilter)_newFilterRAM).NestedFilters.Add((LayerFilter)_newFilterRAMChild);
                                            }
                                            else if (_newFilterRAMChild.GetType() == typeof(LayerGroup))
                                            {
                                                ((LayerFilter)_newFilterRAM).NestedFilters.Add((LayerGroup)_newFilterRAMChild);
                                            }
                                        }
                                    }
                                }
                                // suche weitere im gleichen Parent
                                for (int a = 1; a < _groupLFFound.Count; a++)
                                {
                                    // Siblings are handled in the same pass, so the parent copy is
                                    // looked up once per group. The checks mirror those for the
                                    // first item, except that a null copy is not stored at all.
                                    // When the parent is not dynamic but has no copy, the child
                                    // copy is keyed under itself.
                                    if (_groupLFFound[a].Parent == _LFParentRAM)
                                    {
                                        _List.Add(_groupLFFound[a]);
                                        if (_newFilterRAM != null && _NewCreatedHT.Contains(_groupLFFound[a]))
                                        {
                                            ((LayerFilter)_newFilterRAM).NestedFilters.Add((LayerFilter)_NewCreatedHT[_groupLFFound[a]]);
                                        }
                                        else
                                        {
                                            object _newFilterRAMChild = null;
                                            try
                                            {
                                                _newFilterRAMChild = new LayerFilter();
                                                ((LayerFilter)_newFilterRAMChild).Name = _groupLFFound[a].Name;
                                                ((LayerFilter)_newFilterRAMChild).FilterExpression = _groupLFFound[a].FilterExpression;
                                            }
                                            catch
                                            {
                                                if (_groupLFFound[a].GetType() == typeof(LayerGroup))
                                                {
                                                    LayerGroup _newFilterRAMGroupChild = new LayerGroup();
                                                    _newFilterRAMGroupChild.Name = _groupLFFound[a].Name;
                                                    try
                                                    {
                                                        LayerCollection _ListLayerOfLG = ((LayerGroup)_groupLFFound[a]).LayerIds;
                                                        foreach (ObjectId _LayerId in _ListLayerOfLG)
                                                        {
                                                            LayerTableRecord _LayerTableRecord = (LayerTableRecord)_Ta.GetObject(_LayerId, Teigha.DatabaseServices.OpenMode.ForRead);
                                                            if (_AllLayerInDwg.Contains(_LayerTableRecord.Name))
                                                            {
                                                                _newFilterRAMGroupChild.LayerIds.Add((ObjectId)_AllLayerInDwg[_LayerTableRecord.Name]);
                                                            }
                                                            _LayerTableRecord.Close();
                                                        }
                                                    }
                                                    catch (System.Exception ex)
                                                    {
                                                        ToolMain.mInitialize._ed.WriteMessage("\n" + _newFilterRAMGroupChild.Name + ": Error during copy: " + ex.Message);
                                                    }
                                                    _newFilterRAMChild = _newFilterRAMGroupChild;
                                                }
                                                else
                                                {
                                                    _newFilterRAMChild = null;
                                                }
                                            }
                                            if (_newFilterRAMChild != null)
                                            {
                                                if (_LFParentRAM == null || _LFParentRAM.DynamicallyGenerated)
                                                {
                                                    if (_groupLFFound[a] == null || !_NewCreatedHT.Contains(_groupLFFound[a]))
                                                    {
                                                        _NewCreatedHT.Add(_groupLFFound[a], _newFilterRAMChild);
                                                    }
                                                }
                                                else
                                                {
                                                    if (_newFilterRAM != null)
                                                    {
                                                        if (_newFilterRAMChild.GetType() == typeof(LayerFilter))
                                                        {
                                                            ((LayerFilter)_newFilterRAM).NestedFilters.Add((LayerFilter)_newFilterRAMChild);
                                                        }
                                                        else if (_newFilterRAMChild.GetType() == typeof(LayerGroup))
                                                        {
                                                            ((LayerFilter)_newFilterRAM).NestedFilters.Add((LayerGroup)_newFilterRAMChild);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        if ((_groupLFFound[a] == null || !_NewCreatedHT.Contains(_groupLFFound[a])))
                                                        {
                                                            _NewCreatedHT.Add(_groupLFFound[a], _newFilterRAMChild);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                // die in _List aus _groupLFFound entfernen
                                foreach (LayerFilter _LF in _List)
                                {
                                    // Removing the handled items shrinks the work list, so the
                                    // inner loop ends once every item of this round has been
                                    // grouped.
                                    _groupLFFound.Remove(_LF);
                                }

                                // Handled items are recorded under their parent, or under key 0
                                // when there is none, which is the case for the root. Newly
                                // handled items are placed before earlier ones. Only a parent seen
                                // for the first time is queued, so a parent whose children arrive
                                // in several rounds is handled once.
                                if (_LFParentRAM == null)
                                {
                                    if (_OldParentsHT.Contains(0))
                                    {
                                        List<LayerFilter> _Value2 = (List<LayerFilter>)_OldParentsHT[0];
                                        _List.AddRange(_Value2);
                                        _OldParentsHT[0] = _List;
                                    }
                                    else
                                    {
                                        _OldParentsHT.Add(0, _List);
                                    }
                                }
                                else
                                {
                                    if (_OldParentsHT.Contains(_LFParentRAM))
                                    {
                                        List<LayerFilter> _Value2 = (List<LayerFilter>)_OldParentsHT[_LFParentRAM];
                                        _List.AddRange(_Value2);
                                        _OldParentsHT[_LFParentRAM] = _List;
                                    }
                                    else
                                    {
                                        _OldParentsHT.Add(_LFParentRAM, _List);
                                        _LFramDeepestLF.Add(_LFParentRAM);
                                    }
                                }
                            }
                            // die Parents aus _LFramDeepestLF als neue in _groupLFFound
                            foreach (LayerFilter _LF in _LFramDeepestLF)
                            {
                                _groupLFFound.Add(_LF);
                            }
                        }

                        #endregion
                        // The current drawing's tree; top-level copies are attached to its root's
                        // collection.
                        LayerFilterTree _lfImportTree = ToolMain.mInitialize._db.LayerFilters;
                        LayerFilterCollection _lfImportNested = _lfImportTree.Root.NestedFilters;
                        // Counts, and prints, the filters already present so the number added can
                        // be reported at the end.
                        _LayerFiltersExist = 0;
                        RecurseLayerFilter(_lfImportTree.Root, 0);
                        int _currentLayerfiltersExist = _LayerFiltersExist;

                        #region neue layerfilter in die richtigen bHs kopieren

                        // Only copies whose Parent is null are attached, since a copy nested into
                        // another copy travels with it. The whole current tree is first searched
                        // for the same name, ignoring case. A match anywhere blocks the whole
                        // branch, and its children are not merged into the existing filter.
                        foreach (object _ChildKeys in _NewCreatedHT.Keys)
                        {
                            // Null values, from items that could not be copied, are skipped; the
                            // branches below test for the exact types LayerFilter and LayerGroup.
                            if (_NewCreatedHT[_ChildKeys] != null)
                            {
                                if (_NewCreatedHT[_ChildKeys].GetType() == typeof(LayerFilter))
                                {
                                    LayerFilter _LF = (LayerFilter)_NewCreatedHT[_ChildKeys];
                                    if (_LF.Parent == null)
                                    {
                                        try
                                        {
                                            // SearchLayerFilter reports only through
                                            // _FoundedLayerFilter, so the field is read right
                                            // after the call.
                                            SearchLayerFilter(_LF.Name, _lfImportTree.Root);
                                            if (_FoundedLayerFilter == null)
                                            {
                                                // Adding the top copy to the root's collection
                                                // brings its nested copies along.
                                                _lfImportNested.Add(_LF);
                                                ToolMain.mInitialize._ed.WriteMessage("\n" + _LF.Name + " added");
                                            }
                                            else
                                            {
                                                ToolMain.mInitialize._ed.WriteMessage("\n" + _LF.Name + "NOT added(exist)");
                                            }
                                        }
                                        catch
                                        {
                                            ToolMain.mInitialize._ed.WriteMessage("\n" + _LF.Name + "NOT added");
                                        }
                                    }
                                }
                                else if (_NewCreatedHT[_ChildKeys].GetType() == typeof(LayerGroup))
                                {
                                    LayerGroup _LF = (LayerGroup)_NewCreatedHT[_ChildKeys];
                                    if (_LF.Parent == null)
                                    {
                                        try
                                        {
                                            SearchLayerFilter(_LF.Name, _lfImportTree.Root);
                                            if (_FoundedLayerFilter == null)
                                            {
                                                _lfImportNested.Add(_LF);
                                                ToolMain.mInitialize._ed.WriteMessage("\n" + _LF.Name + " added");
                                            }
                                            else
                                            {
                                                ToolMain.mInitialize._ed.WriteMessage("\n" + _LF.Name + "NOT added(exist)");
                                            }
                                        }
                                        catch
                                        {
                                            ToolMain.mInitialize._ed.WriteMessage("\n" + _LF.Name + "NOT added");
                                        }
                                    }
                                }

                            }
                        }
                        // Changes to the tree become part of the drawing through this assignment
                        // back to LayerFilters.
                        ToolMain.mInitialize._db.LayerFilters = _lfImportTree;
                        // Queued to run after the current command returns, so AUDIT with fixing
                        // runs after the counts below are taken.
                        ToolMain.mInitialize._doc.SendStringToExecute(@"(command ""_.audit"" ""_y"") ", true, false, false);
                        // Zeroed again so the second walk counts the whole tree after attaching.
                        _LayerFiltersExist = 0;
                        RecurseLayerFilter(_lfImportTree.Root, 0);
                        // The difference counts every filter added anywhere in the tree, nested
                        // copies included. Example: 12 before and 17 after prints 17 found and 5
                        // new.
                        ToolMain.mInitialize._ed.WriteMessage("\n" + _LayerFiltersExist.ToString() + " Layerfilters found -  New by copy " + (_LayerFiltersExist - _currentLayerfiltersExist).ToString() + " from " + fileName + ".");
                        #endregion

                        // Commits the source database's transaction; the source file itself is not
                        // written.
                        _Ta.Commit();
                    }
                }
                catch (Teigha.Runtime.Exception ex)
                {
                    _Returns = false;
                    ToolMain.mInitialize._ed.WriteMessage("\nError during copy: " + ex.Message);
                }
                finally
                {
                    // Cleanup order: side database, then document lock, then the temp copy. A
                    // failed delete is ignored.
                    _sourceDb.Dispose();
                    _Lock.Dispose();
                    try
                    {
                        System.IO.File.Delete(_TempDrawingName);
                    }
                    catch
                    {
                    }
                }
            }
           
            return _Returns;
           
        }

        /// <summary>
        /// Returns a map from layer name to ObjectId for every layer of the current drawing that
        /// could be read. Keys use the default case-sensitive comparison, so lookups must match the
        /// name's case. On an exception the message is printed and the map built so far is
        /// returned, so the result is never null.
        /// </summary>
        public static Hashtable GetAllLayer()
        {
            Hashtable _ReturnHT = new Hashtable();
       
            try
            {
                using (Transaction _Ta = ToolMain.mInitialize._db.TransactionManager.StartTransaction())
                {
                    // get list of layers
                    LayerTable _LayerTable = (LayerTable)_Ta.GetObject(ToolMain.mInitialize._db.LayerTableId, Teigha.DatabaseServices.OpenMode.ForRead);
                    LayerTableRecord _Layer = null;
                    foreach (ObjectId _LID in _LayerTable)
                    {
                        _Layer = null;
                        try
                        {
                            // Records are opened with ObjectId.Open, not through the transaction,
                            // and closed in finally. A record that fails to open, or whose name is
                            // already a key, is skipped.
                            _Layer = (LayerTableRecord)_LID.Open(Teigha.DatabaseServices.OpenMode.ForRead);
                            _ReturnHT.Add(_Layer.Name, _LID);
                        }
                        catch
                        {
                        }
                        finally
                        {
                            if (_Layer != null) _Layer.Close();
                        }
                    }
                    _LayerTable.Close();

                }
            }
            catch (Teigha.Runtime.Exception ex)
            {
                ToolMain.mInitialize._ed.WriteMessage("Fehler! " + ex.Message);
            }
            catch (System.Exception ex)
            {
                ToolMain.mInitialize._ed.WriteMessage("Fehler! " + ex.Message);
            }

            return _ReturnHT;
        }

        /// <summary>
        /// Tells whether a layer of that name exists in the current drawing. A lookup that throws,
        /// or that returns a null id, gives false. The table is opened directly and closed in
        /// finally.
        /// </summary>
        public static bool LayerExist(string Layername)
        {
            // Example: for a missing layer X the message reads Layer "X"  NICHT gefunden.; a found
            // one omits NICHT.
            string _Meldung = "\nLayer \"" + Layername + "\" ";
            bool _Returns = false;
            LayerTable _LayerTable = null;
            try
            {
                _LayerTable = (LayerTable)ToolMain.mInitialize._db.LayerTableId.Open(Teigha.DatabaseServices.OpenMode.ForRead);
                ObjectId _NNRLayerId = _LayerTable[Layername];
                if (_NNRLayerId.IsNull == false)
                {
                    _Returns = true;
                }
            }
            catch
            {
            }
            finally
            {
                if (_LayerTable != null) _LayerTable.Close();
            }
            if (_Returns == false)
            {
                _Meldung += " NICHT ";
            }
            _Meldung += "gefunden.";
            
            // The message is written only while _MessagesShow is true; the result does not depend
            // on it.
            if (_MessagesShow)
            {
                ToolMain.mInitialize._ed.WriteMessage(_Meldung);
            }
            return _Returns;
        }

        /// <summary>
        /// The loop runs for i = 0..7, because intLimitLength 7 is inclusive. The pool holds 24 +
        /// 10 + 27 = 61 characters, some of them twice.
        /// </summary>
        public static string GenPass()
        {
            //this generates a string of 8 letters (upper and lower) and numbers
            int intLimitLength = 7;

            //available characters: 24 letters, 10 numbers, 27 letters
            String strPassChars = "axfthnkolsxdfvbhjnztwdse";
            strPassChars += "0123456789";
            strPassChars += "QSCFTZJMKOPAYDCGBJMLIHZFRSW";

            string _Returns = "";
            // The cast keeps the low 32 bits of the tick count, which serve as the seed and as the
            // offset of the random range.
            int _tick = (int)System.DateTime.Now.Ticks;
            int _tick2 = _tick + strPassChars.Length;
            //create a random object using the current time ticks as the seed
            System.Random rdm = new Random(_tick);

            //add one random character per loop until intLimitLength is reached
            for (int i = 0; i <= intLimitLength; i++)
            {
                // Next returns a value in [_tick, _tick + 61), and subtracting _tick gives an
                // index from 0 to 60. Example: with _tick 1000 and a result of 1005, index 5 picks
                // 'n'.
                int tmpIndex = rdm.Next(_tick, _tick2);
                _Returns += strPassChars.Substring(tmpIndex - _tick, 1);
            }
            //return final value
            return _Returns;
        }

        /// <summary>
        /// Clones every layer record of sourceDb into the current drawing's layer table with
        /// WblockCloneObjects. Replace means a same-named layer already in the current drawing
        /// takes the source layer's properties. Returns true when at least one id was cloned, and
        /// false when the table yields no ids or a Teigha exception occurs.
        /// </summary>
        private static bool ImportAllLayerFromDrawing(Database sourceDb)
        {
            bool _Returns = false;
            try
            {
                ObjectIdCollection _LayerIds = new ObjectIdCollection();

                //connect object layertable of opened drawing
                Teigha.DatabaseServices.TransactionManager transMan = sourceDb.TransactionManager;

                //get count of layers
                using (transMan.StartTransaction())
                {
                    LayerTable _LayerTable =    (LayerTable)transMan.GetObject(sourceDb.LayerTableId, OpenMode.ForRead, false);
                    LayerTableRecord _Layer=null;

                    foreach (ObjectId _LayerId in _LayerTable)
                    {
                        _Layer = (LayerTableRecord)transMan.GetObject(_LayerId, OpenMode.ForRead, false);

                        _LayerIds.Add(_LayerId);

                        _Layer.Dispose();  
                    }
                }
                //copy them into current drawing
                IdMapping _IDMapping;
                if (_LayerIds.Count > 0)
                {
                    _IDMapping = new IdMapping();
                    sourceDb.WblockCloneObjects(_LayerIds,ToolMain.mInitialize._db.LayerTableId, _IDMapping, DuplicateRecordCloning.Replace, false);

                    _Returns = true;
                }
                ToolMain.mInitialize._ed.WriteMessage("\nCopied " + _LayerIds.Count.ToString() + " layers from to the current drawing.");

            }
            catch (Teigha.Runtime.Exception ex)
            {
                _Returns = false;
                ToolMain.mInitialize._ed.WriteMessage("\nError during copy: " + ex.Message);
            }
            return _Returns;
        }

        /// <summary>
        /// Groups the filters of _deepestLF by Parent into a Hashtable from parent to children list
        /// and empties the input list. Each pass takes the parent of the first remaining item and
        /// collects every item sharing it, so each parent becomes one key. Example: [B(A), D(C),
        /// E(A)] gives {A: [B, E], C: [D]}.
        /// </summary>
        private static Hashtable GetStructure(List<LayerFilter> _deepestLF, List<LayerFilter> _ListALL)
        {
            System.Collections.Hashtable _ReturnHashtable = new Hashtable();
            while (_deepestLF.Count > 0)
            {
                // headparent finden
                LayerFilter _LFParent = _deepestLF[0].Parent;
                List<LayerFilter> _List = new List<LayerFilter>();

                _List.Add(_deepestLF[0]);
                // das erste Element wurde schon für die Parent-Liste eingelesen
                for (int a = 1; a < _deepestLF.Count; a++)
                {
                    if (_deepestLF[a].Parent == _LFParent)
                    {
                        _List.Add(_deepestLF[a]);
                    }
                }
                // die in _List aus _DeepestLF entfernen
                foreach (LayerFilter _LF in _List)
                {
                    _deepestLF.Remove(_LF);
                }

                // die _List hinzufügen
                _ReturnHashtable.Add(_LFParent, _List);
            }
            return _ReturnHashtable;
        }

        /// <summary>
        /// Appends all descendants of _LF, but not _LF itself, to _LSTLF and returns that same
        /// list. Each level appends its direct children first and then descends into them in order.
        /// Example: a root with A and B, where A holds A1, yields A, B, A1.
        /// </summary>
        private static List<LayerFilter> LayerFilterRecurse(LayerFilter _LF, List<LayerFilter> _LSTLF)
        {
            List<LayerFilter> _Recur = new List<LayerFilter>();

            LayerFilterCollection _LFCol = _LF.NestedFilters;
            IEnumerator _NestedFiltersEnumerator = _LFCol.GetEnumerator();
            while (_NestedFiltersEnumerator.MoveNext())
            {
                LayerFilter _NestedFilter = (LayerFilter)_NestedFiltersEnumerator.Current;
                _Recur.Add(_NestedFilter);
                _LSTLF.Add(_NestedFilter);
            }
            foreach (LayerFilter _LF2 in _Recur)
            {
                _LSTLF = LayerFilterRecurse(_LF2, _LSTLF);
            }
            return _LSTLF;
        }

        /// <summary>
        /// Walks the tree below _LF depth-first, printing each name and passing its name,
        /// expression and parent to CreateLayerFilter, which writes into the current drawing's
        /// tree. The child count is read once before the loop.
        /// </summary>
        private static void RecurseLayerFilter(LayerFilter _LF, LayerFilter _PLF)
        {
            LayerFilterCollection _LFCol = _LF.NestedFilters;
            int _CountLFCol = _LFCol.Count;

            for (int i = 0; i < _CountLFCol; i++)
            { 
                LayerFilter _NestedFilter = _LFCol[i];
                ToolMain.mInitialize._ed.WriteMessage("\n" + _NestedFilter.Name);
                CreateLayerFilter(_NestedFilter.Name, _NestedFilter.FilterExpression, _NestedFilter.Parent);
                RecurseLayerFilter(_NestedFilter, _NestedFilter.Parent);
            }
        }

        /// <summary>
        /// Filters visited by the int overload of RecurseLayerFilter. It only grows, so callers set
        /// it to 0 before each count and read it afterwards.
        /// </summary>
        internal static int _LayerFiltersExist = 0;

        /// <summary>
        /// Depth-first print and count of every filter below _LF; the _LF passed in is itself
        /// neither printed nor counted. _level sets the indent: at level 2, a filter X prints as
        /// two tabs followed by -&gt;X.
        /// </summary>
        private static void RecurseLayerFilter(LayerFilter _LF, int _level)
        {
            LayerFilterCollection _LFCol = _LF.NestedFilters;
            IEnumerator _NestedFiltersEnumerator = _LFCol.GetEnumerator();
           while (_NestedFiltersEnumerator.MoveNext())
            {
                _LayerFiltersExist++;
                LayerFilter _NestedFilter = (LayerFilter)_NestedFiltersEnumerator.Current;
                string _lvl = "->";
                for (int i = 0; i < _level; i++)
                {
                    _lvl = "\t" + _lvl;
                }
                ToolMain.mInitialize._ed.WriteMessage("\n" + _lvl + _NestedFilter.Name);
                RecurseLayerFilter(_NestedFilter, _level + 1);
            }
        }


        /// <summary>
        /// Creates a filter in the current drawing, or nothing when the expression is empty. When
        /// the parent is null or is a root, meaning its own Parent is null, the filter goes
        /// straight under the root. Otherwise the parent is found by name and the filter is nested
        /// there; when no filter has that name, nothing is added, though the tree is still assigned
        /// back. Exceptions are swallowed.
        /// </summary>
        private static void CreateLayerFilter(string _Name, string _FilterExpression, LayerFilter _ParentLFilter)
        {
            if (_FilterExpression != @"")
            {
                try
                {
                    LayerFilter _NewLayerFilter = new LayerFilter();
                    _NewLayerFilter.Name = _Name;
                    _NewLayerFilter.FilterExpression = _FilterExpression;
                    if (_ParentLFilter != null && _ParentLFilter.Parent != null)
                    {
                        LayerFilterTree _LFTree = ToolMain.mInitialize._db.LayerFilters;
                        SearchLayerFilter(_ParentLFilter.Name, _LFTree.Root);
                        if (_FoundedLayerFilter != null)
                        {
                            List<LayerFilter> _ParentList = new List<LayerFilter>();
                            LayerFilterCollection _LFRootNested = _LFTree.Root.NestedFilters;

                            int _C = 0;
                            LayerFilter _LF1 = _FoundedLayerFilter;
                            
                            _ParentList.Add(_LF1);
                            
                            // _ParentList runs from the found filter up to the root, and _C counts
                            // the steps. Example: F under P under the root gives [F, P, root] and
                            // _C = 2.
                            while (_LF1.Parent != null)
                            {
                                _C++;
                                _LF1 = _LF1.Parent;
                                _ParentList.Add(_LF1);
                            }
                           
                            // At i = 0 the new filter is nested into F. Each later step removes
                            // the path child from _ParentList[i] and adds it back, then moves one
                            // level up. With [F, P, root], P re-adds F and then the root re-adds
                            // P.
                            for (int i = 0; i <= _C ; i++)
                            {
                                if (i == 0)
                                {
                                    _FoundedLayerFilter.NestedFilters.Add(_NewLayerFilter);
                                }
                                else
                                {
                                    _LF1 = _ParentList[i];
                                    
                                    _ParentList[i].NestedFilters.Remove(_ParentList[i - 1]);
                                    _ParentList[i].NestedFilters.Add(_FoundedLayerFilter);
                                    
                                    _FoundedLayerFilter = _ParentList[i] ;
                                }
                            }
                            // Every root child is taken off and then put back in its order; the
                            // list keeps them, as _LF1 is now the root itself.
                            List<LayerFilter> _RootChildren = new List<LayerFilter>();
                            // Index 0 is taken on each pass because a removal shifts the rest
                            // down; _Count is read once, so there is one pass per original child.
                            int _Count = _LFRootNested.Count;
                            for (int a = 0; a < _Count; a++)
                            {
                                LayerFilter _childLF = _LFRootNested[0];
                                try
                                {
                                    _LFRootNested.Remove(_childLF);
                                    _RootChildren.Add(_childLF);
                                }
                                catch { }
                            }
                            _Count = _RootChildren.Count;
                            for (int a = 0; a < _Count; a++)
                            {
                                LayerFilter _childLF = _RootChildren[a];
                                try
                                {
                                    _LFRootNested.Add(_childLF);
                                }
                                catch { }
                            }
                        }
                        // The tree is assigned back so the nested change is stored in the drawing.
                        ToolMain.mInitialize._db.LayerFilters = _LFTree;
                    }
                    else
                    {
                        LayerFilterTree _LFTree = ToolMain.mInitialize._db.LayerFilters;
                        LayerFilterCollection _LFRootNested = _LFTree.Root.NestedFilters;
                        _LFRootNested.Add(_NewLayerFilter);
                       
                        ToolMain.mInitialize._db.LayerFilters = _LFTree;
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Clears the result first, so a miss leaves _FoundedLayerFilter null instead of a hit from
        /// an earlier search.
        /// </summary>
        private static void SearchLayerFilter(string _Name, LayerFilter _lffilter)
        {
            _FoundedLayerFilter = null;
            RecurseSearchLayerFilter(_lffilter, _Name);
        }


        /// <summary>
        /// Result of the latest SearchLayerFilter call, null when nothing matched.
        /// CreateLayerFilter also moves it up the path while rebuilding, so it is read right after
        /// each search.
        /// </summary>
        internal static LayerFilter _FoundedLayerFilter;

        /// <summary>
        /// Compares the name of each filter below _LF using ToUpper, so case is ignored; _LF itself
        /// is never compared. A match's own children are not searched, but the walk continues. When
        /// several filters match, the last one met wins.
        /// </summary>
        private static void RecurseSearchLayerFilter(LayerFilter _LF, string _Name)
        {

            LayerFilterCollection _LFCol = _LF.NestedFilters;
            IEnumerator _NestedFiltersEnumerator = _LFCol.GetEnumerator();
            while (_NestedFiltersEnumerator.MoveNext())
            {

                LayerFilter _NestedFilter = (LayerFilter)_NestedFiltersEnumerator.Current;
                if (_NestedFilter.Name.ToUpper() == _Name.ToUpper())
                {
                    _FoundedLayerFilter = _NestedFilter;
                }
                else
                {
                    RecurseSearchLayerFilter(_NestedFilter, _Name);
                }
            }
        }
        /// <summary>
        /// Gates only the message in LayerExist; it starts as false.
        /// </summary>
        private static bool _MessagesShow = false;
        /// <summary>
        /// Set by the Ja/Nein prompt at the start of each import and read right afterwards to
        /// decide whether source layers are cloned first.
        /// </summary>
        private static bool _ImportLayer = true;
        #endregion Basis

    }


}
