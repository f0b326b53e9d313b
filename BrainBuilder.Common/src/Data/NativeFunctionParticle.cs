/*
 * A call to a reflected member (a field, property, method or constructor) whose argument particles
 * are its children. Its native type follows the member: the field or property type, the method's
 * return type, or the reflected type for a constructor. The helper methods read more reflection
 * data: a display name, whether an instance is needed, whether the method is generic, and the
 * parameters. Replace writes replacements straight into the Arguments array.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace BrainBuilder.Common.Data
{
    public class NativeFunctionParticle : Particle
    {
        public readonly MemberInfo Member;
        /// <summary>
        /// The reference is readonly but the items are not, and Children returns this same array,
        /// so an edit through either one shows in both.
        /// </summary>
        public readonly Particle[] Arguments;

        public NativeFunctionParticle(MemberInfo member, Particle[] arguments)
        {
            Member = member;
            Arguments = arguments;

            OnPostInitialization();
        }

        public override ParticleKind Kind
        {
            get { return ParticleKind.NativeFunction; }
        }

        public override Type NativeType
        {
            get
            {
                switch (Member.MemberType)
                {
                    case MemberTypes.Field:
                        return ((FieldInfo) Member).FieldType;
                    case MemberTypes.Property:
                        return ((PropertyInfo) Member).PropertyType;
                    case MemberTypes.Method:
                        return ((MethodInfo) Member).ReturnType;
                    case MemberTypes.Constructor:
                        // A constructor produces an instance of the type it was reflected from.
                        return Member.ReflectedType;
                    default:
                        // Any other member kind, such as an event, has no type here and throws.
                        throw new ArgumentException("Unknown application type");
                }
            }
        }

        public override bool HasChildren
        {
            get { return true; }
        }

        public override IList<Particle> Children
        {
            // Returns the array itself, not a copy as the other particles do.
            get { return Arguments; }
        }

        public override T Accept<T>(IParticleVisitor<T> visitor)
        {
            return visitor.Visit(this);
        }

        public override void Replace(Func<Particle, bool> old, Func<Particle, Particle> replacement)
        {
            for (var i = 0; i < Arguments.Length; i++)
            {
                if (old(Arguments[i]))
                {
                    // Replaces the argument in place; the new argument is not searched further.
                    Arguments[i] = replacement(Arguments[i]);
                    OnModified(this);
                } else
                {
                    Arguments[i].Replace(old, replacement);
                }
            }

            // Called once after every argument is handled; with no arguments it is the only step.
            PostReplace();
        }

        protected override bool OwnStructureEquals(Particle other)
        {
            // Only the member is compared, so calls to the same member with different arguments
            // match at this level.
            return Member == other.AsNativeFunction.Member;
        }

        protected override int GetOwnStructureHashCode()
        {
            // A null member hashes to 0; any other member gives 397 times its own hash.
            return Member != null ? 397 * Member.GetHashCode() : 0;
        }

        public string MemberDisplayName()
        {
            if (Member.MemberType == MemberTypes.Constructor)
            {
                // For a constructor of a class named Point this gives "new Point".
                return "new " + Member.ReflectedType.Name;
            }

            return Member.Name;
        }

        public bool HasDispatchArgument()
        {
            switch (Member.MemberType)
            {
                case MemberTypes.Field:
                    // An instance field needs an object to read from; a static field does not.
                    return !((FieldInfo)Member).IsStatic;
                case MemberTypes.Property:
                    // Whether a property is static is judged by its public getter, so the property
                    // must have one.
                    return !((PropertyInfo)Member).GetGetMethod().IsStatic;
                case MemberTypes.Method:
                    return !((MethodInfo)Member).IsStatic;
                case MemberTypes.Constructor:
                    // Constructors create their object, so they never take one as an argument.
                    return false;
                default:
                    // Any other member kind is treated as needing an instance.
                    return true;
            }
        }

        public bool IsGenericMethod()
        {
            // True only for methods that have their own type parameters; a non-generic method in a
            // generic class gives false.
            return Member.MemberType == MemberTypes.Method && ((MethodInfo) Member).IsGenericMethod;
        }

        public IList<ParameterInfo> MethodParameters()
        {
            switch (Member.MemberType)
            {
                case MemberTypes.Method:
                    return ((MethodInfo) Member).GetParameters();
                case MemberTypes.Constructor:
                    return ((ConstructorInfo) Member).GetParameters();
                case MemberTypes.Property:
                    // For a property these are the getter's parameters, which are empty unless it
                    // is an indexer.
                    return ((PropertyInfo) Member).GetGetMethod().GetParameters();
                default:
                    // Fields and other members get an empty array, never null.
                    return new ParameterInfo[] {};
            }
        }
    }
}
