// Stand-in for the CAD program's .NET API (Teigha.*): only the types and members that the plug-in
// calls, doing the plain work in memory. A drawing file here is the stand-in's own UTF-8 text form,
// one record a line, fields split by a tab:
//   LAYER <name> | FILTER <path> <expression> | GROUP <path> <layer;layer;...>
// where path is the filter names from the top down joined by '/', a parent's line before its children's.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using Teigha.LayerManager;

namespace Teigha.Runtime
{
    public class Exception : System.Exception
    {
        public Exception(string message) : base(message) { }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
        public string GlobalName { get; private set; }
    }
}

namespace Teigha.DatabaseServices
{
    public enum OpenMode { ForRead }

    public enum DuplicateRecordCloning { Replace }

    public class IdMapping { }

    public class ObjectIdCollection : List<ObjectId> { }

    /// <summary>Names one record of one database; IsNull when it names none.</summary>
    public struct ObjectId
    {
        private readonly DBObject _object;

        internal ObjectId(DBObject dbObject) { _object = dbObject; }

        public bool IsNull { get { return _object == null; } }

        public DBObject Open(OpenMode mode)
        {
            if (_object == null) throw new Teigha.Runtime.Exception("eNullObjectId");
            return _object;
        }
    }

    public class DBObject : IDisposable
    {
        public void Close() { }
        public void Dispose() { }
    }

    public class LayerTableRecord : DBObject
    {
        public string Name { get; set; }
    }

    public class LayerTable : DBObject, IEnumerable<ObjectId>
    {
        internal readonly List<LayerTableRecord> _records = new List<LayerTableRecord>();

        public ObjectId this[string name]
        {
            get
            {
                LayerTableRecord _record = Find(name);
                if (_record == null) throw new Teigha.Runtime.Exception("eKeyNotFound: " + name);
                return new ObjectId(_record);
            }
        }

