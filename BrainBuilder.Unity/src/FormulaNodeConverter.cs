using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SynoTor.Common;
using SynoTor.Common.Data;
using BrainBuilder.Common;
using BrainBuilder.Common.Controllers;
using BrainBuilder.Common.Data;
using BrainBuilder.Common.Storage;
using BrainBuilder.Unity.Interfaces;
using BrainBuilder.Unity.Macros;
using BrainBuilder.Unity.Model;
using LiteralParticle = BrainBuilder.Common.Data.LiteralParticle;
using Particle = BrainBuilder.Common.Data.Particle;
using BinaryOperationKind = BrainBuilder.Common.Data.BinaryOperationKind;
using UnityGameEvent = BrainBuilder.Unity.Model.UnityGameEvent;
using BrainBuilder.Unity.Storage;

namespace BrainBuilder.Unity
{
	/// <summary>
	/// Class for converting axioms and optionally an event to a logical formula to pass to SynoTor.Runtime's solver.
	/// </summary>
	public partial class FormulaNodeConverter
	{
		/// <summary>
		/// The axioms being converted. Each axiom is an implication,
		/// and will be used only if its antecedent can be satisfied.
		/// </summary>
		public readonly Implication[] Implications;

		/// <summary>
		/// Keep track of which one is for object "this" 
		/// </summary>
		readonly Constant thisConstant;

		/// <summary>
		/// The brain being converted. Used to look up definitions of activity predicates.
		/// </summary>
		readonly Brain brain;

		/// <summary>
		/// Cache of which prefab definitions have been precalculated.
		/// </summary>
		readonly Dictionary<Prefab, List<Implication>> prefabDefinitions = new Dictionary<Prefab, List<Implication>>();

		/// <summary>
		/// Cache of value definitions.
		/// </summary>
		readonly Dictionary<ValueDefinition, Particle[]> valueDefinitions = new Dictionary<ValueDefinition, Particle[]>();

		/// <summary>
		/// Variables referenced in the currently-being-translated implication.
		/// </summary>
		readonly Dictionary<ScopedLiteralParticle, IndexedVariableInfo> variables = new Dictionary<ScopedLiteralParticle, IndexedVariableInfo>();

		/// <summary>
		/// Keeps track of prefabs applications that are currently being expanded, in order to guard against runaway recursion.
		/// </summary>
		readonly Stack prefabApplicationStack = new Stack();

		/// <summary>
		/// Keeps track of the parameter substitutions that are required in order to translate a prefab macro expression.
		/// </summary>
		readonly Stack substitutionStack = new Stack();

		/// <summary>
		/// Maintains the scope stack while traversing the parse tree.
		/// </summary>
		Scope currentScope = new Scope(null);

		/// <summary>
		/// Keeps track of literal particles and their scopes.
		/// </summary>
		readonly Dictionary<LiteralParticle, ScopedLiteralParticle> literalMap = new Dictionary<LiteralParticle, ScopedLiteralParticle>(new IdentityComparer<LiteralParticle>());

		/// <summary>
		/// Substitutions that replace given particles with a constant. 
		/// Used to apply parameters to prefabs that we reference inside of conditions when generating tasks/inline codes.
		/// </summary>
		public Dictionary<Particle, Constant> ConstantSubstitutions = new Dictionary<Particle, Constant>();

		/// <summary>
		/// Constructs a converter that will translate the given implications from the given brain in the context of
		/// the given this constant (as in, "this.X").
		/// </summary>
		/// <param name="thisConstant"></param>
		/// <param name="brain"></param>
		public FormulaNodeConverter(Constant thisConstant, Brain brain, Implication[] implications)
		{
			this.thisConstant = thisConstant;
			this.brain = brain;
			Implications = implications;
		}

		/// <summary>
		/// The brain data each implication belongs to; ContainsPrefab compares prefab owners against it.
		/// </summary>
		Dictionary<Implication, IBrainData> brainDatas;

		/// <summary>
		/// The controller assigned as owner to implications that have none.
		/// </summary>
		private readonly FormulaController formulaController = new FormulaController();

		/// <summary>
		/// Reads a Brain and converts its implications into a logical formula, then wraps that formula
		/// up in an SynoTor Problem object for use with the Solver. Only implications that match
		/// the given event are converted.
		/// </summary>
		/// <param name="brain"></param>
		/// <param name="args"></param>
		/// <returns></returns>
		public static Problem ConvertBrain(Brain brain, Constant[] args, UnityGameEvent e)
        {
			//set layout manager in case the user hasn't done so
			if (LayoutManager.Shared == null)
			{
				LayoutManager.SetManager(new UnityLayoutManager());
			}

			// Push and Pop must stay paired, also when conversion throws.
			UnityMaterializerCache.Push();

			List<IFormulaNode> fs = new List<IFormulaNode>();
			FormulaNodeConverter c = null;
			try
			{
				c = CreateConverter(brain, args);

				foreach (Implication i in c.Implications)
				{
					if (!ImplicationMatchesEvent(i, e, args, out var constants))
					{
						continue;
					}

					//create substitutions
					c.ConstantSubstitutions = constants;

					IFormulaNode f = c.ConvertImplication(i);
					if (f != null)
					{
						fs.Add(f);
					}
				}
			}
			finally
			{
				//dealocate formulas before exiting 
				c?.OnRemove();
				UnityMaterializerCache.Pop();
			}

			return new Problem(args, new SynoTor.Common.Data.Set[] { }, fs.ToArray());
		}

