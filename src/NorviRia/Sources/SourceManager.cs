using NorviRia.Api;
using NorviRia.Data;

namespace NorviRia.Sources;

// SKELETON - being written (issue 3).
internal sealed class SourceManager
{
    public SourceManager(Db db, SettingsStore settings, HttpClient http, EventHub hub) { }
    public event Action? CatalogChanged;
    public void NotifyChanged() => CatalogChanged?.Invoke();
    public static string AccountKey(string kind, string url, string? username) => throw new NotImplementedException();
    public List<SourceRecord> List() => throw new NotImplementedException();
    public SourceRecord? Get(long id) => throw new NotImplementedException();
    public XtreamClient Client(SourceRecord src) => throw new NotImplementedException();
    public StalkerClient Stalker(SourceRecord src) => throw new NotImplementedException();
    public Task<string> StalkerLinkAsync(SourceRecord src, string type, string cmd, string? series, CancellationToken ct) => throw new NotImplementedException();
    public string UserAgentFor(SourceRecord src) => throw new NotImplementedException();
    public void Delete(long id, bool notify) => throw new NotImplementedException();
    public long AddFromCloud(CloudLogin login) => throw new NotImplementedException();
    public void UpdateFromCloud(long id, CloudLogin login) => throw new NotImplementedException();
    public Task<(SourceInput Input, AccountInfo? Account)> TestAsync(SourceInput input, CancellationToken ct) => throw new NotImplementedException();
    public IEnumerable<object> Playlists() => throw new NotImplementedException();
    public Task<long> AddAsync(SourceInput input, CancellationToken ct) => throw new NotImplementedException();
    public Task UpdateAsync(long id, SourceInput input, CancellationToken ct) => throw new NotImplementedException();
    public void Refresh(long id) => throw new NotImplementedException();
    public RefreshState RefreshState => throw new NotImplementedException();
    public void SetActive(long? id) => throw new NotImplementedException();
    public void Start() { }
    public void Dispose() { }
}
