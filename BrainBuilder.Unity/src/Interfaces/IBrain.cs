/*
 * A brain's data assets, plus notice of a slot rename with its old name.
 */
using System.Collections.Generic;
using BrainBuilder.Unity.Model;

namespace BrainBuilder.Unity.Interfaces
{

public interface IBrain
{
    IEnumerable<IBrainData> GetBrainDatas();

    void OnSlotRename(IBrainData brainData, GameObjectSlot slot, string oldName);
}

}
