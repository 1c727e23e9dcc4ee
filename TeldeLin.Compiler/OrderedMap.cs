using System.Collections;

namespace TeldeLin.Compiler;

/// <summary>
/// A map that keeps insertion order. Setting a key already present replaces its value in place.
/// </summary>
public sealed class OrderedMap<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>> where TKey : notnull
{
    private readonly Dictionary<TKey, TValue> _values = new();
    private readonly List<TKey> _order = new();

    public TValue this[TKey key]
    {
        get => _values[key];
        set
        {
            if (!_values.ContainsKey(key))
                _order.Add(key);
            _values[key] = value;
        }
    }

    public bool ContainsKey(TKey key) => _values.ContainsKey(key);

    public bool TryGetValue(TKey key, out TValue value) => _values.TryGetValue(key, out value!);

    public TValue? GetOrDefault(TKey key) => _values.TryGetValue(key, out var value) ? value : default;

    public bool Remove(TKey key)
    {
        if (!_values.Remove(key))
            return false;
        _order.Remove(key);
        return true;
    }

    /// <summary>The keys in insertion order, as a copy the caller may hold while the map changes.</summary>
    public List<TKey> KeyList() => new(_order);

    public List<TValue> ValueList() => _order.Select(k => _values[k]).ToList();

    public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
    {
        foreach (var key in _order)
            yield return new KeyValuePair<TKey, TValue>(key, _values[key]);
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
