/*
 * Turns a particle tree into nested string-keyed dictionaries for storage. Each Visit builds a map
 * of the node's own fields and recurses into child particles through Accept, so each child becomes
 * a nested map under its field name. PostSerialize then adds the keys shared by all nodes. Types
 * and members go through TypeSerializer and MemberSerializer, while numbers, strings and operation
 * or predicate kinds are placed in the map as values. Instances come from Create, which calls a
 * replaceable static factory.
 */
using System.Collections.Generic;
using System.Linq;
using BrainBuilder.Common.Data;
using BrainBuilder.Common.Storage;

namespace BrainBuilder.Common.Visitors
{
  public class ParticleSerializerVisitor : IParticleVisitor<Dictionary<string,object>>
  {
    /// <summary>
    /// A subclass can assign its own delegate to CurrentFactory so that Create returns its
    /// serializer type, which is then used for every node of the tree.
    /// </summary>
    protected delegate ParticleSerializerVisitor ParticleSerializerVisitorFactory();
    
    // default to a new instance
    protected static ParticleSerializerVisitorFactory CurrentFactory = () => new ParticleSerializerVisitor();

    public static ParticleSerializerVisitor Create()
    {
      return CurrentFactory();
    }

    /// <summary>
    /// The constructor is public, so a caller can also build this base serializer directly and
    /// bypass the factory.
    /// </summary>
    public ParticleSerializerVisitor()
    {
    }

    public Dictionary<string, object> Visit(AssignmentParticle p)
    {
      // Target and Value are serialized at once, before PostSerialize adds the shared keys to this
      // node's map.
      return PostSerialize(p, new Dictionary<string, object>()
        {
          { "Target", p.Target.Accept(this) },
          { "Value", p.Value.Accept(this) }
        });
    }

    public Dictionary<string, object> Visit(BinaryOperationParticle p)
    {
      // The operation is stored as the enum value itself, not as the label used for display.
      return PostSerialize(p, new Dictionary<string, object>()
        {
          { "Left", p.Left.Accept(this) },
          { "Right", p.Right.Accept(this) },
          { "Operation", p.Operation }
        });
    }

    public Dictionary<string, object> Visit(ConstantParticle p)
    {
      // A constant keeps only its name and serialized type, with no value.
      return PostSerialize(p, new Dictionary<string, object>()
        {
          { "Name", p.ConstantName },
          { "Type", TypeSerializer.Serialize(p.ConstantType) }
        });
    }

    /// <summary>
    /// The float is stored as the number itself, unformatted.
    /// </summary>
    public Dictionary<string, object> Visit(FloatConstantParticle p)
    {
      return PostSerialize(p, new Dictionary<string, object>()
        {
          { "FloatValue", p.FloatValue }
        });
    }

    public Dictionary<string, object> Visit(IntegerConstantParticle p)
    {
      return PostSerialize(p, new Dictionary<string, object>()
        {
          { "IntegerValue", p.IntegerValue }
        });
    }

    public Dictionary<string, object> Visit(LiteralParticle p)
    {
      return PostSerialize(p, new Dictionary<string, object>()
        {
          { "LiteralName", p.LiteralName },
          { "LiteralType", TypeSerializer.Serialize(p.LiteralType) }
        });
    }

    public Dictionary<string, object> Visit(NativeFunctionParticle p)
    {
      // Unlike the other child keys, which hold maps already built, "Arguments" holds the sequence
      // from VisitArguments. The declaring type is stored beside the member's own serialized form.
      return PostSerialize(p, new Dictionary<string, object>()
        {
          { "Member", MemberSerializer.Serialize(p.Member) },
          { "DeclaringType", TypeSerializer.Serialize(p.Member.DeclaringType) },
          { "Arguments", VisitArguments(p.Arguments) }
        });
    }

    public Dictionary<string, object> Visit(NegationParticle p)
    {
      return PostSerialize(p, new Dictionary<string, object>()
        {
          { "Operand", p.Operand.Accept(this) }
        });
    }

    public Dictionary<string, object> Visit(NullTestParticle p)
    {
      return PostSerialize(p, new Dictionary<string, object>()
        {
          { "Operand", p.Operand.Accept(this) }
        });
    }

    public Dictionary<string, object> Visit(PredicateParticle p)
    {
      // The predicate kind is stored as the enum value, with both sides serialized first.
      return PostSerialize(p, new Dictionary<string, object>()
        {
          { "Left", p.Left.Accept(this) },
          { "Right", p.Right.Accept(this) },
          { "Predicate", p.Predicate }
        });
    }

    public Dictionary<string, object> Visit(StringConstantParticle p)
    {
      // The string is stored as it stands, with no quoting or escaping.
      return PostSerialize(p, new Dictionary<string, object>()
        {
          { "StringValue", p.StringValue }
        });
    }

    public Dictionary<string, object> Visit(TypeParticle p)
    {
      return PostSerialize(p, new Dictionary<string, object>()
        {
          { "Type", TypeSerializer.Serialize(p.Type) }
        });
    }

    public Dictionary<string, object> Visit(UnaryMinusParticle p)
    {
      return PostSerialize(p, new Dictionary<string, object>()
        {
          { "Operand", p.Operand.Accept(this) }
        });
    }

    public Dictionary<string, object> Visit(DefaultStructConstructorParticle p)
    {
      // Only the type is stored for a default struct construction.
      return PostSerialize(p, new Dictionary<string, object>()
        {
          { "Type", TypeSerializer.Serialize(p.Type) }
        });
    }

    public Dictionary<string, object> Visit(DowncastParticle p)
    {
      // The target type is a full child node, so it also gets kind, rect and materializer keys.
      return PostSerialize(p, new Dictionary<string, object>()
        {
          { "Value", p.Value.Accept(this) },
          { "TargetType", p.TargetType.Accept(this) }
        });
    }

    protected IEnumerable<Dictionary<string,object>> VisitArguments(IEnumerable<Particle> arguments)
    {
      // Arguments are projected lazily, so they are visited only when the result is enumerated,
      // and again on each enumeration.
      return arguments.Select(arg => arg.Accept(this));
    }

    protected static Dictionary<string, object> PostSerialize(
      Particle p,
      Dictionary<string, object> props
    )
    {
      // Every node gets these shared keys after its own keys, so a node key called "Kind", "Rect"
      // or "Materializer" would be overwritten.
      props["Kind"] = p.Kind;
      // The rectangle is converted into plain nested maps, so its stored form needs no Rect type
      // when read back.
      props["Rect"] = SerializeRect(p.Rect);
      // Each node records which materializer type to use when it is read back, stored by full type
      // name.
      props["Materializer"] = typeof(CommonParticleMaterializer).FullName;

      return props;
    }

    /// <summary>
    /// The rectangle is stored as nested origin and size maps of floats rather than as a single
    /// object.
    /// </summary>
    protected static Dictionary<string, Dictionary<string, float>> SerializeRect(Rect r)
    {
      // For example, a rect with origin (10, 20) and size 100 by 40 becomes {"Origin": {"X": 10,
      // "Y": 20}, "Size": {"Width": 100, "Height": 40}}.
      return new Dictionary<string, Dictionary<string, float>>()
      {
        { "Origin", new Dictionary<string,float>()
          {
            { "X", r.Origin.X },
            { "Y", r.Origin.Y }
          }
        },
        { "Size", new Dictionary<string,float>()
          {
            { "Width", r.Size.Width },
            { "Height", r.Size.Height }
          }
        }
      };
    }
  }
}
