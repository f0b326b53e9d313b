/*
 * Read-only view of a brain's data. In BrainData the name lookups return null when nothing
 * matches, and the index lookups return -1 for an absent item.
 */
using System.Collections.Generic;
using BrainBuilder.Common;
using BrainBuilder.Common.Data;
using BrainBuilder.Unity.Model;

namespace BrainBuilder.Unity.Interfaces
{

public interface IBrainData
{
    string Name { get; }
    IEnumerable<Implication> Formulas { get; }

    Prefab PrefabWithName(string name);
    GameObjectSlot SlotWithName(string name);
    ValueDefinition ValueDefinitionWithName(string name);

    int IndexOfSlot(GameObjectSlot slot);
    int IndexOfPrefab(Prefab prefab);
    int IndexOfValueDefinition(ValueDefinition valueDefinition);
}

}