		private static readonly Dictionary<PredicateKind, ConstraintKind> constraintKinds = new Dictionary<PredicateKind, ConstraintKind>
		{
			{ PredicateKind.Equality, ConstraintKind.Equality },
			{ PredicateKind.Inequality, ConstraintKind.Inequality },
			{ PredicateKind.GreaterThan, ConstraintKind.GreaterThan },
			{ PredicateKind.LessThan, ConstraintKind.LessThan },
			{ PredicateKind.GreaterThanEqualTo, ConstraintKind.GreaterThanEqual },
			{ PredicateKind.LessThanEqualTo, ConstraintKind.LessThanEqual }
		};

		private static readonly Dictionary<BinaryOperationKind, SynoTor.Common.Data.BinaryOperationKind> binaryOperations = new Dictionary<BinaryOperationKind, SynoTor.Common.Data.BinaryOperationKind>
		{
			{ BinaryOperationKind.Addition, SynoTor.Common.Data.BinaryOperationKind.Addition },
			{ BinaryOperationKind.Subtraction, SynoTor.Common.Data.BinaryOperationKind.Subtraction },
			{ BinaryOperationKind.Multiplication, SynoTor.Common.Data.BinaryOperationKind.Multiplication },
			{ BinaryOperationKind.Division, SynoTor.Common.Data.BinaryOperationKind.Division },
			{ BinaryOperationKind.Modulo, SynoTor.Common.Data.BinaryOperationKind.Modulo },
		};

		private static FormulaNodeConverter CreateConverter(Brain brain, Constant[] args)
        {
			var brainDatas = brain.BrainDatas;
			var datas = brainDatas.Where(brainData => brainData != null);
			var owners = new Dictionary<Implication, IBrainData>(new IdentityComparer<Implication>());

			var implications = datas.SelectMany(brainData =>
				brainData.Implications.Select(json => Materializer<MaterializerContext>.Materialize(json, new MaterializerContext(brainData)))
					.Select(implication => { owners[implication] = brainData; return implication; })).ToArray();
			// args[0] is the this constant, so args must hold at least one element.
			return new FormulaNodeConverter(args[0], brain, implications) { brainDatas = owners };
		}


		/// <summary>
		/// Deallocates implications materialized from JSON
		/// </summary>
		public void OnRemove()
        {
			foreach (var implication in Implications)
            {
				implication.OnRemove();
			}
        }

		/// <summary>
		/// Maintains the prefab application stack during conversion.
		/// </summary>
		/// <param name="prefab"></param>
		private void PushApplication(Prefab prefab)
		{
			this.prefabApplicationStack.Push(prefab);
		}
		private void PopApplication()
		{
			this.prefabApplicationStack.Pop();
		}
		private bool IsExpanding(Prefab prefab)
		{
			return this.prefabApplicationStack.Contains(prefab);
		}

		/// <summary>
		/// Maintains the substitution stack for prefab macros.
		/// </summary>
		/// <param name="subst"></param>
		private void PushSubstitutions(IDictionary<Particle, Particle> subst)
		{
			this.substitutionStack.Push(subst);
		}
		private void PopSubstitutions()
		{
			this.substitutionStack.Pop();
		}
		private Particle GetSubstitution(Particle p)
		{
			// The walk stops at the first dictionary holding p that the Stack enumeration reaches,
			// so deeper levels for the same key are never consulted.
			foreach (var subst in this.substitutionStack.Cast<IDictionary<Particle, Particle>>().Where(d => d.ContainsKey(p)))
			{
				// A parameter mapped to itself stops the chain, so a self-binding never loops
				// forever.
				if (subst[p].Equals(p)) // if we self-substitute, then we're done
				{
					return null;
				}
				else
				{
					// Substitutions are followed through outer prefab applications. If p maps to q
					// and q maps to r on another level, p resolves to r.
					Particle parent = GetSubstitution(subst[p]);
					return (parent == null) ? subst[p] : parent; // substitution stack will be checked in recursive call
				}
			}
			return null;
		}

		/// <summary>
		/// Maintains scopes while converting parse tree.
		/// </summary>
		private void EnterScope()
		{
			this.currentScope = new Scope(this.currentScope);
		}
		private void ExitScope()
		{
			this.currentScope = this.currentScope.Outer;
		}

		/// <summary>
		/// Declares the given LiteralParticle to be defined by the given VariableInfo.
		/// </summary>
		/// <param name="name"></param>
		/// <param name="info"></param>
		/// <returns></returns>
		private VariableTermNode Define(LiteralParticle name, VariableInfo info)
		{
			// The count is taken over distinct infos, because the same IndexedVariableInfo could
			// appear under more than one scoped key.
			HashSet<IndexedVariableInfo> vars = new HashSet<IndexedVariableInfo>(this.variables.Values);
			// Indices start at 1 because index 0 is kept for the primary variable that
			// UniversallyQuantify places in slot 0. With three defined variables, the next one
			// gets index 4.
			IndexedVariableInfo v = new IndexedVariableInfo { Index = (uint)(vars.Count + 1), Info = info };
			// The key joins the literal with the current scope, so a name reused inside an
			// expanded prefab or value definition gets its own variable.
			this.variables[new ScopedLiteralParticle(name, this.currentScope)] = v;
			return new VariableTermNode(0, v.Index);
		}
		private VariableTermNode Get(LiteralParticle literal)
		{

			// This throws if the literal was never registered by CreateLiteralScopeMap, so the
			// scope map must be built before the particle is converted.
			ScopedLiteralParticle p = this.literalMap[literal];

			// We've already seen this variable before
			if (this.variables.ContainsKey(p)) {
				return new VariableTermNode(0, this.variables[p].Index);
			}

			// If variable not defined and not defined automatically, toss it out
			return null;
		}

