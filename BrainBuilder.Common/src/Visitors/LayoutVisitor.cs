/*
 * Converts a particle tree into nested display tokens, so that for example an assignment reads
 * "Set x to a + b". Each Visit method returns a token array that mixes plain strings with child
 * tokens. Subtoken builds the child tokens by running this same visitor on the child, so the
 * output mirrors the shape of the tree. Instances come from Create, which calls a static factory
 * delegate that a subclass can replace. Binary operations are bracketed by comparing positions in
 * a precedence list.
 */
using System.Reflection;
using System.Collections.Generic;
using BrainBuilder.Common.Data;

namespace BrainBuilder.Common.Visitors
{
  public class LayoutVisitor : IParticleVisitor<LayoutToken[]>
  {
    /// <summary>
    /// Create builds instances through this delegate. A derived class can assign CurrentFactory so
    /// that every later Create call returns its own subtype. The constructor is protected.
    /// </summary>
    protected delegate LayoutVisitor LayoutVisitorFactory();
    
    // default to a new instance
    protected static LayoutVisitorFactory CurrentFactory = () => new LayoutVisitor();

    protected LayoutVisitor()
    {
    }
    
    public static LayoutVisitor Create()
    {
      return CurrentFactory();
    }

    // binary operation precedence order
    private static readonly List<BinaryOperationKind> BinaryOperationPrecedence =
      new List<BinaryOperationKind>()
      {
        BinaryOperationKind.Addition,
        BinaryOperationKind.Subtraction,
        BinaryOperationKind.Multiplication,
        BinaryOperationKind.Division,
        BinaryOperationKind.Modulo
      };

    /// <summary>
    /// Every operation that reaches Visit(BinaryOperationParticle) needs an entry here, or the
    /// indexer throws KeyNotFoundException. The spaces are part of each label.
    /// </summary>
    private static readonly Dictionary<BinaryOperationKind, string> BinaryOperationLabels =
      new Dictionary<BinaryOperationKind, string>()
      {
        { BinaryOperationKind.Addition, " + " },
        { BinaryOperationKind.Subtraction, " - " },
        { BinaryOperationKind.Multiplication, " * " },
        { BinaryOperationKind.Division, " / " },
        { BinaryOperationKind.Modulo, " modulo " },
      };

    /// <summary>
    /// Visit(PredicateParticle) looks up every predicate here, so a kind without an entry throws
    /// KeyNotFoundException.
    /// </summary>
    private static readonly Dictionary<PredicateKind, string> PredicateLabels =
      new Dictionary<PredicateKind, string>()
      {
        { PredicateKind.Inequality, " is not " },
        { PredicateKind.Equality, " is " },
        { PredicateKind.GreaterThan, " > " },
        { PredicateKind.LessThan, " < " },
        { PredicateKind.GreaterThanEqualTo, " >= " },
        { PredicateKind.LessThanEqualTo, " <= " }
      };

    public LayoutToken[] Visit(AssignmentParticle p)
    {
      // Target and value keep their own tokens, e.g. "Set ", [x], " to ", [a + b].
      return new LayoutToken[]
        {
          "Set ",
          Subtoken(p.Target),
          " to ",
          Subtoken(p.Value)
        };
    }

    public LayoutToken[] Visit(BinaryOperationParticle p)
    {
      var tokens = new List<LayoutToken>();
      
      // A child is bracketed when its operation sits earlier in the precedence list than the
      // parent's; a right child also when both are of one level, so "a - (b - c)" keeps them.
      if(p.Left.Kind == ParticleKind.BinaryOperation && NeedsParentheses(p, p.Left.AsBinaryOperation, false))
      {
        tokens.AddRange(new LayoutToken[] { "(", Subtoken(p.Left), ")" });
      }
      else
      {
        tokens.Add(Subtoken(p.Left));
      }

      // The label carries its own surrounding spaces, so no extra separators are added around it.
      tokens.Add(BinaryOperationLabels[p.Operation]);
      
      if(p.Right.Kind == ParticleKind.BinaryOperation && NeedsParentheses(p, p.Right.AsBinaryOperation, true))
      {
        tokens.AddRange(new LayoutToken[] { "(", Subtoken(p.Right), ")" });
      }
      else
      {
        tokens.Add(Subtoken(p.Right));
      }
      
      return tokens.ToArray();
    }

    public LayoutToken[] Visit(ConstantParticle p)
    {
      return new LayoutToken[] { p.ConstantName };
    }

    public LayoutToken[] Visit(FloatConstantParticle p)
    {
      return new LayoutToken[] { p.FloatValue.ToString() };
    }

    public LayoutToken[] Visit(IntegerConstantParticle p)
    {
      return new LayoutToken[] { p.IntegerValue.ToString() };
    }

    public LayoutToken[] Visit(LiteralParticle p)
    {
      return new LayoutToken[] { p.LiteralName };
    }

