// Stand-in only: reads and writes the stand-in drawing's plain JSON ({"nextHandle": n, "objects": {"<handle>":
// {"type": "<class name>", ...}}}). Every concrete DBObject class of the loaded stand-in assemblies is a "type".
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Autodesk.AutoCAD.Geometry;

[assembly: InternalsVisibleTo("AeccDbMgd")]

namespace Autodesk.AutoCAD.DatabaseServices
{
    internal static class DrawingSerializer
    {
        internal sealed class DrawingFile
        {
            public long NextHandle { get; set; }
            public SortedDictionary<long, DBObject> Objects { get; set; } = new SortedDictionary<long, DBObject>();
        }

        [ThreadStatic] private static Database _reading;
        private static JsonSerializerOptions _options;
        private static int _assemblyCount;

        internal static string Write(Database db, bool indented)
        {
            var file = new DrawingFile { NextHandle = db.NextHandle, Objects = db.Objects };
            return JsonSerializer.Serialize(file, indented ? new JsonSerializerOptions(Options) { WriteIndented = true } : Options);
        }

        internal static DrawingFile Read(Database db, string json)
        {
            var outer = _reading;
            _reading = db;
            try { return JsonSerializer.Deserialize<DrawingFile>(json, Options); }
            finally { _reading = outer; }
        }

        private static JsonSerializerOptions Options
        {
            get
            {
                var assemblies = AppDomain.CurrentDomain.GetAssemblies();
                if (_options != null && assemblies.Length == _assemblyCount) return _options;
                var types = assemblies.Where(a => a.GetName().Name is "AcDbMgd" or "AeccDbMgd").SelectMany(a => a.GetTypes())
                    .Where(t => typeof(DBObject).IsAssignableFrom(t) && !t.IsAbstract).ToList();
                var resolver = new DefaultJsonTypeInfoResolver();
                resolver.Modifiers.Add(info =>
                {
                    if (!typeof(DBObject).IsAssignableFrom(info.Type)) return;
                    if (info.Type == typeof(DBObject))
                    {
                        info.PolymorphismOptions = new JsonPolymorphismOptions { TypeDiscriminatorPropertyName = "type" };
                        foreach (var t in types) info.PolymorphismOptions.DerivedTypes.Add(new JsonDerivedType(t, t.Name));
                    }
                    else if (!info.Type.IsAbstract)
                    {
                        var type = info.Type;
                        info.CreateObject = () => Activator.CreateInstance(type, true);
                    }
                });
                _options = new JsonSerializerOptions
                {
                    TypeInfoResolver = resolver,
                    IgnoreReadOnlyProperties = true,
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                    Converters = { new ObjectIdConverter(), new PointConverter(), new VectorConverter(), new JsonStringEnumConverter() }
                };
                _assemblyCount = assemblies.Length;
                return _options;
            }
        }

        private sealed class ObjectIdConverter : JsonConverter<ObjectId>
        {
            public override ObjectId Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
                => _reading?.IdOf(reader.GetInt64()) ?? ObjectId.Null;
            public override void Write(Utf8JsonWriter writer, ObjectId value, JsonSerializerOptions options)
                => writer.WriteNumberValue(value.Handle.Value);
        }

        private static double[] ReadTriple(ref Utf8JsonReader reader)
        {
            var values = JsonSerializer.Deserialize<double[]>(ref reader);
            return new[] { values[0], values[1], values.Length > 2 ? values[2] : 0 };
        }

        private sealed class PointConverter : JsonConverter<Point3d>
        {
            public override Point3d Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            {
                var v = ReadTriple(ref reader);
                return new Point3d(v[0], v[1], v[2]);
            }
            public override void Write(Utf8JsonWriter writer, Point3d value, JsonSerializerOptions options)
                => JsonSerializer.Serialize(writer, new[] { value.X, value.Y, value.Z });
        }

        private sealed class VectorConverter : JsonConverter<Vector3d>
        {
            public override Vector3d Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            {
                var v = ReadTriple(ref reader);
                return new Vector3d(v[0], v[1], v[2]);
            }
            public override void Write(Utf8JsonWriter writer, Vector3d value, JsonSerializerOptions options)
                => JsonSerializer.Serialize(writer, new[] { value.X, value.Y, value.Z });
        }
    }
}
