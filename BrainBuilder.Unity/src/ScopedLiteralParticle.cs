/*
 * Pairs a literal particle with a scope so the pair can act as a hash key, comparing literals by
 * structure rather than by reference.
 */
using System;
using BrainBuilder.Common;
using BrainBuilder.Common.Data;

namespace BrainBuilder.Unity
{
  public class ScopedLiteralParticle
  {
    public readonly LiteralParticle Literal;
    public readonly Scope Scope;

    public ScopedLiteralParticle(LiteralParticle literal, Scope scope)
    {
      Literal = literal;
      Scope = scope;
    }

    static readonly ParticleStructureComparer<LiteralParticle> ParticleComparer = new ParticleStructureComparer<LiteralParticle>();

    public override bool Equals (object obj)
    {
      if (!(obj is ScopedLiteralParticle)) {
        return false;
      }
      var other = (ScopedLiteralParticle)obj;
      // Two pairs match only when their literals are structurally equal and their scopes are equal
      // under ==; GetHashCode combines the same two parts so the two stay consistent.
      return ParticleComparer.Equals(other.Literal, Literal) && other.Scope == Scope;
    }

    public override int GetHashCode ()
    {
      return ParticleComparer.GetHashCode(Literal) ^ Scope.GetHashCode();
    }

    public override string ToString ()
    {
      // Prints the scope's hash code, not the scope itself.
      return string.Format ("[{0} in {1}]", Literal,Scope.GetHashCode());
    }
  }
}
