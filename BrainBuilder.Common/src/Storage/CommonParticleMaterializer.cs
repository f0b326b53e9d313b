/*
 * Builds a Particle tree from a JSON object. Materialize reads the numeric Kind field, constructs
 * the matching particle and turns each child object into a particle through RecurseMaterialize,
 * which sends it back through Materializer<T>.ConvertParticle with the same context. Every
 * particle built here passes through PostCreate before it is returned, and PostCreate copies the
 * JSON Rect origin onto particles that have no parent. Type and member fields are strings decoded
 * by TypeSerializer and MemberSerializer.
 */
using System;
using System.Linq;
using BrainBuilder.Common.Data;
using SimpleJSON;

namespace BrainBuilder.Common.Storage
{
	public class CommonParticleMaterializer : IParticleMaterializer
	{
		/// <summary>
		/// The context is never inspected here; it is only handed on to each child conversion, so
		/// nested particles see the same value.
		/// </summary>
		public Particle Materialize<T>(JObject props, T context)
		{
			// The Kind number selects the particle type; an unknown value reaches the default case
			// and throws.
			switch ((ParticleKind)((int)props["Kind"]))
			{
				case ParticleKind.Assignment:
					return PostCreate(props, new AssignmentParticle(
						RecurseMaterialize(props["Target"], context),
						RecurseMaterialize(props["Value"], context)));
				case ParticleKind.BinaryOperation:
					return PostCreate(props, new BinaryOperationParticle(
						RecurseMaterialize(props["Left"], context),
						RecurseMaterialize(props["Right"], context),
						(BinaryOperationKind)((int)props["Operation"])));
				case ParticleKind.Constant:
					// TypeSerializer.Deserialize yields null when the type string names a type
					// that cannot be found, so that null reaches the constructor instead of an
					// exception being thrown.
					return PostCreate(props,
						new ConstantParticle(
							((string)props["Name"]),
							TypeSerializer.Deserialize(((string)props["Type"]))));
				case ParticleKind.FloatConstant:
					return PostCreate(props, new FloatConstantParticle(((float)props["FloatValue"])));
				case ParticleKind.IntegerConstant:
					return PostCreate(props, new IntegerConstantParticle(((int)props["IntegerValue"])));
				case ParticleKind.Literal:
					return PostCreate(props,
						new LiteralParticle(
							((string)props["LiteralName"]),
							TypeSerializer.Deserialize(((string)props["LiteralType"]))));
				// The declaring type is resolved first because MemberSerializer needs it to look
				// up the member by name, and the arguments keep their JSON array order.
				case ParticleKind.NativeFunction:
					return
						PostCreate(props,
							new NativeFunctionParticle(
								MemberSerializer.Deserialize(TypeSerializer.Deserialize((string)props["DeclaringType"]),
															 (string)props["Member"]),
								props["Arguments"].ArrayValue
									.Select(t => RecurseMaterialize(t, context))
									.ToArray()))
						;
				case ParticleKind.Negation:
					return PostCreate(props, new NegationParticle(
						RecurseMaterialize(
							props["Operand"],
							context)));
				case ParticleKind.Predicate:
					return PostCreate(props, new PredicateParticle(
						RecurseMaterialize(props["Left"], context),
						RecurseMaterialize(props["Right"], context),
						(PredicateKind)(int)props["Predicate"]));
				case ParticleKind.StringConstant:
					return PostCreate(props,
						new StringConstantParticle(((string)props["StringValue"])));
				case ParticleKind.Type:
					return PostCreate(props,
						new TypeParticle(TypeSerializer.Deserialize((string)props["Type"])));
				case ParticleKind.UnaryMinus:
					return PostCreate(props, new UnaryMinusParticle(
						RecurseMaterialize(
							props["Operand"],
							context)));
				case ParticleKind.NullTest:
					return PostCreate(props, new NullTestParticle(
						RecurseMaterialize(
							props["Operand"],
							context)));
				case ParticleKind.DefaultStructConstructor:
					return PostCreate(props,
						new DefaultStructConstructorParticle(TypeSerializer.Deserialize((string)props["Type"])));
				// Unlike the Type and DefaultStructConstructor cases, TargetType is a nested
				// particle object rather than a type string, so it is materialized recursively.
				case ParticleKind.Downcast:
					return PostCreate(props, new DowncastParticle(
						RecurseMaterialize(props["Value"], context),
						RecurseMaterialize(props["TargetType"], context)));
				default:
					throw new ArgumentException("Materializer can not materialize particle kind", "props");
			}
		}

		public static Particle RecurseMaterialize<T>(JObject props, T context)
		{
			// Goes back through the Materializer dispatch, so a child may name a different
			// materializer than its parent.
			return Materializer<T>.ConvertParticle(props, context);
		}

		/// <summary>
		/// Only a particle without a parent takes its origin from JSON; child positions come from
		/// layout.
		/// </summary>
		public static Particle PostCreate(JObject props, Particle p)
		{
			// Set the root node's location
			if (p.Parent == null)
			{
				// For example, "Rect": {"Origin": {"X": 12.5, "Y": 40}} places the root at (12.5,
				// 40); only the origin is read, and the rest of the rect is left as the
				// constructor set it.
				p.Rect.Origin.X = (float) props["Rect"]["Origin"]["X"];
				p.Rect.Origin.Y = (float) props["Rect"]["Origin"]["Y"];
			}
			return p;
		}
	}
}