		/// <summary>
		/// Checks whether the event specified by EventMacroParticle, if present, matches the given event.
		/// </summary>
		/// <param name="impl"></param>
		/// <param name="e"></param>
		/// <returns></returns>
		private static bool ImplicationMatchesEvent(Implication impl, UnityGameEvent e, Constant[] args, out Dictionary<Particle, Constant> eventSubstitutions)
		{
			eventSubstitutions = new Dictionary<Particle, Constant>(new ParticleStructureComparer<Particle>());

			// Events are the first conjunction of the first implication
			if (impl.Conjunctions.Count() <= 1)
			{
				return e == null;
			}

			bool found = false;
			EventMacroParticle matchedEvent = null;
			foreach (var particle in impl.Conjunctions.First().Particles)
			{
				// A single event macro naming another event rejects the whole implication, even if
				// another particle matches.
				if (particle is EventMacroParticle && ((EventMacroParticle)particle).Event != e)
				{
					return false;
				}
				else if (particle is EventMacroParticle && ((EventMacroParticle)particle).Event == e)
				{
					found = true;
					matchedEvent = (EventMacroParticle)particle;
				}
			}

			if(matchedEvent != null)
            {
				for(int i = 0; i < matchedEvent.Arguments.Length; i++)
                {
					// Event arguments are read from args starting at position 1, since args[0] is
					// the this constant. An event with two arguments takes args[1] and args[2].
					eventSubstitutions[matchedEvent.Arguments[i]] = args[i + 1];
                }
            }

			// With no event given, implications that name an event are still kept here;
			// ConvertImplication then drops those with a prefab in the first conjunction.
			return e == null ? true : found; // don't match events if there isn't one
		}

		/// <summary>
		/// Converts an implication into a logical formula.
		/// </summary>
		/// <param name="impl"></param>
		/// <returns></returns>
		private IFormulaNode ConvertImplication(Implication impl)
		{
			// Don't bother converting event implications or value definitions
			if ((impl.Conjunctions.Count() > 1 && ContainsPrefab(impl.Conjunctions.First(), brainDatas[impl])) || IsValueDefinition(impl)) {
				return null;
			}


			// The order matters: literals are first merged by name, then mapped to scopes, then
			// converted. If they were converted before canonicalizing, literals with the same name
			// would become separate variables.
			CanonicalizeImplication(impl);
			this.CreateLiteralScopeMap(impl);
			IFormulaNode body = this.ConvertImplication(impl, 0);
			return (body == null) ? null : UniversallyQuantify(body);
		}
		private IFormulaNode ConvertImplication(Implication impl, int start)
		{
			// Final one is the head
			if (start == impl.Conjunctions.Count() - 1)
			{
				// The last conjunction is the head; every earlier one becomes a premise, so A, B,
				// C nests as A implies (B implies C).
				return this.ConvertConjunction(impl.Conjunctions.ElementAt(start), 0);
			}

			// Otherwise, disjoin the first with the next one as an implication
			IFormulaNode a = this.ConvertConjunction(impl.Conjunctions.ElementAt(start), 0);
			IFormulaNode c = this.ConvertImplication(impl, start + 1);
			// A premise that converts to null drops out, so the result is the rest of the chain;
			// if the head converts to null, the chain ends at the last premise.
			return (a == null) ? c : (c == null) ? a : new BinaryConnectiveFormulaNode(BinaryConnectiveKind.Implication, a, c);
		}
		private IFormulaNode ConvertImmediateImplication(Implication impl, int start)
		{
			// The last counted conjunction is the one that skips sensor prefabs already being
			// expanded, so a sensor definition's own head is not treated as a premise.
			if (start == impl.Conjunctions.Count(conj => conj.Particles.Count(p => !(p is PrefabMacroParticle) || !this.IsExpanding(((PrefabMacroParticle)p).Prefab) || ((PrefabMacroParticle)p).Prefab.Kind != PrefabKind.Sensor) > 0) - 1) {
				return ConvertConjunction(impl.Conjunctions.ElementAt(start), 0);
			}
			// Otherwise, disjoin the first with the next one as an implication
			IFormulaNode a = ConvertConjunction(impl.Conjunctions.ElementAt(start), 0);
			IFormulaNode c = ConvertImmediateImplication(impl, start + 1);
			return (a == null) ? c : (c == null) ? a : new BinaryConnectiveFormulaNode(BinaryConnectiveKind.Disjunction, new UnaryConnectiveFormulaNode(UnaryConnectiveKind.Negation, a), c);
		}

