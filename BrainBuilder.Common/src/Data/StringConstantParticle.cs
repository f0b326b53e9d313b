/*
 * Leaf particle that holds a string and evaluates to string. Changing the value through the
 * property resizes the particle and reports the change upward through OnModified.
 */
using System;

namespace BrainBuilder.Common.Data
{
	public class StringConstantParticle : Particle
	{
		public StringConstantParticle(string value)
		{
			// Goes through the setter, so OnModified runs once before OnPostInitialization, with
			// no Parent or Owner yet.
			StringValue = value;
			OnPostInitialization();
		}

		public string StringValue
		{
			get { return _stringValue; }
			set { _stringValue = value; OnModified(this); }
		}

		public override ParticleKind Kind { get { return ParticleKind.StringConstant; } }

		public override Type NativeType
		{
			get { return typeof (string); }
		}

		public override bool HasChildren { get { return false; } }

		public override T Accept<T>(IParticleVisitor<T> visitor)
		{
			return visitor.Visit(this);
		}

		protected override bool OwnStructureEquals(Particle other)
		{
			// Ordinal, case-sensitive comparison: "a" and "A" are different structures.
			return _stringValue.Equals(other.AsStringConstant._stringValue);
		}

		protected override int GetOwnStructureHashCode()
		{
			return (_stringValue != null ? _stringValue.GetHashCode()*397 : 0);
		}

		private string _stringValue;
	}
}
