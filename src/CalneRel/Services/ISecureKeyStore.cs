/*
 * An async string key-value secure store with get, set and remove.
 */
using System.Text.Json;
using CalneRel.Models.Database;
using SQLite;
using Microsoft.Maui.Storage;

namespace CalneRel.Services;

public interface ISecureKeyStore
{
    Task<string?> GetAsync(string key);
    Task SetAsync(string key, string value);
    Task RemoveAsync(string key);
}
