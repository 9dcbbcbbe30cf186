namespace CalneRel.Core.Updates;

/// <summary>String records of the update flow, kept by key.</summary>
public interface IUpdateStateStore
{
    Task<string> GetAsync(string key, string defaultValue);
    Task SetAsync(string key, string value);
}