		/// <summary>
		/// Converts a conjunction into a logical formula.
		/// </summary>
		/// <param name="c"></param>
		/// <returns></returns>
		private IFormulaNode ConvertConjunction(Conjunction c, int start)
		{
			// last one
			if (start == c.Particles.Count() - 1)
			{
				return this.ConvertParticle(c.Particles.ElementAt(start));
			}

			IFormulaNode head = this.ConvertParticle(c.Particles.ElementAt(start));
			IFormulaNode tail = this.ConvertConjunction(c, start + 1);
			// Particles that convert to null are skipped; if every particle converts to null, the
			// whole conjunction is null.
			return (head == null) ? tail : (tail == null) ? head : new BinaryConnectiveFormulaNode(BinaryConnectiveKind.Conjunction, head, tail);
		}

		/// <summary>
		/// Converts a particle into a logical formula.
		/// </summary>
		/// <param name="p"></param>
		/// <returns></returns>
		private IFormulaNode ConvertParticle(Particle p)
		{
			// Substitution is checked first, so a formal prefab or definition parameter is
			// converted as its actual argument.
			if(this.GetSubstitution(p) != null)
            {
				return this.ConvertParticle(this.GetSubstitution(p));
            }

			switch (p.Kind)
			{
				case ParticleKind.Predicate:
					PredicateParticle pp = p.AsPredicate;
					return new ConstraintFormulaNode(constraintKinds[pp.Predicate], ConvertTermParticle(pp.Left), ConvertTermParticle(pp.Right));

				case ParticleKind.Assignment:
					AssignmentParticle ap = p.AsAssignment;
					ITermNode target = ConvertTermParticle(ap.Target);
					ITermNode value = ConvertTermParticle(ap.Value);

					ITermNode array, index;
					if (target.NodeType == TermNodeType.ArrayAccess)
					{
						array = ((ArrayAccessTermNode)target).Array;
						index = ((ArrayAccessTermNode)target).Index;

						// Index 0 is the primary variable made in UniversallyQuantify. Actions and
						// assignments are tied to it.
						return new ArrayAssignmentFormulaNode(new VariableTermNode(0, 0), array, index, value);
					}
					else if (target.NodeType == TermNodeType.Cast)
					{
						// A cast target is assumed to wrap an array access; any other operand
						// throws an invalid cast exception here.
						array = ((ArrayAccessTermNode)((CastTermNode)target).Operand).Array;
						index = ((ArrayAccessTermNode)((CastTermNode)target).Operand).Index;

						return new ArrayAssignmentFormulaNode(new VariableTermNode(0, 0), array, index, value);
					}

					// otherwise, we're assigning to a property, field, or container aggregation
					if (target.NodeType != TermNodeType.FunctionApplication)
					{
						throw new ArgumentException("Assignment to something that's not a property, field or array index");
					}

					FunctionApplicationTermNode fntn = (FunctionApplicationTermNode)target;
					return new AssignmentFormulaNode(new VariableTermNode(0, 0), fntn.Member, fntn.Args, value);

				case ParticleKind.Negation:
					return new UnaryConnectiveFormulaNode(UnaryConnectiveKind.Negation, ConvertParticle(p.AsNegation.Operand));

				case ParticleKind.NativeFunction:
					FunctionApplicationTermNode op = (FunctionApplicationTermNode)this.ConvertTermParticle(p);

					if (op == null)
					{
						return null;
					}

					// Boolean members become tests against true; void members become actions;
					// members with any other return type give no formula.
					if (ReturnType(op.Member) == typeof(bool))
					{
						return new ConstraintFormulaNode(ConstraintKind.Equality, op, new BooleanConstantTermNode(true));
					}
					else if (ReturnType(op.Member) == typeof(void))
					{
						return new AtomicActionOccurrenceFormulaNode(new VariableTermNode(0, 0), op);
					}
					else
					{
						return null;
					}

				case ParticleKind.Macro:
					if (p is PrefabMacroParticle)
					{
						PrefabMacroParticle pmp = (PrefabMacroParticle)p;
						// A prefab already being expanded becomes a tautology, which cuts off
						// recursive prefab definitions.
						if (this.IsExpanding(pmp.Prefab))
						{
							return new TautologyFormulaNode();
						}
						else
						{
							this.PushApplication(pmp.Prefab);
							IFormulaNode result = this.ConvertPrefabApplication(pmp, 0);
							// Pop is skipped if the expansion throws, which would leave the prefab
							// marked as expanding.
							this.PopApplication();
							return result;
						}
					}
					else if (p is SlotMacroParticle)
					{
						SlotMacroParticle smp = (SlotMacroParticle)p;
						if (smp.Slot.Type != typeof(bool))
						{
							return null; // cannot test bool of predicate
						}
						return new ConstraintFormulaNode(ConstraintKind.Equality, this.ConvertTermParticle(p), new BooleanConstantTermNode(true));
					}
					else if (p is ExternalSlotMacroParticle)
					{
						ExternalSlotMacroParticle esmp = (ExternalSlotMacroParticle)p;
						if (esmp.Slot.Type != typeof(bool))
						{
							return null;
						}
						return new ConstraintFormulaNode(ConstraintKind.Equality, this.ConvertTermParticle(p), new BooleanConstantTermNode(true));
					}
					else if (p is ValueDefinitionMacroParticle)
					{
						return this.ConvertValueDefinition((ValueDefinitionMacroParticle)p, this.ConvertParticle);
					}
					break;

				case ParticleKind.Constant:
					switch (p.AsConstant.ConstantName)
					{
						case "true": return new TautologyFormulaNode();
						case "false": return new ContradictionFormulaNode();
					}
					// true and false are the only constants allowed as a whole formula. Any other
					// name, including a null name, throws.
					throw new ArgumentException("Can not use constant " + p.AsConstant.ConstantName + " as toplevel", "p");

				case ParticleKind.NullTest:
					ITermNode expr = ConvertTermParticle(p.AsNullTest.Operand);
                    // A cast is removed so the null test applies to the value that was cast.
                    if(expr.NodeType == TermNodeType.Cast)
                    {
						expr = ((CastTermNode)expr).Operand;
                    }
					return new ConstraintFormulaNode(ConstraintKind.IdentityEquality, expr, new NullConstantTermNode());
			}

			return null;
		}

