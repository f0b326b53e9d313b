/*
 * Identifies a slot by the brain data that owns it plus the slot's name, as a value type usable as
 * a dictionary key.
 */
using BrainBuilder.Unity.Interfaces;

namespace BrainBuilder.Unity
{
  public struct SlotReference
  {
    public readonly IBrainData BrainData;
    public readonly string SlotName;

		public SlotReference (IBrainData brainData, string slotName) { BrainData = brainData ; SlotName = slotName; }

		public override bool Equals (object other)
		{
			if (!(other is SlotReference)) {
				return false;
			}
      var realOther = (SlotReference)other;
      // == on an interface type compares references, so BrainData must be the same object;
      // SlotName compares by string value.
      return realOther.BrainData == BrainData && realOther.SlotName == SlotName;
		}

		public override int GetHashCode ()
		{
			// A null SlotName hashes to 0; BrainData must be non-null here and in ToString.
			return BrainData.GetHashCode() ^ (SlotName == null ? 0 : SlotName.GetHashCode());
		}

		public override string ToString ()
		{
			return BrainData.Name + "/" + SlotName;
		}
  }
}
