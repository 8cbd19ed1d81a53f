/*
 * Declares two storage contracts for ZalvoTroConfig: one loads and saves a single instance, the
 * other lists, saves, loads and deletes instances by name.
 */
using System.Collections.Generic;

namespace ZalvoTro.Core;

public interface IConfigRepository
{
    ZalvoTroConfig Load();
    void Save(ZalvoTroConfig config);
}

public interface IPresetStore
{
    IReadOnlyList<PresetInfo> List();
    void Save(string name, ZalvoTroConfig config);
    ZalvoTroConfig Load(string name);
    bool Delete(string name);
}