		/// <summary>
		/// Converts a list of particles representing functions or constants into a list of function term nodes.
		/// </summary>
		/// <param name="particles"></param>
		/// <returns></returns>
		private ITermNode[] ConvertTermParticles(IList<Particle> particles)
		{
			ITermNode[] result = new ITermNode[particles.Count];
			for (int i = 0; i < result.Length; ++i)
			{
				result[i] = this.ConvertTermParticle(particles[i]);
			}
			return result;
		}

		/// <summary>
		/// Converts a particle representing a function or constant into a function term node.
		/// </summary>
		/// <param name="p"></param>
		/// <returns></returns>
		private ITermNode ConvertTermParticle(Particle p)
		{
			if(this.GetSubstitution(p) != null)
            {
				return this.ConvertTermParticle(this.GetSubstitution(p));
            }

			// Event substitutions are applied after prefab substitutions and before the particle
			// kind is examined, so a matched event argument becomes a fixed constant.
			if(this.ConstantSubstitutions.ContainsKey(p))
            {
				return new ConstantTermNode(ConstantSubstitutions[p]);
            }

			switch (p.Kind)
			{
				case ParticleKind.Predicate:
					PredicateParticle pp = p.AsPredicate;
					return new ConstraintTermNode(constraintKinds[pp.Predicate], ConvertTermParticle(pp.Left), ConvertTermParticle(pp.Right));

				case ParticleKind.NativeFunction:
					NativeFunctionParticle nfp = p.AsNativeFunction;

					MemberInfo m = nfp.Member;
					ITermNode[] args;
					if (m.MemberType == MemberTypes.Method && ((MethodInfo)m).IsGenericMethod)
					{
						MethodInfo method = (MethodInfo)m;
						// For an instance method, Arguments[0] is the receiver, then the type
						// arguments, then the ordinary arguments. With an instance receiver and
						// one type argument, ordinary arguments start at index 2.
						var firstTypeArgument = method.IsStatic ? 0 : 1;
						var typeParticles = nfp.Arguments.Skip(firstTypeArgument).Take(method.GetGenericArguments().Length).Cast<TypeParticle>();
						var typeArguments = typeParticles.Select(arg => arg.Type).ToArray();
						// An unresolved type argument gives null, so the term is left out instead
						// of closing the generic method.
						if (Array.IndexOf(typeArguments, null) >= 0)
						{
							return null;
						}

						m = method.MakeGenericMethod(typeArguments);
						var thisParameter = method.IsStatic
							? new ITermNode[0]
							: new[] { ConvertTermParticle(this.GetSubstitution(nfp.Arguments[0]) ?? nfp.Arguments[0]) };
						args =
							thisParameter.Concat(
								ConvertTermParticles(
									nfp.Arguments.Skip(firstTypeArgument + method.GetGenericArguments().Length).ToList()))
										.ToArray();
					}
					else
					{
						args = ConvertTermParticles(nfp.Arguments);
					}
					return new FunctionApplicationTermNode(m, args);

				case ParticleKind.BinaryOperation:
					BinaryOperationParticle bop = p.AsBinaryOperation;
					return new BinaryOperationTermNode(binaryOperations[bop.Operation], ConvertTermParticle(bop.Left), ConvertTermParticle(bop.Right));

				case ParticleKind.FloatConstant:
					return new FloatConstantTermNode(p.AsFloatConstant.FloatValue);

				case ParticleKind.Constant:
					switch (p.AsConstant.ConstantName)
					{
						case "this": return new ConstantTermNode(thisConstant);
						case "true": return new BooleanConstantTermNode(true);
						case "false": return new BooleanConstantTermNode(false);
						case "null": return new NullConstantTermNode();
					}
					throw new ArgumentException("Unknown constant " + p.AsConstant.ConstantName, "p");

				case ParticleKind.Literal:
					return GetVariable(p.AsLiteral);

				case ParticleKind.IntegerConstant:
					return new IntegerConstantTermNode(p.AsIntegerConstant.IntegerValue);

				case ParticleKind.Negation:
					return new UnaryOperationTermNode(UnaryOperationKind.BooleanNegation, ConvertTermParticle(p.AsNegation.Operand));

				case ParticleKind.StringConstant:
					return new StringConstantTermNode(p.AsStringConstant.StringValue);

				case ParticleKind.UnaryMinus:
					return new UnaryOperationTermNode(UnaryOperationKind.NumericNegation, ConvertTermParticle(p.AsUnaryMinus.Operand));

				case ParticleKind.Macro:
					return ConvertMacroParticle((MacroParticle)p);

				case ParticleKind.Type:
					return new TypeTermNode(((TypeParticle)p).Type);

				case ParticleKind.DefaultStructConstructor:
					return new DefaultStructConstructorTermNode(((DefaultStructConstructorParticle)p).Type);

				case ParticleKind.Downcast:
					var cast = (DowncastParticle)p;
					return new CastTermNode(ConvertTermParticle(cast.Value), cast.TargetType.NativeType);
			}

			throw new ArgumentException("Unknown term node " + p);
		}

