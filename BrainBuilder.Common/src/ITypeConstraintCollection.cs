/*
 * Collects typing constraints: fresh type variables, a TypeReference for each particle, Equal or
 * SubtypeOrEqual relations between references, registered operators and nested scopes.
 */
using BrainBuilder.Common.Data;

namespace BrainBuilder.Common
{
	public interface ITypeConstraintCollection
	{
		TypeReference MakeUniqueTypeVariable();

		TypeReference ReferenceForParticle(Particle particle);

		void AddConstraint(TypeReference left, TypeConstraintKind constraint, TypeReference right);

		void RegisterOperator(Particle particle);

		void EnterScope();

		void ExitScope();
	}

	public enum TypeConstraintKind
	{
		Equal,
		SubtypeOrEqual
	}
}
