using Newtonsoft.Json.Serialization;

namespace Zenrilin;

/// <summary>
/// Writes type names as "Name, assemblyName" and reads back only the listed types, so that
/// TypeNameHandling cannot create any other type.
/// </summary>
public class JsonKnownTypesBinder(string assemblyName, List<Type> knownTypes) : ISerializationBinder
{
    public Type BindToType(string? assemblyName, string typeName)
    {
        return knownTypes.SingleOrDefault(t => t.Name == typeName)
            ?? throw new Newtonsoft.Json.JsonSerializationException($"Type {typeName} is not allowed.");
    }

    public void BindToName(Type serializedType, out string? assemblyName, out string? typeName)
    {
        assemblyName = assemblyName_;
        typeName = serializedType.Name;
    }

    private readonly string assemblyName_ = assemblyName;
}