		/// <summary>
		/// Desugars a use of a value definition: the definition's effect side, converted by convert in a new
		/// scope with the definition's formal arguments standing for the use's arguments; null when the
		/// definition is not found.
		/// </summary>
		private T ConvertValueDefinition<T>(ValueDefinitionMacroParticle vdmp, Func<Particle, T> convert) where T : class
		{
			// Desugar definitions
			ValueDefinition vd = vdmp.Definition;

			// Definitions are cached per ValueDefinition, so the equation is looked up
			// only once per converter.
			if (!this.valueDefinitions.ContainsKey(vd))
			{
				// use this side to check against later
				if (!this.AddValueDefinition(vdmp))
				{
					return null;
				}
			}

			Dictionary<String, LiteralParticle> conditionLiterals = new Dictionary<string, LiteralParticle>();
			Particle conditionParticle = this.valueDefinitions[vd][0];
			Particle effectParticle = this.valueDefinitions[vd][1];

			// give the definition an owning controller if it has none
			if (valueDefinitions[vd][0].TopmostParent().Owner.Owner.Owner == null)
			{
				valueDefinitions[vd][0].TopmostParent().Owner.Owner.Owner = formulaController;
			}

			CanonicalizeParticle(conditionParticle, conditionLiterals);
			CanonicalizeParticle(effectParticle, conditionLiterals);
			// The condition side's children act as formal parameters for the use
			// site's children, position by position.
			var substitutions = this.MakeSubstitutions(vdmp, conditionParticle);

			// The new scope keeps literals inside the definition from taking variables
			// of the same name in the caller.
			this.EnterScope();
			this.CreateLiteralScopeMap(conditionParticle);
			this.CreateLiteralScopeMap(effectParticle);
			this.PushSubstitutions(substitutions);
			T body = convert(effectParticle);
			this.PopSubstitutions();
			this.ExitScope();

			return body;
		}

		/// <summary>
		/// Converts a macro particle used as a value: a slot is its entry in the slot values of the Brain on
		/// "this", an external slot the same on the GameObject its operand gives, and a custom value its
		/// definition's value.
		/// </summary>
		private ITermNode ConvertMacroParticle(MacroParticle p)
		{
			if (p is SlotMacroParticle)
			{
				SlotMacroParticle smp = (SlotMacroParticle)p;
				return SlotValue(new ConstantTermNode(thisConstant), new IntegerConstantTermNode(brain.IndexOfSlot(smp.BrainData, smp.Slot.Name)), smp.Slot.Type);
			}
			else if (p is ExternalSlotMacroParticle)
			{
				ExternalSlotMacroParticle esmp = (ExternalSlotMacroParticle)p;
				ITermNode gameObject = ConvertTermParticle(esmp.Operand);
				// The other Brain's slot table is its own, so the index is looked up when the rule runs.
				ITermNode index = new FunctionApplicationTermNode(typeof(Brain).GetMethod("IndexOfSlot", new[] { typeof(string), typeof(string) }),
					new ITermNode[] { BrainOf(gameObject), new StringConstantTermNode(esmp.BrainData.Name), new StringConstantTermNode(esmp.Slot.Name) });
				return SlotValue(gameObject, index, esmp.Slot.Type);
			}
			else if (p is ValueDefinitionMacroParticle)
			{
				return this.ConvertValueDefinition((ValueDefinitionMacroParticle)p, this.ConvertTermParticle);
			}
			throw new ArgumentException("Unknown term node " + p);
		}

		/// <summary>
		/// Element index of the Brain field Slot[type name]Values; a slot of any other type is read from
		/// SlotObjectValues and cast to its type.
		/// </summary>
		private static ITermNode SlotValue(ITermNode gameObject, ITermNode index, Type type)
		{
			FieldInfo values = typeof(Brain).GetField("Slot" + type.Name + "Values") ?? typeof(Brain).GetField("SlotObjectValues");
			ITermNode element = new ArrayAccessTermNode(new FunctionApplicationTermNode(values, new[] { BrainOf(gameObject) }), index);
			return values.FieldType.GetElementType() == type ? element : new CastTermNode(element, type);
		}

		private static ITermNode BrainOf(ITermNode gameObject)
		{
			MethodInfo getComponent = typeof(UnityEngine.GameObject).GetMethods().First(m => m.Name == "GetComponent" && m.IsGenericMethodDefinition);
			return new FunctionApplicationTermNode(getComponent.MakeGenericMethod(typeof(Brain)), new[] { gameObject });
		}

