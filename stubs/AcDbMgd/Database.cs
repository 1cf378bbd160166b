// Stand-in for AutoCAD's database (Database, ObjectId, Transaction, block table): written from this add-in's
// callers, not AutoCAD. Objects live in memory under handles; a transaction that is aborted, or disposed
// without Commit, puts back what it changed. The drawing file is plain JSON (see README).
using System.Text.Json.Serialization;
using Autodesk.AutoCAD.Runtime;
using AcException = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead = 0, ForWrite = 1, ForNotify = 2 }

    public struct Handle
    {
        public Handle(long value) { Value = value; }
        public long Value { get; }
        public override string ToString() => Value.ToString("X");
    }

    public struct ObjectId : IEquatable<ObjectId>
    {
        internal ObjectId(Database database, long handle) { Database = database; HandleValue = handle; }
        internal long HandleValue { get; }
        public Database Database { get; }
        public static ObjectId Null => default;
        public bool IsNull => HandleValue == 0;
        public bool IsErased => !IsNull && Database.TryGet(HandleValue, out var o) && o.IsErased;
        public Handle Handle => new Handle(HandleValue);
        public bool Equals(ObjectId other) => HandleValue == other.HandleValue && (HandleValue == 0 || ReferenceEquals(Database, other.Database));
        public override bool Equals(object obj) => obj is ObjectId id && Equals(id);
        public override int GetHashCode() => HandleValue.GetHashCode();
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
        public override string ToString() => "(" + HandleValue + ")";
    }

    public class ObjectIdCollection : List<ObjectId>
    {
        public ObjectIdCollection() { }
        public ObjectIdCollection(IEnumerable<ObjectId> ids) : base(ids) { }
    }

    public abstract class DBObject : IDisposable
    {
        [JsonIgnore] public ObjectId ObjectId { get; internal set; }
        [JsonIgnore] public ObjectId Id => ObjectId;
        [JsonIgnore] public Handle Handle => ObjectId.Handle;
        [JsonIgnore] public Database Database => ObjectId.Database;
        [JsonInclude] public ObjectId OwnerId { get; internal set; }
        [JsonInclude] public bool IsErased { get; internal set; }
        /// <summary>
        /// Erase sets the flag in this stub even when the object was opened ForRead, unlike
        /// AutoCAD, which throws eNotOpenForWrite.
        /// </summary>
        public void Erase() => IsErased = true;
        /// <summary>
        /// Dispose does nothing in this stub, unlike AutoCAD, where it closes an object opened
        /// outside a transaction.
        /// </summary>
        public void Dispose() { }
    }

    public struct Extents3d
    {
        public Extents3d(Geometry.Point3d min, Geometry.Point3d max) { MinPoint = min; MaxPoint = max; }
        public Geometry.Point3d MinPoint { get; private set; }
        public Geometry.Point3d MaxPoint { get; private set; }
        public void AddPoint(Geometry.Point3d p)
        {
            MinPoint = new Geometry.Point3d(Math.Min(MinPoint.X, p.X), Math.Min(MinPoint.Y, p.Y), Math.Min(MinPoint.Z, p.Z));
            MaxPoint = new Geometry.Point3d(Math.Max(MaxPoint.X, p.X), Math.Max(MaxPoint.Y, p.Y), Math.Max(MaxPoint.Z, p.Z));
        }
        public void AddExtents(Extents3d other) { AddPoint(other.MinPoint); AddPoint(other.MaxPoint); }
    }

    public sealed class Database : IDisposable
    {
        internal SortedDictionary<long, DBObject> Objects = new SortedDictionary<long, DBObject>();
        internal long NextHandle = 1;

        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager(this);
            if (!buildDefaultDrawing) return;
            var table = new BlockTable();
            Add(table, ObjectId.Null);
            table.Add(new BlockTableRecord { Name = BlockTableRecord.ModelSpace, IsLayout = true });
        }

        public TransactionManager TransactionManager { get; }
        public string Filename { get; private set; } = "";
        public ObjectId BlockTableId => Objects.Values.OfType<BlockTable>().Select(t => t.ObjectId).FirstOrDefault();
        /// <summary>The current layer. Layers are only names here (Entity.Layer, "0" by default), so it has no object: null.</summary>
        public ObjectId Clayer => ObjectId.Null;

        /// <summary>Reads a stand-in drawing (JSON) into this database.</summary>
        public void ReadDwgFile(string fileName)
        {
            Restore(File.ReadAllText(fileName));
            Filename = Path.GetFullPath(fileName);
        }

        /// <summary>Writes this database as a stand-in drawing (JSON).</summary>
        public void SaveAs(string fileName)
        {
            File.WriteAllText(fileName, DrawingSerializer.Write(this, true));
            Filename = Path.GetFullPath(fileName);
        }

        /// <summary>Adds an object to the database, owned by <paramref name="owner"/>, and gives it a handle.</summary>
        internal ObjectId Add(DBObject obj, ObjectId owner)
        {
            if (!obj.ObjectId.IsNull) throw new AcException(ErrorStatus.DuplicateKey, "Object is already in a database.");
            obj.ObjectId = new ObjectId(this, NextHandle++);
            obj.OwnerId = owner;
            Objects[obj.ObjectId.HandleValue] = obj;
            return obj.ObjectId;
        }

        /// <summary>Every live object of type T, in handle order.</summary>
        internal IEnumerable<T> All<T>() where T : DBObject => Objects.Values.OfType<T>().Where(o => !o.IsErased);

        internal bool TryGet(long handle, out DBObject obj) => Objects.TryGetValue(handle, out obj);

        internal DBObject Get(ObjectId id, bool openErased)
        {
            if (id.IsNull) throw new AcException(ErrorStatus.NullObjectId, "eNullObjectId");
            if (!ReferenceEquals(id.Database, this) || !Objects.TryGetValue(id.HandleValue, out var obj))
                throw new AcException(ErrorStatus.NotInDatabase, "eNotInDatabase");
            if (obj.IsErased && !openErased) throw new AcException(ErrorStatus.WasErased, "eWasErased");
            return obj;
        }

        internal ObjectId IdOf(long handle) => handle == 0 ? ObjectId.Null : new ObjectId(this, handle);

        internal void Restore(string json)
        {
            var loaded = DrawingSerializer.Read(this, json);
            Objects = loaded.Objects;
            NextHandle = Math.Max(NextHandle, loaded.NextHandle);
            foreach (var pair in Objects) pair.Value.ObjectId = new ObjectId(this, pair.Key);
        }

        public void Dispose() { }
    }

    public sealed class TransactionManager
    {
        private readonly Database _database;
        private readonly Stack<Transaction> _open = new Stack<Transaction>();
        internal TransactionManager(Database database) { _database = database; }
        public Transaction StartTransaction()
        {
            var tr = new Transaction(_database, this);
            _open.Push(tr);
            return tr;
        }
        internal void Close(Transaction tr)
        {
            // Closing an outer transaction closes the inner ones still open.
            while (_open.Count > 0 && _open.Pop() != tr) { }
        }
    }

    public class Transaction : IDisposable
    {
        private readonly Database _database;
        private readonly TransactionManager _manager;
        private readonly string _before;
        private bool _closed;

        internal Transaction(Database database, TransactionManager manager)
        {
            _database = database;
            _manager = manager;
            _before = DrawingSerializer.Write(database, false);
        }

        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false, false);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => GetObject(id, mode, openErased, false);
        /// <summary>
        /// The open mode and forceOpenOnLockedLayer are ignored in this stub. Every call returns
        /// the same in-memory instance, which can be changed whatever mode it was opened in; in
        /// AutoCAD, changing an object opened ForRead throws eNotOpenForWrite.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            if (_closed) throw new AcException(ErrorStatus.NotApplicable, "The transaction is closed.");
            return _database.Get(id, openErased);
        }

        /// <summary>
        /// With add true this does nothing in this stub, because Add or AppendEntity has already
        /// put the object in the database. With add false the object is marked erased. In AutoCAD,
        /// this call is what hands the new object to the transaction.
        /// </summary>
        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (!add) obj.IsErased = true;
        }

        public void Commit()
        {
            if (_closed) throw new AcException(ErrorStatus.NotApplicable, "The transaction is closed.");
            _closed = true;
            _manager.Close(this);
        }

        /// <summary>Puts the database back as it was when this transaction started. A second Abort does nothing.</summary>
        public void Abort()
        {
            if (_closed) return;
            _closed = true;
            _manager.Close(this);
            _database.Restore(_before);
        }

        public void Dispose() => Abort();
    }

    public abstract class SymbolTableRecord : DBObject
    {
        public string Name { get; set; } = "";
    }

    public abstract class SymbolTable : DBObject
    {
        [JsonInclude] internal List<ObjectId> Records { get; set; } = new List<ObjectId>();
        public bool Has(string name) => Find(name) != null;
        public ObjectId this[string name] => Find(name)?.ObjectId ?? throw new AcException(ErrorStatus.KeyNotFound, "eKeyNotFound: " + name);
        public ObjectId Add(SymbolTableRecord record)
        {
            if (Has(record.Name)) throw new AcException(ErrorStatus.DuplicateKey, "eDuplicateKey: " + record.Name);
            var id = Database.Add(record, ObjectId);
            Records.Add(id);
            return id;
        }
        private SymbolTableRecord Find(string name) => Records.Select(id => Database.Get(id, false)).OfType<SymbolTableRecord>()
            .FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
        public IEnumerator<ObjectId> GetEnumerator() => Records.Where(id => !id.IsErased).ToList().GetEnumerator();
    }

    public sealed class BlockTable : SymbolTable { }

    public sealed class BlockTableRecord : SymbolTableRecord
    {
        public const string ModelSpace = "*Model_Space";
        public bool IsLayout { get; set; }
        public bool IsFromExternalReference { get; set; }
        [JsonInclude] internal List<ObjectId> Entities { get; set; } = new List<ObjectId>();
        public ObjectId AppendEntity(Entity entity)
        {
            var id = Database.Add(entity, ObjectId);
            Entities.Add(id);
            return id;
        }
        public IEnumerator<ObjectId> GetEnumerator() => Entities.Where(id => !id.IsErased).ToList().GetEnumerator();
    }
}
