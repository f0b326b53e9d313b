/*
 * Compiles a formula tree into IL through the generator held in CompilerInfo, with the code for a
 * formula ending in one int32 truth value on the evaluation stack. Generate dispatches on the node
 * kind. Connectives and quantifiers recurse into it, terms go through TermGenerator, and deferred
 * actions become Event objects built around enumerators from EnumeratorGenerator. Actions and
 * assignments run inline when their timepoint is the current time. Otherwise they are queued on
 * the runtime event queue or registered on an Event held in a local. The CompilerFrame records
 * bound variables and timepoint owners during emission, so generation order decides what later
 * sub-formulas see.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using SynoTor.Common;
using SynoTor.Common.Data;

namespace SynoTor.Compiler.Generators
{
    public static class FormulaGenerator
    {
        /// <summary>
        /// Entry point for every formula node, and the method the private generators call back into
        /// for sub-formulas. slot is only passed on to connectives and quantifiers, where an
        /// implication uses slot + 1 to defer its right side; the other kinds ignore it. Callers
        /// branch on or compare the truth value the emitted code pushes, with 0 meaning false.
        /// </summary>
        public static void Generate (IFormulaNode formula, CompilerInfo info, CompilerFrame frame, int slot)
        {
            // depending on the type of formula passed, call the appropriate routine for code generation of this formula.

            switch (formula.NodeType) {
                case FormulaNodeType.AtomicActionOccurrence:
                    GenerateAtomicActionOccurrence ((AtomicActionOccurrenceFormulaNode) formula, info, frame);
                    break;

                case FormulaNodeType.DurationalActionOccurrence:
                    GenerateDurationalActionOccurrence ((DurationalActionOccurrenceFormulaNode) formula, info, frame);
                    break;

                case FormulaNodeType.Assignment:
                    GenerateAssignment ((AssignmentFormulaNode) formula, info, frame);
                    break;

                case FormulaNodeType.ArrayAssignment:
                    GenerateArrayAssignment ((ArrayAssignmentFormulaNode) formula, info, frame);
                    break;

                case FormulaNodeType.BinaryConnective:
                    GenerateBinaryConnective ((BinaryConnectiveFormulaNode) formula, info, frame, slot);
                    break;

                case FormulaNodeType.Constraint:
                    GenerateConstraint ((ConstraintFormulaNode) formula, info, frame);
                    break;

                // Contradiction and tautology need no evaluation and push the constant 0 or 1
                // directly.
                case FormulaNodeType.Contradiction:
                    info.Generator.Emit (OpCodes.Ldc_I4_0);
                    break;

                case FormulaNodeType.Quantifier:
                    GenerateQuantifier ((QuantifierFormulaNode) formula, info, frame, slot);
                    break;

                case FormulaNodeType.Tautology:
                    info.Generator.Emit (OpCodes.Ldc_I4_1);
                    break;

                case FormulaNodeType.UnaryConnective:
                    GenerateUnaryConnective ((UnaryConnectiveFormulaNode) formula, info, frame, slot);
                    break;

                // Any other node kind stops compilation with an exception before anything is
                // emitted for it.
                default:
                    throw new InvalidDataException ("Unknown formula type");
            }
        }

        /// <summary>
        /// Chooses one of three forms from the timepoint. A numeric constant is compared with the
        /// current time and the action runs only on a match. A now timepoint runs the action
        /// inline. Any other timepoint wraps the call in an Event for later execution. Each path
        /// ends by pushing 1, so an action occurrence counts as true whether it ran, was skipped or
        /// was queued.
        /// </summary>
        private static void GenerateAtomicActionOccurrence (AtomicActionOccurrenceFormulaNode formula, CompilerInfo info, CompilerFrame frame)
        {
            if (DataInfo.IsNumericConstant(formula.Timepoint)) {
                Label trueLabel = info.Generator.DefineLabel ();

                // if #t == Time goto trueLabel:
                TermGenerator.Generate (formula.Timepoint, info, frame, false, false);
                TermGenerator.GenerateTimepointEquality (DataInfo.TypeOfTerm (formula.Timepoint, frame), info);
                // On a mismatch the call is skipped and control lands on the push of 1, so #t = 5
                // at time 3 still yields true without running the action.
                info.Generator.Emit (OpCodes.Brfalse, trueLabel);

                // generate call to the function, discard its return value if non-void.
                TermGenerator.Generate (formula.Action, info, frame, false, false);
                // The action's return value is popped so only the formula's truth value remains
                // afterwards; void calls leave nothing to pop.
                if (DataInfo.TypeOfTerm(formula.Action, frame) != typeof(void)) {
                    info.Generator.Emit (OpCodes.Pop);
                }

                // trueLabel:
                info.Generator.MarkLabel (trueLabel);
                info.Generator.Emit (OpCodes.Ldc_I4_1);
            } else if (DataInfo.IsTimepointNow(formula.Timepoint, frame)) {
                // timepoint is directly on the stack, generate call to the function with no further event queuing required.
                TermGenerator.Generate (formula.Action, info, frame, false, false);
                if (DataInfo.TypeOfTerm(formula.Action, frame) != typeof(void)) {
                    info.Generator.Emit (OpCodes.Pop);
                }
                info.Generator.Emit (OpCodes.Ldc_I4_1);
            } else {
                // The deferred path casts the action to a function application and its member to a
                // method, so only method calls can be queued here; any other action term fails the
                // cast while compiling.
                FunctionApplicationTermNode action = (FunctionApplicationTermNode) formula.Action;

                // The receiver of the final call is pushed before the Event's constructor
                // arguments. For an unknown timepoint it is the Event local that the frame lists
                // as that timepoint's owner; otherwise it is the EventQueue from the runtime info
                // argument.
                if (DataInfo.IsTimepointUnknown(formula.Timepoint, frame)) {
                    VariableTermNode var = DataInfo.GetUnknownTimepointTerm (formula.Timepoint, frame);
                    info.Generator.Emit (OpCodes.Ldloc, frame.LookupTimepointOwner (var));
                } else {
                    info.Generator.Emit (OpCodes.Ldarg, CompilerInfo.RuntimeInfoArgIndex);
                    info.Generator.Emit (OpCodes.Ldfld, typeof(RuntimeInfo).GetField ("EventQueue"));
                }

                // determine the timepoint for the new event.

                TermGenerator.Generate (formula.Timepoint, info, frame, false, false);
                TermGenerator.GenerateNumericPromotion (DataInfo.TypeOfTerm (formula.Timepoint, frame), typeof(float), info);
                // The promoted timepoint is duplicated to fill both float parameters of
                // Event(float, float, bool, IEnumerator), so start and end are equal, and the 0
                // fills the bool. Example: an int timepoint 2 becomes 2.0f for both.
                info.Generator.Emit (OpCodes.Dup);
                info.Generator.Emit (OpCodes.Ldc_I4_0);
                // Each argument is promoted to the method's parameter type and passed through
                // GenerateBoxing, leaving the values in order for GenerateMethodCallEnumerator to
                // capture into the enumerator that performs the call.
                for (int i = 0; i < action.Args.Length; i++) {
                    TermGenerator.Generate (action.Args [i], info, frame, false, false);
                    TermGenerator.GenerateNumericPromotion (DataInfo.TypeOfTerm (action.Args [i], frame), DataInfo.TypeOfArgument (action.Member, i), info);
                    TermGenerator.GenerateBoxing (DataInfo.TypeOfTerm (action.Args [i], frame), DataInfo.TypeOfArgument (action.Member, i), info);
                }
                EnumeratorGenerator.GenerateMethodCallEnumerator ((MethodInfo) action.Member, info);

                // call the appropriate event enqueuement routine.

                ConstructorInfo ctor = typeof(Event).GetConstructor (new Type[] {typeof(float), typeof(float), typeof(bool), typeof(IEnumerator)});
                // If Event lacks this constructor, compilation stops with an exception instead of
                // emitting a newobj with a null constructor.
                if (ctor != null) {
                    info.Generator.Emit (OpCodes.Newobj, ctor);
                } else {
                    throw new InvalidDataException ("No suitable event constructor");
                }

                // An unknown timepoint registers the new event on the owner Event loaded earlier
                // instead of adding it to the EventQueue; either call takes the receiver and the
                // new Event from the stack.
                if (DataInfo.IsTimepointUnknown(formula.Timepoint, frame)) {
                    info.Generator.Emit (OpCodes.Callvirt, typeof(Event).GetMethod ("RegisterDependentEvent"));
                } else {
                    info.Generator.Emit (OpCodes.Call, typeof(EventQueue).GetMethod ("AddEvent"));
                }

                info.Generator.Emit (OpCodes.Ldc_I4_1);
            }
        }

        /// <summary>
        /// Emits a durational action and always pushes 1. With a constant start time, enqueuement
        /// is guarded by a comparison with the current time, so the event is only created at that
        /// instant. Otherwise it is enqueued unconditionally whenever this code runs.
        /// </summary>
        private static void GenerateDurationalActionOccurrence(DurationalActionOccurrenceFormulaNode formula, CompilerInfo info, CompilerFrame frame)
        {
            if (DataInfo.IsNumericConstant(formula.StartTime)) {
                // if the start time is known, we can simply aggregate the checks with a comparison to the current time, saving calling codegen twice.

                Label startTimeNot = info.Generator.DefineLabel ();
                LocalBuilder start = info.Generator.DeclareLocal (typeof(float));

                TermGenerator.Generate (formula.StartTime, info, frame, false, false);
                TermGenerator.GenerateNumericPromotion (DataInfo.TypeOfTerm (formula.StartTime, frame), typeof(float), info);
                info.Generator.Emit (OpCodes.Dup); // stack is { start, start }
                info.Generator.Emit (OpCodes.Stloc, start); // stack is { start }
                TermGenerator.GenerateTimepointEquality (typeof(float), info); // stack is { bool }
                // When the start differs from now, nothing is enqueued and the jump goes straight
                // to the push of 1. Example: start 4 enqueues at time 4 but not at time 3.
                info.Generator.Emit (OpCodes.Brfalse, startTimeNot); // stack is { }

                // Passing the local makes the enqueuement reload the already promoted start
                // instead of regenerating the term.
                GenerateDurationalActionEnqueuement (formula, info, frame, start);

                info.Generator.MarkLabel (startTimeNot); // stack is { }
                info.Generator.Emit (OpCodes.Ldc_I4_1); // stack is { bool }
            } else {
                // With null, the enqueuement generates and promotes the start term itself.
                GenerateDurationalActionEnqueuement (formula, info, frame, null);
                info.Generator.Emit (OpCodes.Ldc_I4_1); // stack is { bool }
            }
        }

        /// <summary>
        /// Leaves Event(start, end, false, enumerator) on the stack, then adds it to the EventQueue
        /// or registers it on the Event owning an unknown start time. An unknown end time without a
        /// recorded owner gets -1.0f. When the end is unknown, the new Event becomes that
        /// timepoint's owner. Example: two durationals share an unknown end. The first gets -1.0f
        /// and becomes owner; the second finds that owner, generates its end term normally and then
        /// takes ownership itself.
        /// </summary>
        private static void GenerateDurationalActionEnqueuement (DurationalActionOccurrenceFormulaNode formula, CompilerInfo info, CompilerFrame frame, LocalBuilder start)
        {
            FunctionApplicationTermNode action = (FunctionApplicationTermNode) formula.Action;

            // establish which queue to enqueue the event on.

            if (DataInfo.IsTimepointUnknown(formula.StartTime, frame)) {
                VariableTermNode var = DataInfo.GetUnknownTimepointTerm (formula.StartTime, frame);
                // The queue or owner Event is loaded first because it is the receiver of the call
                // emitted at the end.
                info.Generator.Emit (OpCodes.Ldloc, frame.LookupTimepointOwner (var)); // stack is { queue }
            } else {
                info.Generator.Emit (OpCodes.Ldarg, CompilerInfo.RuntimeInfoArgIndex);
                info.Generator.Emit (OpCodes.Ldfld, typeof(RuntimeInfo).GetField ("EventQueue")); // stack is { queue }
            }

            // compute the start timepoint for the event.

            if (start != null) {
                info.Generator.Emit (OpCodes.Ldloc, start); // stack is { queue, start }
            } else {
                TermGenerator.Generate (formula.StartTime, info, frame, false, false); // stack is { queue, start }
                TermGenerator.GenerateNumericPromotion (DataInfo.TypeOfTerm (formula.StartTime, frame), typeof(float), info);
            }

            // compute the end timepoint for the event.

            if (DataInfo.IsTimepointUnknown(formula.EndTime, frame) && frame.LookupTimepointOwner(DataInfo.GetUnknownTimepointTerm(formula.EndTime, frame)) == null) {
                // we must handle the case where durationals are allowed to have their end time as an unknown term that is not owned by a constraint.

                info.Generator.Emit (OpCodes.Ldc_R4, -1.0f); // stack is { queue, start, end }
            } else {
                // A known end time, or an unknown one that already has an owner, is generated and
                // promoted to float like the start.
                TermGenerator.Generate (formula.EndTime, info, frame, false, false); // stack is { queue, start, end }
                TermGenerator.GenerateNumericPromotion (DataInfo.TypeOfTerm (formula.EndTime, frame), typeof(float), info);
            }

            // The Event's bool argument is 0 (false) on every path in this file.
            info.Generator.Emit (OpCodes.Ldc_I4_0); // stack is { queue, start, end, flag }

            // generate the enumerator for the durational
            if (action.Member.MemberType == MemberTypes.Method && ((MethodInfo) action.Member).ReturnType == typeof(IEnumerator)) {
                // A method that already returns IEnumerator is simply called, and its result is
                // passed to the Event as is. Other methods get their promoted, boxed arguments
                // captured by GenerateMethodCallEnumerator.
                TermGenerator.Generate (formula.Action, info, frame, false, false);
            } else if (action.Member.MemberType == MemberTypes.Method) {
                for (int i = 0; i < action.Args.Length; i++) {
                    TermGenerator.Generate (action.Args [i], info, frame, false, false);
                    TermGenerator.GenerateNumericPromotion (DataInfo.TypeOfTerm (action.Args [i], frame), DataInfo.TypeOfArgument (action.Member, i), info);
                    TermGenerator.GenerateBoxing (DataInfo.TypeOfTerm (action.Args [i], frame), DataInfo.TypeOfArgument (action.Member, i), info);
                }

                EnumeratorGenerator.GenerateMethodCallEnumerator ((MethodInfo) action.Member, info);
            } else {
                // Fields and properties cannot be durational actions, so compilation stops here.
                throw new InvalidDataException ("Durational action must be method call");
            }

            // call the appropriate event enqueuement routine.

            ConstructorInfo ctor = typeof(Event).GetConstructor (new Type[] {typeof(float), typeof(float), typeof(bool), typeof(IEnumerator)});
            if (ctor != null) {
                info.Generator.Emit (OpCodes.Newobj, ctor);
            } else {
                throw new InvalidDataException ("No suitable event constructor");
            }

            // The Event is duplicated: one copy stays for the enqueue call and the other is stored
            // in a fresh local. Recording that local as the end timepoint's owner is what
            // LookupTimepointOwner returns for formulas generated after this one, since this
            // happens at compile time.
            if (DataInfo.IsTimepointUnknown(formula.EndTime, frame)) {
                VariableTermNode term = DataInfo.GetUnknownTimepointTerm (formula.EndTime, frame);
                LocalBuilder evtVar = info.Generator.DeclareLocal (typeof(Event));
                info.Generator.Emit (OpCodes.Dup);
                info.Generator.Emit (OpCodes.Stloc, evtVar);
                frame.SetTimepointOwner (term, evtVar);
            }

            // The start timepoint, not the end, decides between dependent registration and the
            // queue.
            if (DataInfo.IsTimepointUnknown(formula.StartTime, frame)) {
                info.Generator.Emit (OpCodes.Callvirt, typeof(Event).GetMethod ("RegisterDependentEvent"));
            } else {
                info.Generator.Emit (OpCodes.Call, typeof(EventQueue).GetMethod ("AddEvent"));
            }
        }

        /// <summary>
        /// Assigns to a field or property with the same three timepoint cases as action
        /// occurrences. A constant timepoint is guarded by equality with the current time, now is
        /// performed inline, and anything else is deferred as an Event whose enumerator performs
        /// the store. Every path pushes 1.
        /// </summary>
        private static void GenerateAssignment (AssignmentFormulaNode formula, CompilerInfo info, CompilerFrame frame)
        {
            if (DataInfo.IsNumericConstant(formula.Timepoint)) {
                Label trueLabel = info.Generator.DefineLabel ();

                // if #t == Time goto trueLabel:
                TermGenerator.Generate (formula.Timepoint, info, frame, false, false);
                TermGenerator.GenerateTimepointEquality (DataInfo.TypeOfTerm (formula.Timepoint, frame), info);
                info.Generator.Emit (OpCodes.Brfalse, trueLabel);

                // generate the assignment, return true irrespective.
                GeneratePerformAssignment (formula, info, frame);

                // trueLabel:
                info.Generator.MarkLabel (trueLabel);
                info.Generator.Emit (OpCodes.Ldc_I4_1);
            } else if (DataInfo.IsTimepointNow(formula.Timepoint, frame)) {
                // timepoint is directly on the stack, generate the assignment inline with no further event queuing required.
                GeneratePerformAssignment (formula, info, frame);
                info.Generator.Emit (OpCodes.Ldc_I4_1);
            } else {
                // The receiver for the later enqueue call is loaded first, chosen the same way as
                // for action occurrences.
                if (DataInfo.IsTimepointUnknown(formula.Timepoint, frame)) {
                    VariableTermNode var = DataInfo.GetUnknownTimepointTerm (formula.Timepoint, frame);
                    info.Generator.Emit (OpCodes.Ldloc, frame.LookupTimepointOwner (var));
                } else {
                    info.Generator.Emit (OpCodes.Ldarg, CompilerInfo.RuntimeInfoArgIndex);
                    info.Generator.Emit (OpCodes.Ldfld, typeof(RuntimeInfo).GetField ("EventQueue"));
                }

                TermGenerator.Generate (formula.Timepoint, info, frame, false, false);
                TermGenerator.GenerateNumericPromotion (DataInfo.TypeOfTerm (formula.Timepoint, frame), typeof(float), info);
                // As with action occurrences, the duplicated timepoint fills both float parameters
                // of the Event and 0 fills its bool.
                info.Generator.Emit (OpCodes.Dup);
                info.Generator.Emit (OpCodes.Ldc_I4_0);
                
                // The optional first argument is pushed before the value, so the enumerator
                // receives it ahead of the value; with no arguments only the value is captured.
                if (formula.Args.Length > 0) {
                    TermGenerator.Generate (formula.Args[0], info, frame, true, false);
                }

                TermGenerator.Generate (formula.Value, info, frame, false, false);
                // The value is converted to the member's type before GenerateAssignmentEnumerator
                // captures it, so the deferred store uses the same promotion as an immediate one.
                TermGenerator.GenerateNumericPromotion (DataInfo.TypeOfTerm (formula.Value, frame), DataInfo.AssignmentTargetType (formula.Target), info);
                TermGenerator.GenerateBoxing (DataInfo.TypeOfTerm (formula.Value, frame), DataInfo.AssignmentTargetType (formula.Target), info);
                EnumeratorGenerator.GenerateAssignmentEnumerator (formula.Target, info);

                ConstructorInfo ctor = typeof(Event).GetConstructor (new Type[] {typeof(float), typeof(float), typeof(bool), typeof(IEnumerator)});
                if (ctor != null) {
                    info.Generator.Emit (OpCodes.Newobj, ctor);
                } else {
                    throw new InvalidDataException ("No suitable event constructor");
                }

                if (DataInfo.IsTimepointUnknown(formula.Timepoint, frame)) {
                    info.Generator.Emit (OpCodes.Callvirt, typeof(Event).GetMethod ("RegisterDependentEvent"));
                } else {
                    info.Generator.Emit (OpCodes.Call, typeof(EventQueue).GetMethod ("AddEvent"));
                }

                info.Generator.Emit (OpCodes.Ldc_I4_1);
            }
        }

        /// <summary>
        /// Uses the same three-way timepoint handling as GenerateAssignment, but stores into an
        /// array element. The deferred form pushes array, index and value, with the value promoted
        /// to the element type, for GenerateArrayAssignmentEnumerator.
        /// </summary>
        private static void GenerateArrayAssignment (ArrayAssignmentFormulaNode formula, CompilerInfo info, CompilerFrame frame)
        {
            if (DataInfo.IsNumericConstant(formula.Timepoint)) {
                Label trueLabel = info.Generator.DefineLabel ();

                // if #t == Time goto trueLabel:
                TermGenerator.Generate (formula.Timepoint, info, frame, false, false);
                TermGenerator.GenerateTimepointEquality (DataInfo.TypeOfTerm (formula.Timepoint, frame), info);
                info.Generator.Emit (OpCodes.Brfalse, trueLabel);

                // generate the assignment, return true irrespective.
                GeneratePerformArrayAssignment (formula, info, frame);

                // trueLabel:
                info.Generator.MarkLabel (trueLabel);
                info.Generator.Emit (OpCodes.Ldc_I4_1);
            } else if (DataInfo.IsTimepointNow(formula.Timepoint, frame)) {
                // timepoint is directly on the stack, generate the assignment inline with no further event queuing required.
                GeneratePerformArrayAssignment (formula, info, frame);
                info.Generator.Emit (OpCodes.Ldc_I4_1);
            } else {
                if (DataInfo.IsTimepointUnknown(formula.Timepoint, frame)) {
                    VariableTermNode var = DataInfo.GetUnknownTimepointTerm (formula.Timepoint, frame);
                    info.Generator.Emit (OpCodes.Ldloc, frame.LookupTimepointOwner (var));
                } else {
                    info.Generator.Emit (OpCodes.Ldarg, CompilerInfo.RuntimeInfoArgIndex);
                    info.Generator.Emit (OpCodes.Ldfld, typeof(RuntimeInfo).GetField ("EventQueue"));
                }

                TermGenerator.Generate (formula.Timepoint, info, frame, false, false);
                TermGenerator.GenerateNumericPromotion (DataInfo.TypeOfTerm (formula.Timepoint, frame), typeof(float), info);
                info.Generator.Emit (OpCodes.Dup);
                info.Generator.Emit (OpCodes.Ldc_I4_0);
                TermGenerator.Generate (formula.Target, info, frame, false, false);
                TermGenerator.Generate (formula.Index, info, frame, false, false);
                TermGenerator.Generate (formula.Value, info, frame, false, false);
                // GetElementType yields the array term's element type, such as float for float[],
                // which the value is converted to.
                TermGenerator.GenerateNumericPromotion (DataInfo.TypeOfTerm (formula.Value, frame), DataInfo.TypeOfTerm (formula.Target, frame).GetElementType (), info);
                TermGenerator.GenerateBoxing (DataInfo.TypeOfTerm (formula.Value, frame), DataInfo.TypeOfTerm (formula.Target, frame).GetElementType (), info);
                EnumeratorGenerator.GenerateArrayAssignmentEnumerator (DataInfo.TypeOfTerm(formula.Target, frame), info);

                ConstructorInfo ctor = typeof(Event).GetConstructor (new Type[] {typeof(float), typeof(float), typeof(bool), typeof(IEnumerator)});
                if (ctor != null) {
                    info.Generator.Emit (OpCodes.Newobj, ctor);
                } else {
                    throw new InvalidDataException ("No suitable event constructor");
                }

                if (DataInfo.IsTimepointUnknown(formula.Timepoint, frame)) {
                    info.Generator.Emit (OpCodes.Callvirt, typeof(Event).GetMethod ("RegisterDependentEvent"));
                } else {
                    info.Generator.Emit (OpCodes.Call, typeof(EventQueue).GetMethod ("AddEvent"));
                }

                info.Generator.Emit (OpCodes.Ldc_I4_1);
            }
        }

        /// <summary>
        /// Emits the immediate store: an optional receiver from Args[0], then the value promoted
        /// and boxed to the member's type, then the field store or setter call. The store consumes
        /// what was pushed, and the caller adds the truth value afterwards.
        /// </summary>
        private static void GeneratePerformAssignment (AssignmentFormulaNode formula, CompilerInfo info, CompilerFrame frame)
        {
            if (formula.Args.Length > 0)
                TermGenerator.Generate (formula.Args [0], info, frame, true, false);

            // determine which types we are dealing with.

            Type target = DataInfo.AssignmentTargetType(formula.Target);
            Type value = DataInfo.TypeOfTerm (formula.Value, frame);

            // target and value are on the stack, promote if we need to.

            TermGenerator.Generate (formula.Value, info, frame, false, false);
            TermGenerator.GenerateNumericPromotion (value, target, info);
            TermGenerator.GenerateBoxing (value, target, info);

            // generate the actual assignment code based on the member type.

            switch (formula.Target.MemberType) {
                case MemberTypes.Field:
                    {
                        FieldInfo field = (FieldInfo) formula.Target;
                        // Static fields take only the value; instance fields also need the
                        // receiver pushed from Args[0] beneath it.
                        info.Generator.Emit ((field.IsStatic) ? OpCodes.Stsfld : OpCodes.Stfld, field);
                        break;
                    }

                case MemberTypes.Property:
                    {
                        PropertyInfo prop = (PropertyInfo) formula.Target;
                        // A virtual setter is called with callvirt so overrides are honoured;
                        // non-virtual setters use call.
                        info.Generator.Emit ((prop.GetSetMethod ().IsVirtual) ? OpCodes.Callvirt : OpCodes.Call, prop.GetSetMethod ());
                        break;
                    }

                default:
                    throw new InvalidDataException ("Unknown member type in assignment");
            }
        }

        /// <summary>
        /// Pushes array, index and value in the order stelem needs, then converts the value on top
        /// of the stack to the element type before the store.
        /// </summary>
        private static void GeneratePerformArrayAssignment (ArrayAssignmentFormulaNode formula, CompilerInfo info, CompilerFrame frame)
        {
            TermGenerator.Generate (formula.Target, info, frame, false, false);
            TermGenerator.Generate (formula.Index, info, frame, false, false);
            TermGenerator.Generate (formula.Value, info, frame, false, false);

            // determine which types we are dealing with.

            Type target = DataInfo.TypeOfTerm (formula.Target, frame).GetElementType();
            Type value = DataInfo.TypeOfTerm (formula.Value, frame);

            // target and value are on the stack, promote if we need to.
            
            TermGenerator.GenerateNumericPromotion (value, target, info);
            TermGenerator.GenerateBoxing (value, target, info);

            // generate the actual assignment code.

            info.Generator.Emit (OpCodes.Stelem, target);
        }

        /// <summary>
        /// Conjunction and disjunction short-circuit, so the right side's code, including any
        /// actions or assignments in it, only runs when the left side does not decide the result.
        /// Equivalence always runs both sides. Implication defers its right side to the next slot.
        /// </summary>
        private static void GenerateBinaryConnective (BinaryConnectiveFormulaNode formula, CompilerInfo info, CompilerFrame frame, int slot)
        {
            Label shortCircuit = info.Generator.DefineLabel ();
            Label end = info.Generator.DefineLabel ();

            switch (formula.Connective) {
                case BinaryConnectiveKind.Conjunction:
                    // lhs && rhs
                    Generate (formula.Left, info, frame, slot);
                    // Example: a left value of 0 jumps past the right side and pushes 0 at
                    // shortCircuit; a left value of 1 lets the right side's value become the
                    // result.
                    info.Generator.Emit (OpCodes.Brfalse, shortCircuit);
                    Generate (formula.Right, info, frame, slot);
                    info.Generator.Emit (OpCodes.Br, end);

                    info.Generator.MarkLabel (shortCircuit);
                    info.Generator.Emit (OpCodes.Ldc_I4_0);
                    info.Generator.MarkLabel (end);
                    break;

                case BinaryConnectiveKind.Disjunction:
                    // lhs || rhs
                    Generate (formula.Left, info, frame, slot);
                    // Mirrors conjunction: a nonzero left value jumps to push 1 without running
                    // the right side.
                    info.Generator.Emit (OpCodes.Brtrue, shortCircuit);
                    Generate (formula.Right, info, frame, slot);
                    info.Generator.Emit (OpCodes.Br, end);

                    info.Generator.MarkLabel (shortCircuit);
                    info.Generator.Emit (OpCodes.Ldc_I4_1);
                    info.Generator.MarkLabel (end);
                    break;

                case BinaryConnectiveKind.Implication:
                    {
                        // lhs; rhs

                        // rhsSwitch = gl(lhs);
                        LocalBuilder rhsSwitch = info.Generator.DeclareLocal (typeof(bool));
                        // The left side runs now, and its truth value is saved in a bool local
                        // that the deferred code reads later.
                        Generate (formula.Left, info, frame, slot);
                        info.Generator.Emit (OpCodes.Stloc, rhsSwitch);

                        // In the current slot the implication always yields true; the actual check
                        // is the code scheduled for slot + 1.
                        info.Generator.Emit (OpCodes.Ldc_I4_1);
                        // The delegate captures rhsSwitch, formula and frame and is handed to the
                        // frontend for slot + 1, so the right side is generated there and its own
                        // nested implications move on to slot + 2. Example: a false left side
                        // stores 0, so the deferred code pushes 1 without evaluating the right
                        // side.
                        info.Frontend.ScheduleInSlot (slot + 1, new FormulaScheduleDelegate (delegate {
                            Label start = info.Generator.DefineLabel ();
                            Label end2 = info.Generator.DefineLabel ();

                            // gl(rhs) if rhsSwitch, else return true
                            info.Generator.Emit (OpCodes.Ldloc, rhsSwitch);
                            info.Generator.Emit (OpCodes.Brfalse, start);
                            Generate (formula.Right, info, frame, slot + 1);
                            info.Generator.Emit (OpCodes.Br, end2);

                            info.Generator.MarkLabel (start);
                            info.Generator.Emit (OpCodes.Ldc_I4_1);
                            info.Generator.MarkLabel (end2);
                        }));
                    }
                    break; 

                case BinaryConnectiveKind.Equivalence:
                    // lhs <=> rhs is equivalent to (lhs && rhs) || (!lhs && !rhs), but we can 
                    // speed things up by first generating and evalling the binary term

                    Generate (formula.Left, info, frame, slot);
                    Generate (formula.Right, info, frame, slot); 
                    // ceq compares the two truth values as integers, so 1 and 1 give 1 while 1 and
                    // 0 give 0; this matches logical equivalence when both sides push 0 or 1.
                    info.Generator.Emit (OpCodes.Ceq);
                    break;

                default:
                    throw new InvalidDataException ("Unknown binary connective");
            }
        }

        /// <summary>
        /// Picks the cheapest form of a constraint. An equality between a now timepoint and another
        /// term becomes a comparison of that term with the current time. An unbound local on either
        /// side is bound by assignment, trying the left side as the variable first. Everything else
        /// goes to GenerateBasicConstraint.
        /// </summary>
        private static void GenerateConstraint (ConstraintFormulaNode formula, CompilerInfo info, CompilerFrame frame)
        {
            // if we're constraining a now-var to a non-now term, we can codegen it through a cheap equality comparison
            if (DataInfo.IsTimepointNow(formula.Left, frame) && !DataInfo.IsTimepointNow(formula.Right, frame) && formula.Constraint == ConstraintKind.Equality) {
                TermGenerator.Generate (formula.Right, info, frame, false, false);
                TermGenerator.GenerateTimepointEquality (DataInfo.TypeOfTerm (formula.Right, frame), info);
            } else if (DataInfo.IsTimepointNow(formula.Right, frame) && !DataInfo.IsTimepointNow(formula.Left, frame) && formula.Constraint == ConstraintKind.Equality) {
                TermGenerator.Generate (formula.Left, info, frame, false, false);
                TermGenerator.GenerateTimepointEquality (DataInfo.TypeOfTerm (formula.Left, frame), info);
            } else if (GenerateLocalAssignment (formula.Left, formula.Right, info, frame)) {
                return;
            } else if (GenerateLocalAssignment (formula.Right, formula.Left, info, frame)) {
                return;
            } else {
                TermGenerator.GenerateBasicConstraint (formula.Constraint, formula.Left, formula.Right, info, frame);
            }
        }

        /// <summary>
        /// Returns true after emitting a store of value into the variable's local and a push of 1,
        /// but only for an MSILType variable not yet recorded as bound. In every other case it
        /// returns false and emits nothing.
        /// </summary>
        private static bool GenerateLocalAssignment (ITermNode variable, ITermNode value, CompilerInfo info, CompilerFrame frame)
        {
            if (variable.NodeType == TermNodeType.Variable) {
                // if it is a local variable and it hasn't been bound, we can bind it here.

                VariableTermNode var = (VariableTermNode) variable;
                if (frame.LookupInfo (var).Kind == VariableTypeKind.MSILType && !frame.LookupIsBound (var)) {
                    Type type = DataInfo.TypeOfTerm (variable, frame);
                    Type exprType = DataInfo.TypeOfTerm (value, frame);
                    // The bound flag is set at compile time before the value is emitted, so any
                    // constraint generated afterwards treats the variable as bound.
                    frame.SetIsBound (var);

                    TermGenerator.Generate (value, info, frame, false, false);  // stack is {value}
                    // A value type stored into a reference-typed local is boxed; no numeric
                    // promotion is applied here.
                    if (type.IsValueType == false && exprType.IsValueType == true)
                        info.Generator.Emit (OpCodes.Box, exprType);  // stack is {value}
                    info.Generator.Emit (OpCodes.Stloc, frame.LookupLocalBuilder (var));
                    info.Generator.Emit (OpCodes.Ldc_I4_1);  // stack is { true }
                    return true;
                }
            }

            return false;
        }

        private static void GenerateUnaryConnective (UnaryConnectiveFormulaNode formula, CompilerInfo info, CompilerFrame frame, int slot)
        {
            switch (formula.Connective) {
                case UnaryConnectiveKind.Negation:
                    // !lhs
                    Generate (formula.Formula, info, frame, slot);
                    // Comparing the inner truth value with 0 inverts it: 0 becomes 1 and any
                    // nonzero value becomes 0.
                    info.Generator.Emit (OpCodes.Ldc_I4_0);
                    info.Generator.Emit (OpCodes.Ceq);
                    break;

                default:
                    throw new InvalidDataException ("Unknown unary connective");
            }
        }

        /// <summary>
        /// Emits a quantifier as nested enumeration loops in a new CompilerFrame built on frame.
        /// Leaving the loops normally pushes the default, 1 for universal and 0 otherwise. An early
        /// exit jumps to end and pushes the opposite. Example: a universal over an empty set never
        /// runs the body and yields 1, and one element making the body 0 yields 0.
        /// </summary>
        private static void GenerateQuantifier (QuantifierFormulaNode formula, CompilerInfo info, CompilerFrame frame, int slot)
        {
            // With no variables the result is a constant: true for Universal and false otherwise.
            if (formula.Variables.Length == 0) {
                info.Generator.Emit ((formula.Quantifier == QuantifierKind.Universal) ? OpCodes.Ldc_I4_1 : OpCodes.Ldc_I4_0);
            } else {
                CompilerFrame newFrame = new CompilerFrame (formula.Variables, frame, formula.Quantifier == QuantifierKind.Universal, info.Generator);

                Label end = info.Generator.DefineLabel ();
                GenerateQuantifierFrom (formula, info, newFrame, 0, end, slot);

                Label done = info.Generator.DefineLabel ();
                info.Generator.Emit ((formula.Quantifier == QuantifierKind.Universal) ? OpCodes.Ldc_I4_1 : OpCodes.Ldc_I4_0);
                // The branch over end stops the default value from being followed by the opposite
                // one, so both paths meet at done with a single value on the stack.
                info.Generator.Emit (OpCodes.Br, done);

                info.Generator.MarkLabel (end);
                info.Generator.Emit ((formula.Quantifier == QuantifierKind.Universal) ? OpCodes.Ldc_I4_0 : OpCodes.Ldc_I4_1);

                info.Generator.MarkLabel (done);
            }
        }

        /// <summary>
        /// Emits one enumeration loop per set-bound variable, starting at index start, with the
        /// body innermost. Universal leaves on a false body and other quantifiers leave on a true one.
        /// </summary>
        private static void GenerateQuantifierFrom (QuantifierFormulaNode formula, CompilerInfo info, CompilerFrame frame, int start, Label abortLabel, int slot)
        {
            // Base case: every variable index has been passed, so the body is emitted inside all
            // opened loops and its truth value decides whether to abort.
            if (start == formula.Variables.Length) {
                Generate (formula.Formula, info, frame, slot);
                // Inside an enumeration loop the jump leaves its try block, so it must be a leave
                // for the loop's finally to run.
                if (Array.Exists (frame.Variables, v => v.Kind != VariableTypeKind.Timepoint && v.Set != null)) {
                    Label stay = info.Generator.DefineLabel ();
                    // For a universal quantifier a true body branches past the leave and the loop
                    // continues; for the others a false body does. The branch has already consumed
                    // the body's value, so the leave has nothing left to discard.
                    info.Generator.Emit ((formula.Quantifier == QuantifierKind.Universal) ? OpCodes.Brtrue : OpCodes.Brfalse, stay);
                    info.Generator.Emit (OpCodes.Leave, abortLabel);
                    info.Generator.MarkLabel (stay);
                } else {
                    // With no loops opened there is no try block, so a plain conditional branch to
                    // abortLabel is enough.
                    info.Generator.Emit ((formula.Quantifier == QuantifierKind.Universal) ? OpCodes.Brfalse : OpCodes.Brtrue, abortLabel);
                }
            } else {
                VariableInfo variable = frame.Variables [start];
                // Timepoint variables and variables without a set are not enumerated; they stay
                // unbound here and the recursion moves on to the next index.
                if (variable.Kind == VariableTypeKind.Timepoint || variable.Set == null) {
                    GenerateQuantifierFrom (formula, info, frame, start + 1, abortLabel, slot);
                    return;
                }

                Type type = formula.Variables [start].RepresentedType;
                LocalBuilder iter = info.Generator.DeclareLocal (typeof(IEnumerator<>).MakeGenericType (type));

                Label iterStart = info.Generator.DefineLabel ();
                Label iterEnd = info.Generator.DefineLabel ();

                Label end = info.Generator.DefineLabel ();

                // The set's position in the compiled problem is emitted as a constant index into
                // RuntimeInfo.Sets, so both arrays must list the sets in the same order; IndexOf
                // gives -1 for a set missing from Problem.Sets.
                int setPosition = Array.IndexOf (info.Problem.Sets, formula.Variables [start].Set);
                info.Generator.Emit (OpCodes.Ldarg, CompilerInfo.RuntimeInfoArgIndex);
                info.Generator.Emit (OpCodes.Ldfld, typeof(RuntimeInfo).GetField ("Environment"));
                info.Generator.Emit (OpCodes.Ldarg, CompilerInfo.RuntimeInfoArgIndex);
                info.Generator.Emit (OpCodes.Ldfld, typeof(RuntimeInfo).GetField ("Sets"));
                info.Generator.Emit (OpCodes.Ldc_I4, setPosition);
                info.Generator.Emit (OpCodes.Ldelem, typeof(Set));
                info.Generator.Emit (OpCodes.Callvirt, typeof(IEnvironment).GetMethod ("ObjectsInSet").MakeGenericMethod (type));
                info.Generator.Emit (OpCodes.Callvirt, typeof(IEnumerable<>).MakeGenericType (type).GetMethod ("GetEnumerator"));
                info.Generator.Emit (OpCodes.Stloc, iter);
                // The enumerator is stored before the try block opens, since the CLI requires an
                // empty evaluation stack when entering a try block.
                info.Generator.BeginExceptionBlock ();

                // Jumping to iterEnd first makes MoveNext run before the first Current, so an
                // empty set runs the body zero times and falls out of the loop.
                info.Generator.Emit (OpCodes.Br, iterEnd);
                info.Generator.MarkLabel (iterStart);
                info.Generator.Emit (OpCodes.Ldloc, iter);
                info.Generator.Emit (OpCodes.Callvirt, typeof(IEnumerator<>).MakeGenericType (type).GetProperty ("Current").GetGetMethod ());
                // Current goes into the variable's local, and the frame marks it bound at compile
                // time, so constraints in the body compare against it instead of binding it.
                info.Generator.Emit (OpCodes.Stloc, frame.LocalVariables [start]);
                frame.IsBound [start] = true;

                // Recursing inside the loop nests the next variable's loop, so the body runs once
                // per combination. Example: x over {a, b} and y over {c} runs it for (a, c) and
                // then (b, c).
                GenerateQuantifierFrom (formula, info, frame, start + 1, abortLabel, slot);

                info.Generator.MarkLabel (iterEnd);
                info.Generator.Emit (OpCodes.Ldloc, iter);
                info.Generator.Emit (OpCodes.Callvirt, typeof(IEnumerator).GetMethod ("MoveNext"));
                info.Generator.Emit (OpCodes.Brtrue, iterStart);

                // The finally disposes the enumerator both on normal exit and on a leave to
                // abortLabel, and skips Dispose when GetEnumerator returned null.
                info.Generator.BeginFinallyBlock ();
                info.Generator.Emit (OpCodes.Ldloc, iter);
                info.Generator.Emit (OpCodes.Brfalse, end);
                info.Generator.Emit (OpCodes.Ldloc, iter);
                info.Generator.Emit (OpCodes.Callvirt, typeof(IDisposable).GetMethod ("Dispose"));

                info.Generator.MarkLabel (end);
                info.Generator.EndExceptionBlock ();
            }
        }
    }
}