		/// <summary>
		/// Maps formal to actual parameters when converting a prefab application.
		/// </summary>
		/// <param name="application"></param>
		/// <param name="formalParameters"></param>
		/// <returns></returns>
		private Dictionary<Particle, Particle> MakeSubstitutions(Particle application, Particle formalParameters)
		{
			var result = new Dictionary<Particle, Particle>(new IdentityComparer<Particle>());
			// The application must have no more children than the formal side, or the indexing
			// throws.
			for (int i = 0; i < application.Children.Count(); i++)
			{
				// The actual parameters are resolved through the outer substitutions first, so
				// nested prefab calls bind to their outermost argument.
				Particle actual = (this.GetSubstitution(application.Children[i]) ?? application.Children[i]);
				result[formalParameters.Children[i]] = actual;
			}
			return result;
		}

		/// <summary>
		/// Converts a prefab macro application into a logical formula.
		/// </summary>
		/// <param name="application"></param>
		/// <returns></returns>
		private IFormulaNode ConvertPrefabApplication(PrefabMacroParticle application, int start)
		{
			if (!this.prefabDefinitions.ContainsKey(application.Prefab))
			{
				this.AddPrefabDefinition(application);
			}

			// Empty definition; return tautology
			if (this.prefabDefinitions[application.Prefab].Count == 0)
			{
				return new TautologyFormulaNode();
			}

			CanonicalizeImplication(this.prefabDefinitions[application.Prefab][start]);
			// A sensor's pattern sits in its last conjunction and is bound after the body
			// converts. Other prefabs bind their first-conjunction pattern before the body
			// converts.
			Dictionary<Particle, Particle> substitutions = application.Prefab.Kind != PrefabKind.Sensor ?
				this.MakeSubstitutions(
					application,
					this.prefabDefinitions[application.Prefab][start].Conjunctions.First().Particles.First(p => p is PrefabMacroParticle && ((PrefabMacroParticle)p).Prefab == application.Prefab)) : // grab the left hand
				new Dictionary<Particle, Particle>();

			this.EnterScope();
			this.CreateLiteralScopeMap(this.prefabDefinitions[application.Prefab][start]);
			this.PushSubstitutions(substitutions);
			var body = this.ConvertImmediateImplication(this.prefabDefinitions[application.Prefab][start], 0);
			this.PopSubstitutions();
			this.ExitScope();

			if (application.Prefab.Kind == PrefabKind.Sensor)
			{
				// make final substitutions at this point
				var finalSubs = MakeSubstitutions(
					this.prefabDefinitions[application.Prefab][start].Conjunctions.Last().Particles.First(p => p is PrefabMacroParticle && ((PrefabMacroParticle)p).Prefab == application.Prefab),
					application);
				// This push is never popped, so a sensor's bindings stay in force for the rest of
				// the conversion.
				this.PushSubstitutions(finalSubs);
			}

			// When a prefab has more than one defining implication, each one is converted and the
			// results are joined by conjunction. A null body stops the chain at this point.
			if (start != this.prefabDefinitions[application.Prefab].Count - 1)
			{
				if (body != null)
				{
					body = new BinaryConnectiveFormulaNode(BinaryConnectiveKind.Conjunction, body, this.ConvertPrefabApplication(application, start + 1));
				}
			}
		
			return body;
		}

		/// <summary>
		/// Generates a universal quantificaton over the given formula object, capturing every variable
		/// defined in the last invocation of this converter's translation routines.
		/// </summary>
		/// <param name="formula"></param>
		/// <returns></returns>
		private QuantifierFormulaNode UniversallyQuantify(IFormulaNode formula)
		{
			HashSet<IndexedVariableInfo> vs = new HashSet<IndexedVariableInfo>(this.variables.Values);
			// The array is sized from the highest index Define can give. Three variables with
			// indices 1 to 3 give a length-4 array, with the primary variable at 0.
			VariableInfo[] result = new VariableInfo[vs.Count + 1];
			result[0] = new VariableInfo(VariableTypeKind.Timepoint, null, null);
			foreach (IndexedVariableInfo v in vs)
			{
				result[v.Index] = v.Info;
			}

			return new QuantifierFormulaNode(QuantifierKind.Universal, formula, result);
		}

		private class IndexedVariableInfo
		{
			public VariableInfo Info;
			public uint Index;
		}


		/// <summary>
		/// Returns the type returned by the given member information object, or throws and exception if
		/// the type of the member cannot be summarized.
		/// </summary>
		/// <param name="member"></param>
		/// <returns></returns>
		private static Type ReturnType(MemberInfo member)
		{
			switch (member.MemberType)
			{
				case MemberTypes.Field:
					return ((FieldInfo)member).FieldType;
				case MemberTypes.Property:
					return ((PropertyInfo)member).PropertyType;
				case MemberTypes.Method:
					return ((MethodInfo)member).ReturnType;
				case MemberTypes.Constructor:
					return member.DeclaringType;
				default:
					throw new ArgumentException("Can not take return type from member", "member");
			}
		}

		/// <summary>
		/// Creates a map from each literal that will be bound to a variable to an object giving the scope in which
		/// the name will be bound. It is presumed that future binds will be for literals given here and will occur
		/// in the current scope.
		/// </summary>
		/// <param name="impl"></param>
		private void CreateLiteralScopeMap(Implication impl)
		{
			foreach (var p in impl.Particles)
			{
				this.CreateLiteralScopeMap(p);
			}
		}
		private void CreateLiteralScopeMap(Particle toplevel)
		{
			foreach (var literal in toplevel.PreorderTraversal().OfType<LiteralParticle>())
			{
				this.literalMap[literal] = new ScopedLiteralParticle(literal, this.currentScope);
			}
		}

