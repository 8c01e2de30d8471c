/*
 * Runs the plug-in's commands against drawings held by the in-memory API and checks both what they
 * print and what the active drawing holds afterwards. Each test writes its drawings as text files
 * in a fresh temporary folder. Open reads a drawing and makes it the active document. Import types
 * the prompt answer into standard input, then calls the import method by reflection. Saved turns
 * the database back into text, so one string comparison covers layers, filters, nesting and group
 * members. The console's output is captured in _out for every test and restored in Dispose.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Bricscad.ApplicationServices;
using Teigha.DatabaseServices;
using Teigha.LayerManager;
using Xunit;

namespace AcLayerFilterImport.Tests
{
    /// <summary>
    /// The plug-in's commands on drawings in the stand-in API, with the console as command line.
    /// One class, so the tests (which share the console and the active document) never overlap.
    /// </summary>
    public class ToolTests : IDisposable
    {
        /// <summary>
        /// Source drawing: filter PF holds NF, which holds group G2, and PF also holds group G1
        /// with layers A and B; TG is a top-level group. Each parent comes before its children,
        /// because ReadDwgFile cannot attach a child to a parent it has not read yet.
        /// </summary>
        private static readonly string[] _Quelle =
        {
            "LAYER\tA", "LAYER\tB", "LAYER\tC",
            "FILTER\tPF\tNAME==\"A*\"", "FILTER\tPF/NF\tNAME==\"B\"", "GROUP\tPF/NF/G2\tC", "GROUP\tPF/G1\tA;B",
            "GROUP\tTG\tC",
        };
        /// <summary>
        /// Shares layer A with the source and already has a filter named TG, so the import has both
        /// a layer clash and a filter-name clash to handle.
        /// </summary>
        private static readonly string[] _Aktuell = { "LAYER\tA", "LAYER\tX", "FILTER\tTG\tNAME==\"X\"" };

        /// <summary>
        /// A random subfolder of the temp path, so parallel test runs cannot clash; Dispose deletes
        /// it with everything inside.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly StringWriter _out = new StringWriter();
        private readonly TextWriter _consoleOut = Console.Out;

        public ToolTests()
        {
            Directory.CreateDirectory(_dir);
            Console.SetOut(_out);
        }

        public void Dispose()
        {
            Console.SetOut(_consoleOut);
            Directory.Delete(_dir, true);
        }

        private string Write(string name, params string[] lines)
        {
            string _path = Path.Combine(_dir, name);
            File.WriteAllLines(_path, lines);
            return _path;
        }

        /// <summary>Reads the drawing and makes it the active document, as the host does.</summary>
        private Database Open(params string[] lines)
        {
            Database _db = new Database(false, true);
            _db.ReadDwgFile(Write("aktuell.dwg", lines), FileShare.Read, true, "");
            Application.DocumentManager.MdiActiveDocument = new Document(_db);
            return _db;
        }

        /// <summary>
        /// The \r is stripped because File.WriteAllLines ends each line with Environment.NewLine,
        /// while the expected strings use bare "\n".
        /// </summary>
        private string Saved(Database db)
        {
            db.SaveAs(Path.Combine(_dir, "gespeichert.dwg"));
            return File.ReadAllText(Path.Combine(_dir, "gespeichert.dwg")).Replace("\r", "");
        }

        /// <summary>RunLayerFilterImport past its file dialog: the answer is typed at the prompt.</summary>
        private void Import(string fileName, string answer)
        {
            Console.SetIn(new StringReader(answer + "\n"));
            Type _tool = typeof(ToolMain.mInitialize).Assembly.GetType("AcLayerFilterImport.Tool");
            // _myInit is looked up on the base type because GetMethod does not return non-public
            // static members inherited from a base class.
            _tool.BaseType.GetMethod("_myInit", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            _tool.GetMethod("ImportLayerFilterFromDrawing", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { fileName });
        }

        [Fact]
        public void ListePrintsTheFilterTreeIndented()
        {
            Open("LAYER\tA", "FILTER\tEins\tNAME==\"A\"", "FILTER\tEins/Unter\tNAME==\"A*\"", "GROUP\tEins/Gruppe\tA", "FILTER\tZwei\tNAME==\"B\"");
            ToolMain.mInitialize.RunLayerFilterListe();
            Assert.Equal("\n->Eins\n\t->Unter\n\t->Gruppe\n->Zwei", _out.ToString());
        }

        [Fact]
        public void RunToolLeavesTheDrawingAsItWas()
        {
            Database _db = Open(_Quelle);
            string _before = Saved(_db);
            ToolMain.mInitialize.RunTool();
            Assert.Equal(_before, Saved(_db));
        }

        [Fact]
        public void ImportCopiesLayersAndRebuildsNestedFiltersAndGroups()
        {
            string _source = Write("quelle.dwg", _Quelle);
            Database _db = Open(_Aktuell);
            LayerTable _layers = (LayerTable)_db.LayerTableId.Open(OpenMode.ForRead);
            // Taken before the import, so the later check can show that the clashing layer A kept
            // its id and was not added a second time.
            ObjectId _a = _layers["A"];
            Import(_source, "Ja");

            // B and C are appended after the existing layers. The existing filter TG stays first
            // and is not replaced. The copied PF subtree follows, with G1 expected before NF,
            // which is the reverse of the source order.
            Assert.Equal("LAYER\tA\nLAYER\tX\nLAYER\tB\nLAYER\tC\nFILTER\tTG\tNAME==\"X\"\n"
                + "FILTER\tPF\tNAME==\"A*\"\nGROUP\tPF/G1\tA;B\nFILTER\tPF/NF\tNAME==\"B\"\nGROUP\tPF/NF/G2\tC\n", Saved(_db));
            // Index 1 because the existing TG holds index 0.
            LayerFilter _pf = _db.LayerFilters.Root.NestedFilters[1];
            Assert.Equal(new[] { _a, _layers["B"] }, ((LayerGroup)_pf.NestedFilters[0]).LayerIds);
            Assert.Equal(new[] { _layers["C"] }, ((LayerGroup)_pf.NestedFilters[1].NestedFilters[0]).LayerIds);
            Assert.Contains("\nTGNOT added(exist)", _out.ToString());
            // The source has five filters: PF, NF, G2, G1 and TG. TG is skipped because of the
            // name clash, which leaves 4 copied.
            Assert.EndsWith("\n5 Layerfilters found -  New by copy 4 from " + _source + ".", _out.ToString());
            // Exactly one queued string is expected: the audit command.
            Assert.Equal("(command \"_.audit\" \"_y\") ", Application.DocumentManager.MdiActiveDocument.PendingCommands.Single());
        }

        [Fact]
        public void ImportKeepsTheChildOfAFilterThatCannotBeCopiedAtTheTop()
        {
            Database _db = Open(_Aktuell);
            // A snapshot of the .dwg files in the temp folder; the later comparison shows that the
            // import left no extra ones behind.
            string[] _tempFiles = Directory.GetFiles(Path.GetTempPath(), "*.dwg");
            Import(Write("quelle.dwg", "LAYER\tA", "FILTER\tLeer\t", "FILTER\tLeer/Kind\tNAME==\"A\""), "Ja");
            // Leer holds no expression and is therefore not rebuilt, so its child Kind lands at
            // the top level.
            Assert.Equal("LAYER\tA\nLAYER\tX\nFILTER\tTG\tNAME==\"X\"\nFILTER\tKind\tNAME==\"A\"\n", Saved(_db));
            Assert.Equal(_tempFiles, Directory.GetFiles(Path.GetTempPath(), "*.dwg"));
        }

        [Fact]
        public void ImportWithNeinCopiesNoLayersAndKeepsOnlyKnownGroupMembers()
        {
            Database _db = Open(_Aktuell);
            Import(Write("quelle.dwg", _Quelle), "nein");
            // With "nein" no layers are copied, so each group keeps only members the current
            // drawing already has. G1 keeps A; G2 ends empty because C is missing.
            Assert.Equal("LAYER\tA\nLAYER\tX\nFILTER\tTG\tNAME==\"X\"\n"
                + "FILTER\tPF\tNAME==\"A*\"\nGROUP\tPF/G1\tA\nFILTER\tPF/NF\tNAME==\"B\"\nGROUP\tPF/NF/G2\t\n", Saved(_db));
        }

        [Fact]
        public void ImportOfAFileThatIsNoDrawingChangesNothing()
        {
            Database _db = Open(_Aktuell);
            string _before = Saved(_db);
            string[] _tempFiles = Directory.GetFiles(Path.GetTempPath(), "*.dwg");
            // The line matches no record kind, so ReadDwgFile throws; the drawing must stay
            // unchanged and no temp .dwg file may remain.
            Import(Write("kaputt.dwg", "keine Zeichnung"), "Ja");
            Assert.Contains("\nError during copy: ", _out.ToString());
            Assert.Equal(_before, Saved(_db));
            Assert.Equal(_tempFiles, Directory.GetFiles(Path.GetTempPath(), "*.dwg"));
        }
    }
}