        internal LayerTableRecord Find(string name)
        {
            return _records.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public IEnumerator<ObjectId> GetEnumerator() { return _records.Select(r => new ObjectId(r)).GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class Transaction : IDisposable
    {
        public DBObject GetObject(ObjectId id, OpenMode mode) { return id.Open(mode); }
        /// <summary>
        /// Does nothing in this stub: changes take effect as soon as they are made and are never
        /// rolled back. In the real API, a transaction disposed without Commit aborts its changes.
        /// </summary>
        public void Commit() { }
        public void Dispose() { }
    }

    public class TransactionManager
    {
        public Transaction StartTransaction() { return new Transaction(); }
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) { return id.Open(mode); }
    }

    public class Database : IDisposable
    {
        private readonly LayerTable _layerTable = new LayerTable();

        /// <summary>
        /// Both arguments are ignored, so the layer table starts empty. In the real API,
        /// buildDefaultDrawing true creates a default drawing that includes layer "0".
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager();
            LayerFilters = new LayerFilterTree();
        }

        public TransactionManager TransactionManager { get; private set; }
        public LayerFilterTree LayerFilters { get; set; }
        public ObjectId LayerTableId { get { return new ObjectId(_layerTable); } }

        /// <summary>
        /// The last three arguments are ignored, and the file must be the stub's text form rather
        /// than a DWG file.
        /// </summary>
        public void ReadDwgFile(string fileName, FileShare shareMode, bool allowCPConversion, string password)
        {
            foreach (string _line in File.ReadAllLines(fileName, Encoding.UTF8).Where(l => l.Length > 0))
            {
                string[] _fields = _line.Split('\t');
                if (_fields[0] == "LAYER" && _fields.Length == 2)
                {
                    _layerTable._records.Add(new LayerTableRecord { Name = _fields[1] });
                }
                else if (_fields[0] == "FILTER" && _fields.Length == 3)
                {
                    // A stored filter may hold no expression, as SaveAs writes it; only setting one is refused.
                    AddAtPath(_fields[1], _fields[2].Length == 0 ? new LayerFilter() : new LayerFilter { FilterExpression = _fields[2] });
                }
                else if (_fields[0] == "GROUP" && _fields.Length == 3)
                {
                    LayerGroup _group = new LayerGroup();
                    foreach (string _name in _fields[2].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        _group.LayerIds.Add(_layerTable[_name]);
                    }
                    AddAtPath(_fields[1], _group);
                }
                else
                {
                    throw new Teigha.Runtime.Exception("eNotADrawing: " + fileName);
                }
            }
        }

        private void AddAtPath(string path, LayerFilter filter)
        {
            string[] _names = path.Split('/');
            LayerFilter _parent = LayerFilters.Root;
            for (int i = 0; i < _names.Length - 1; i++)
            {
                _parent = _parent.NestedFilters.FirstOrDefault(f => f.Name == _names[i]);
                if (_parent == null) throw new Teigha.Runtime.Exception("eNoParentFilter: " + path);
            }
            filter.Name = _names[_names.Length - 1];
            _parent.NestedFilters.Add(filter);
        }

        /// <summary>Writes the drawing in the same text form that ReadDwgFile reads.</summary>
        public void SaveAs(string fileName)
        {
            List<string> _lines = _layerTable._records.Select(r => "LAYER\t" + r.Name).ToList();
            WriteFilters(LayerFilters.Root, "", _lines);
            File.WriteAllLines(fileName, _lines, new UTF8Encoding(false));
        }

        private static void WriteFilters(LayerFilter parent, string prefix, List<string> lines)
        {
            foreach (LayerFilter _filter in parent.NestedFilters)
            {
                LayerGroup _group = _filter as LayerGroup;
                lines.Add(_group == null
                    ? "FILTER\t" + prefix + _filter.Name + "\t" + _filter.FilterExpression
                    : "GROUP\t" + prefix + _filter.Name + "\t" + string.Join(";", _group.LayerIds.Select(id => ((LayerTableRecord)id.Open(OpenMode.ForRead)).Name)));
                WriteFilters(_filter, prefix + _filter.Name + "/", lines);
            }
        }

        /// <summary>Copies the given layer records into the layer table that ownerId names; a layer
        /// of the same name is replaced in place (its id stays), others are added.</summary>
        public void WblockCloneObjects(ObjectIdCollection identifiers, ObjectId ownerId, IdMapping mappingObject, DuplicateRecordCloning cloning, bool deferTranslation)
        {
            LayerTable _owner = (LayerTable)ownerId.Open(OpenMode.ForRead);
            foreach (ObjectId _id in identifiers)
            {
                string _name = ((LayerTableRecord)_id.Open(OpenMode.ForRead)).Name;
                LayerTableRecord _existing = _owner.Find(_name);
                if (_existing != null) _existing.Name = _name;
                else _owner._records.Add(new LayerTableRecord { Name = _name });
            }
        }

        public void Dispose() { }
    }
}

namespace Teigha.LayerManager
{
    using Teigha.DatabaseServices;

    public class LayerFilterTree
    {
        public LayerFilterTree() { Root = new LayerFilter { DynamicallyGenerated = true }; }
        public LayerFilter Root { get; private set; }
    }

    public class LayerFilter
    {
        private string _filterExpression = "";

        public LayerFilter() { NestedFilters = new LayerFilterCollection(this); }

        public string Name { get; set; }
        public LayerFilter Parent { get; internal set; }
        public bool DynamicallyGenerated { get; internal set; }
        public LayerFilterCollection NestedFilters { get; private set; }

        /// <summary>"" until set; a filter needs an expression, so null or "" is refused.</summary>
        public string FilterExpression
        {
            get { return _filterExpression; }
            set
            {
                if (string.IsNullOrEmpty(value)) throw new Teigha.Runtime.Exception("eInvalidInput: empty filter expression");
                _filterExpression = value;
            }
        }
    }

    public class LayerGroup : LayerFilter
    {
        public LayerGroup() { LayerIds = new LayerCollection(); }
        public LayerCollection LayerIds { get; private set; }
    }

    public class LayerCollection : Collection<ObjectId> { }

    /// <summary>The nested filters of one filter: Add makes that filter the parent, Remove clears it.</summary>
    public class LayerFilterCollection : Collection<LayerFilter>
    {
        private readonly LayerFilter _owner;

        internal LayerFilterCollection(LayerFilter owner) { _owner = owner; }

        protected override void InsertItem(int index, LayerFilter item)
        {
            base.InsertItem(index, item);
            item.Parent = _owner;
        }

        protected override void RemoveItem(int index)
        {
            this[index].Parent = null;
            base.RemoveItem(index);
        }
    }
}