		private VariableTermNode GetVariable(LiteralParticle p)
		{
			Type type = p.LiteralType;
			// By-ref literal types are unwrapped, so the variable holds the element type.
			if (type.IsByRef)
			{
				type = type.GetElementType();
			}
			// The first use of a literal in a scope defines it; later uses reuse the same index.
			return this.Get(p) ?? this.Define(p, new VariableInfo(VariableTypeKind.MSILType, type, null));
		}

		private bool AddValueDefinition(ValueDefinitionMacroParticle vdmp)
		{
			var dp = vdmp.GetDefinitionParticle();
			if (dp == null)
			{
				return false;
			}

			// we defined the value definition where this definition is on the right side
			if(dp.Left is ValueDefinitionMacroParticle && ((ValueDefinitionMacroParticle)dp.Left).Definition == vdmp.Definition)
            {
				// set condition particle first
				this.valueDefinitions[vdmp.Definition] = new Particle[] { dp.Left, dp.Right };
			}
			else
            {
				// set effect particle first, condition particle on left
				this.valueDefinitions[vdmp.Definition] = new Particle[] { dp.Right, dp.Left };
			}

			return true;
		}

		private void AddPrefabDefinition(PrefabMacroParticle pmp)
		{
			this.prefabDefinitions[pmp.Prefab] = new List<Implication>();
			if(pmp.Prefab.Kind == PrefabKind.Sensor)
            {
				// Sensors are defined by implications whose last conjunction names them; other
				// prefabs by those whose first conjunction names them.
				foreach(var impl in pmp.BrainData.Formulas.Where(impl => impl.Conjunctions.Last().Particles.OfType<PrefabMacroParticle>().Any(p => pmp.Prefab == p.Prefab)))
                {
					this.prefabDefinitions[pmp.Prefab].Add(impl);
				}
			}
			else {
				foreach (var impl in pmp.BrainData.Formulas.Where(impl => impl.Conjunctions.First().Particles.OfType<PrefabMacroParticle>().Any(p => pmp.Prefab == p.Prefab)))
				{
					this.prefabDefinitions[pmp.Prefab].Add(impl);
				}
			}
		}

		/// <summary>
		/// Returns true iff there is a prefab macro particle in the given conjunction whose target is the given brain data,
		/// the one its implication belongs to.
		/// </summary>
		/// <param name="conj"></param>
		/// <returns></returns>
		private bool ContainsPrefab(Conjunction conj, IBrainData brainData)
		{
			return conj.Particles.Any(p => p is PrefabMacroParticle && ((PrefabMacroParticle)p).BrainData == brainData);
		}

		/// <summary>
		/// Returns true iff the given implication is a value definition.
		/// </summary>
		/// <param name="impl"></param>
		/// <returns></returns>
		private static bool IsValueDefinition(Implication impl)
		{
			if (impl.Conjunctions.Count() > 1)
			{
				return false;
			}

			IEnumerable<Particle> particles = impl.Conjunctions.First().Particles;
			Func<Particle, bool> isDefinition = p => p.Kind == ParticleKind.Predicate
							 && p.AsPredicate.Predicate == PredicateKind.Equality
							 && (p.AsPredicate.Left is ValueDefinitionMacroParticle != p.AsPredicate.Right is ValueDefinitionMacroParticle);
			// An empty conjunction counts as a value definition, because All returns true on an
			// empty sequence.
			return particles.All(isDefinition);
		}

		/// <summary>
		/// Canonicalizes all particles in the passed axiom
		/// </summary>
		/// <param name="impl"></param>
		private void CanonicalizeImplication(Implication impl)
		{
			// initialize ref count if not already done
			if (impl.Owner == null)
			{
				impl.Owner = formulaController;
			}

			// The literals dictionary is shared across all particles of the axiom, so a name keeps
			// one identity throughout the implication.
			Dictionary<String, LiteralParticle> literals = new Dictionary<String, LiteralParticle>();
			foreach (var particle in impl.Particles)
			{
				CanonicalizeParticle(particle, literals);
			}
		}

		/// <summary>
		/// Works recursively to properly replace all LiteralParticles that have the same name
		/// identically to the first encountered instance of a literal particle of that name
		/// </summary>
		/// <param name="particle"></param>
		private static void CanonicalizeParticle(Particle particle, Dictionary<String, LiteralParticle> literals)
		{
			// Only children are examined, so a top-level particle that is itself a literal is
			// never registered or replaced.
			if (!particle.HasChildren)
			{
				return;
			}

			for (int i = 0; i < particle.Children.Count; i++)
			{
				Particle p = particle.Children[i];

				if (p.Kind != ParticleKind.Literal) // if not literal, continue branching
				{
					CanonicalizeParticle(p, literals);
				}
				else if (literals.ContainsKey(p.AsLiteral.LiteralName))
				{
					// Later literals with a name already seen are replaced by the first instance.
					// This makes the identity-keyed literal map treat them as one variable.
					particle.Replace(p, literals[p.AsLiteral.LiteralName]);
				}
				else
				{
					literals[p.AsLiteral.LiteralName] = p.AsLiteral;
				}
			}
		}
	}
}
