/// <summary>
/// Stores byte arrays under string keys, with lookup, write and presence checks.
/// </summary>
public interface IKeyValueStore
{
    bool TryGetBytes(string key, out byte[] value);

    void SetBytes(string key, byte[] value);

    bool HasKey(string key);
}
