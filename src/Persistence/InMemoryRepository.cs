using System.Text.Json;

namespace BrinoRex.WelroTor.Engine.Persistence;

/// <summary>
/// One table of the in-process store. Like a database it keeps its own copies: rows are copied in
/// on every write and out on every read, so no caller ever holds the stored instance. Every write
/// and every checked write (check, then change) runs under the table's lock.
/// </summary>
public abstract class InMemoryRepository<T> where T : class
{
    private readonly Dictionary<Guid, T> _rows = new();
    private readonly Func<T, Guid> _key;

    protected InMemoryRepository(Func<T, Guid> key) => _key = key;

    public Task AddAsync(T row, CancellationToken ct = default)
    {
        lock (_rows) _rows.Add(_key(row), Copy(row));
        return Task.CompletedTask;
    }

    /// <summary>Replaces the stored row with the same key; a row that is not stored is not added.</summary>
    public Task UpdateAsync(T row, CancellationToken ct = default)
    {
        Write(_key(row), _ => row);
        return Task.CompletedTask;
    }

    public Task<T?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        lock (_rows) return Task.FromResult(_rows.TryGetValue(id, out var row) ? Copy(row) : null);
    }

    public Task<IReadOnlyList<T>> GetAllAsync(CancellationToken ct = default) => Task.FromResult(Query(_ => true));

    /// <summary>Copies of the rows that match, in the order they were added.</summary>
    protected IReadOnlyList<T> Query(Func<T, bool> predicate)
    {
        lock (_rows) return _rows.Values.Where(predicate).Select(Copy).ToList();
    }

    /// <summary>
    /// A checked write: <paramref name="change"/> is given the stored row and returns the row to
    /// store, or null to refuse. False when the row is missing or the change refused.
    /// </summary>
    protected bool Write(Guid id, Func<T, T?> change)
    {
        lock (_rows)
        {
            if (!_rows.TryGetValue(id, out var stored) || change(stored) is not { } next) return false;
            _rows[id] = Copy(next);
            return true;
        }
    }

    /// <summary>Adds every row, or none when a stored row already matches <paramref name="conflict"/>.</summary>
    protected bool AddAll(IReadOnlyList<T> rows, Func<T, bool> conflict)
    {
        lock (_rows)
        {
            if (_rows.Values.Any(conflict)) return false;
            foreach (var row in rows) _rows.Add(_key(row), Copy(row));
            return true;
        }
    }

    /// <summary>Stores the row, adding it or replacing the one with the same key.</summary>
    protected void Put(T row)
    {
        lock (_rows) _rows[_key(row)] = Copy(row);
    }

    private static T Copy(T row) => JsonSerializer.Deserialize<T>(JsonSerializer.SerializeToUtf8Bytes(row))!;
}