    public LayoutToken[] Visit(NativeFunctionParticle p)
    {
      // With no arguments the output is only the display name, with no brackets, e.g. a static
      // property or a parameterless call.
      if(p.Arguments.Length == 0)
      {
        return new LayoutToken[] { p.MemberDisplayName() };
      }
      else
      {
        var tokens = new List<LayoutToken>();
        int argumentStartIndex = 0;
        // A property named "Item" is the .NET name for an indexer, so its name is dropped and only
        // the receiver and the bracketed arguments show, e.g. list[i].
        bool includeSuffix = 
          !(p.Member.MemberType == MemberTypes.Property && p.Member.Name == "Item");

        // check for dispatch call
        if(p.HasDispatchArgument())
        {
          // The receiver is printed before the member, so argument layout starts after it.
          argumentStartIndex += 1;

          // dispatched call
          tokens.Add(Subtoken(p.Arguments[0]));

          if(includeSuffix)
          {
            tokens.Add("." + p.MemberDisplayName());
          }
        }
        else if(includeSuffix)
        {
          // static call
          tokens.Add(p.MemberDisplayName());
        }

        // check for generic arguments
        if(p.IsGenericMethod())
        {
          // Each generic type argument takes one argument slot after the receiver, printed between
          // angle brackets. For example, Arguments [r, T, x] with one generic argument gives r,
          // ".Name", "<", T, ">", "(", x, ")". The cast assumes IsGenericMethod only holds for
          // methods.
          MethodInfo m = (MethodInfo)p.Member;
          var genericArgumentTypes = m.GetGenericArguments();
          for(int i = 0; i < genericArgumentTypes.Length; i++)
          {
            tokens.AddRange(new LayoutToken[]
              {
                i == 0 ? "<" : ",",
                Subtoken(p.Arguments[argumentStartIndex + i])    
              });
          }

          tokens.Add(">");

          argumentStartIndex += genericArgumentTypes.Length;
        }
        
        // arguments
        string separator = p.Member.MemberType == MemberTypes.Property ? "[" : "(";
        // Properties (indexers) use square brackets and everything else uses parentheses. The
        // opener is only added in front of the first remaining argument.
        string terminator = p.Member.MemberType == MemberTypes.Property ? "]" : ")";
        
        // Arguments after the first are separated by a comma with no space.
        for(int i = argumentStartIndex; i < p.Arguments.Length; i++)
        {
          tokens.AddRange(new LayoutToken[]
          {
            i == argumentStartIndex ? separator : ",",
            Subtoken(p.Arguments[i])
          });
        }

        // When the receiver and generic arguments use up every slot, no opener was written, so the
        // closer is skipped too. A dispatched call with no other arguments therefore renders as
        // "r.Name" without "()".
        if(argumentStartIndex < p.Arguments.Length)
        {
          tokens.Add(terminator);
        }

        return tokens.ToArray();
      }
    }

    public LayoutToken[] Visit(NegationParticle p)
    {
      return new LayoutToken[] { "Not ", Subtoken(p.Operand) };
    }

    public LayoutToken[] Visit(NullTestParticle p)
    {
      return new LayoutToken[] { Subtoken(p.Operand), " is null" };
    }

    public LayoutToken[] Visit(PredicateParticle p)
    {
      return new LayoutToken[] { Subtoken(p.Left), PredicateLabels[p.Predicate], Subtoken(p.Right) };
    }

    public LayoutToken[] Visit(StringConstantParticle p)
    {
      return new LayoutToken[] { "\"" + p.StringValue + "\"" };
    }

    public LayoutToken[] Visit(TypeParticle p)
    {
      return new LayoutToken[] { p.Type.Name };
    }

    public LayoutToken[] Visit(UnaryMinusParticle p)
    {
      // Only a binary-operation operand is bracketed, giving "-(a + b)". Any other operand follows
      // the minus directly, so a nested minus gives "--x".
      if(p.Operand.Kind == ParticleKind.BinaryOperation)
      {
        return new LayoutToken[] { "-(", Subtoken(p.Operand), ")" };
      }
      else
      {
        return new LayoutToken[] { "-", Subtoken(p.Operand) };
      }
    }

    public LayoutToken[] Visit(DefaultStructConstructorParticle p)
    {
      return new LayoutToken[] { "new " + p.Type.Name };
    }

    public LayoutToken[] Visit(DowncastParticle p)
    {
      return new LayoutToken[] {
        "Cast ",
        Subtoken(p.Value),
        " to ",
        Subtoken(p.TargetType)
      };
    }

    protected LayoutToken Subtoken(Particle p)
    {
      // The child particle is kept with its token array, which lets a consumer of the layout map
      // each nested token group back to the particle that produced it.
      return new LayoutToken(p, p.Accept(this));
    }

    protected static bool NeedsParentheses(BinaryOperationParticle parent, BinaryOperationParticle child, bool right)
    {
      // Compares positions in BinaryOperationPrecedence, e.g. Addition (0) under Multiplication
      // (2) gives 2 > 0, so "(a + b) * c" keeps its brackets. Operations group from the left, so a
      // right child of the same level (additive below 2, multiplicative from 2) is bracketed too,
      // e.g. "a * (b % c)".
      var parentRank = BinaryOperationPrecedence.IndexOf(parent.Operation);
      var childRank = BinaryOperationPrecedence.IndexOf(child.Operation);
      return parentRank > childRank || right && (parentRank < 2) == (childRank < 2);
    }
  }
}
