// Stand-in for the offline registry hive parser package "Registry": the key and value types of its
// namespace Registry.Abstractions, as RegistryHiveOnDemand reads them (read-only).
namespace Registry.Abstractions;

/// <summary>A key of a hive; its values and subkeys are read when first asked for.</summary>
public sealed class RegistryKey
{
    private readonly Lazy<List<KeyValue>> _values;
    private readonly Lazy<List<RegistryKey>> _subKeys;

    internal RegistryKey(string keyName, Func<List<KeyValue>> values, Func<List<RegistryKey>> subKeys)
    {
        KeyName = keyName;
        _values = new Lazy<List<KeyValue>>(values);
        _subKeys = new Lazy<List<RegistryKey>>(subKeys);
    }

    public string KeyName { get; }

    public List<KeyValue> Values => _values.Value;

    public List<RegistryKey> SubKeys => _subKeys.Value;
}

/// <summary>A value of a key: its name, its type (RegSz, RegDword, ...), its data as stored and as text.</summary>
public sealed class KeyValue
{
    internal KeyValue(string valueName, string valueType, byte[] valueDataRaw, string valueData)
    {
        ValueName = valueName;
        ValueType = valueType;
        ValueDataRaw = valueDataRaw;
        ValueData = valueData;
    }

    public string ValueName { get; }

    public string ValueType { get; }

    public string ValueData { get; }

    public byte[] ValueDataRaw { get; }
}
