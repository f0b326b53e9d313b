/*
 * Names the forms that a TypeReference can take.
 */
namespace BrainBuilder.Common
{
	public enum TypeReferenceKind
	{
		MSILType,
		TypeVariable,
		Bottom,
		Range
	}
}
