// Stand-in replacement for the Microsoft Graph beta SDK (not served by any registry): the Kiota
// (de)serialisation shared by all beta models. A model's JSON members are its public read/write
// properties (camelCase names; Odata* as "@odata.*"); other members land in AdditionalData, and an
// object's "@odata.type" picks the model class of that name.
using System.Collections;
using System.Collections.Concurrent;
using System.Reflection;
using Microsoft.Kiota.Abstractions;
using Microsoft.Kiota.Abstractions.Serialization;

namespace Microsoft.Graph.Beta.Models;

public abstract class BetaParsable : IParsable, IAdditionalDataHolder
{
    private static readonly ConcurrentDictionary<Type, Dictionary<string, PropertyInfo>> Members = new();

    private static readonly ConcurrentDictionary<(Type, string), Type> Subtypes = new();

    public IDictionary<string, object> AdditionalData { get; set; } = new Dictionary<string, object>();

    /// <summary>The Kiota factory of <typeparamref name="T"/>: the subclass named by "@odata.type", else T itself.</summary>
    public static ParsableFactory<T> Factory<T>() where T : IParsable => node => (T)Create(typeof(T), node);

    /// <summary>
    /// Member names are matched here without regard to case, while the generated SDK models match
    /// the exact JSON names.
    /// </summary>
    public virtual IDictionary<string, Action<IParseNode>> GetFieldDeserializers() =>
        JsonMembers(GetType()).ToDictionary(
            m => m.Key,
            m => (Action<IParseNode>)(node => m.Value.SetValue(this, Read(node, m.Value.PropertyType))),
            StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// There is no backing store, so every non-null member is written, not only those changed since
    /// the object was read as with the SDK's backed models.
    /// </summary>
    public virtual void Serialize(ISerializationWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        foreach (var (name, property) in JsonMembers(GetType()))
        {
            Write(writer, name, property.GetValue(this));
        }
        writer.WriteAdditionalData(AdditionalData);
    }

    private static object Create(Type type, IParseNode node)
    {
        var odataType = node.GetChildNode("@odata.type")?.GetStringValue();
        var name = odataType?[(odataType.LastIndexOf('.') + 1)..];
        // Only the text after the last dot of "@odata.type" is compared, ignoring case, with the
        // names of concrete subclasses in the model's assembly, and an unmatched name falls back
        // to the requested type. The SDK instead maps each full value through a fixed switch in
        // its generated factory.
        var match = name == null ? type : Subtypes.GetOrAdd((type, name), key => key.Item1.Assembly.GetTypes().FirstOrDefault(t =>
            !t.IsAbstract && key.Item1.IsAssignableFrom(t) && t.Name.Equals(key.Item2, StringComparison.OrdinalIgnoreCase)) ?? key.Item1);
        return Activator.CreateInstance(match)!;
    }

    /// <summary>The JSON members of a model by name, in name order (so "@odata.type" comes first).</summary>
    private static Dictionary<string, PropertyInfo> JsonMembers(Type type) => Members.GetOrAdd(type, t => t
        .GetProperties(BindingFlags.Public | BindingFlags.Instance)
        .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0 && p.Name != nameof(AdditionalData))
        .Select(p => (Name: p.Name.StartsWith("Odata", StringComparison.Ordinal)
            ? "@odata." + char.ToLowerInvariant(p.Name[5]) + p.Name[6..]
            : char.ToLowerInvariant(p.Name[0]) + p.Name[1..], Property: p))
        .OrderBy(m => m.Name, StringComparer.Ordinal)
        .ToDictionary(m => m.Name, m => m.Property));

    private static object? Read(IParseNode node, Type type)
    {
        var t = Nullable.GetUnderlyingType(type) ?? type;
        if (t == typeof(string)) return node.GetStringValue();
        if (t == typeof(bool)) return node.GetBoolValue();
        if (t == typeof(int)) return node.GetIntValue();
        if (t == typeof(long)) return node.GetLongValue();
        if (t == typeof(double)) return node.GetDoubleValue();
        if (t == typeof(Guid)) return node.GetGuidValue();
        if (t == typeof(DateTimeOffset)) return node.GetDateTimeOffsetValue();
        if (t == typeof(byte[])) return node.GetByteArrayValue();
        if (t.IsEnum) return Generic(nameof(ReadEnum), t).Invoke(null, [node]);
        if (typeof(IParsable).IsAssignableFrom(t)) return Generic(nameof(ReadObject), t).Invoke(null, [node]);
        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
        {
            var item = t.GetGenericArguments()[0];
            var items = item == typeof(string) ? node.GetCollectionOfPrimitiveValues<string>() : (IEnumerable?)Generic(nameof(ReadObjects), item).Invoke(null, [node]);
            if (items == null) return null;
            var list = (IList)Activator.CreateInstance(t)!;
            foreach (var value in items) list.Add(value);
            return list;
        }
        // Member types other than these throw NotSupportedException, while the generated models
        // read every type they declare.
        throw new NotSupportedException($"{t} members are not read by the beta stand-in.");
    }

    private static void Write(ISerializationWriter writer, string name, object? value)
    {
        switch (value)
        {
            case null: break;
            case string s: writer.WriteStringValue(name, s); break;
            case bool b: writer.WriteBoolValue(name, b); break;
            case int i: writer.WriteIntValue(name, i); break;
            case long l: writer.WriteLongValue(name, l); break;
            case double d: writer.WriteDoubleValue(name, d); break;
            case Guid g: writer.WriteGuidValue(name, g); break;
            case DateTimeOffset d: writer.WriteDateTimeOffsetValue(name, d); break;
            case byte[] bytes: writer.WriteByteArrayValue(name, bytes); break;
            case Enum e: Generic(nameof(WriteEnum), e.GetType()).Invoke(null, [writer, name, e]); break;
            case IParsable p: writer.WriteObjectValue(name, p); break;
            case IEnumerable<string> strings: writer.WriteCollectionOfPrimitiveValues(name, strings); break;
            case IEnumerable<IParsable> objects: writer.WriteCollectionOfObjectValues(name, objects); break;
            default: throw new NotSupportedException($"{value.GetType()} members are not written by the beta stand-in.");
        }
    }

    private static MethodInfo Generic(string name, Type type) =>
        typeof(BetaParsable).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!.MakeGenericMethod(type);

    private static T? ReadEnum<T>(IParseNode node) where T : struct, Enum => node.GetEnumValue<T>();

    private static T? ReadObject<T>(IParseNode node) where T : IParsable => node.GetObjectValue(Factory<T>());

    private static IEnumerable<T>? ReadObjects<T>(IParseNode node) where T : IParsable => node.GetCollectionOfObjectValues(Factory<T>());

    private static void WriteEnum<T>(ISerializationWriter writer, string name, T value) where T : struct, Enum => writer.WriteEnumValue<T>(name, value);
}

/// <summary>A Graph type: it names itself in "@odata.type" ("#microsoft.graph.managedDevice"...).</summary>
public abstract class BetaModel : BetaParsable
{
    protected BetaModel() => OdataType = "#microsoft.graph." + char.ToLowerInvariant(GetType().Name[0]) + GetType().Name[1..];

    public string? OdataType { get; set; }
}

/// <summary>A Graph entity: a model with an id.</summary>
public class Entity : BetaModel
{
    public string? Id { get; set; }
}

/// <summary>A page of a collection; OdataNextLink leads to the next page (PageIterator).</summary>
public class BetaCollectionResponse<T> : BetaParsable
{
    public string? OdataNextLink { get; set; }

    public List<T>? Value { get; set; }
}
