/*
 * Pairs an Anchor with a Particle in two readonly fields.
 */
namespace BrainBuilder.Common.Data
{
	public class EnumeratorData
	{
		public readonly Anchor Anchor;

		public readonly Particle Particle;
	}
}
