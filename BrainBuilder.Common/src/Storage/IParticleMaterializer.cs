using SimpleJSON;
using BrainBuilder.Common.Data;

namespace BrainBuilder.Common.Storage
{
    /// <summary>
    /// Builds particles from stored JSON properties.
    /// </summary>
    public interface IParticleMaterializer
	{
		/*
		 * Context is used for retrieving entities of arbitrary type from some kind of collection.
		 * e.g. entityId leads to giving back the Entity for that id.
		 */
		Particle Materialize<T> (JObject props, T context);
	}
}
