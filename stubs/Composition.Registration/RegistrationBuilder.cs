// Stand-in for System.ComponentModel.Composition.Registration (absent from Mono, and NuGet serves no
// net48 build; Mono's CustomReflectionContext is not implemented either). RegistrationBuilder is a
// ReflectionContext: seen through it, every concrete type derived from a registered type carries the
// MEF attributes its rule asks for (Export, the importing constructor, the creation policy), unless
// the type declares that kind of attribute itself.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace System.ComponentModel.Composition.Registration
{
    public class RegistrationBuilder : ReflectionContext
    {
        private readonly List<PartBuilder> rules = new List<PartBuilder>();

        public PartBuilder ForType<T>()
        {
            var rule = new PartBuilder(type => type == typeof(T));
            rules.Add(rule);
            return rule;
        }

        public PartBuilder ForTypesDerivedFrom<T>()
        {
            var rule = new PartBuilder(type => type != typeof(T) && typeof(T).IsAssignableFrom(type));
            rules.Add(rule);
            return rule;
        }

        /// <summary>
        /// This stub returns the assembly itself, so types read from it show no added attributes.
        /// The library's RegistrationBuilder returns a mapped assembly whose types carry them. Here
        /// only a type passed to MapType is projected.
        /// </summary>
        public override Assembly MapAssembly(Assembly assembly) => assembly;

        public override TypeInfo MapType(TypeInfo type)
        {
            var applying = rules.Where(rule => rule.Applies(type)).ToList();
            return applying.Count == 0 ? type : new ProjectedType(type, applying);
        }
    }

    public class PartBuilder
    {
        private readonly Predicate<Type> filter;
        private readonly List<Type> exports = new List<Type>();
        private Func<ConstructorInfo[], ConstructorInfo> constructorSelector;
        private CreationPolicy? creationPolicy;

        internal PartBuilder(Predicate<Type> filter)
        {
            this.filter = filter;
        }

        public PartBuilder Export<T>()
        {
            exports.Add(typeof(T));
            return this;
        }

        public PartBuilder SelectConstructor(Func<ConstructorInfo[], ConstructorInfo> selector)
        {
            constructorSelector = selector;
            return this;
        }

        public PartBuilder SetCreationPolicy(CreationPolicy policy)
        {
            creationPolicy = policy;
            return this;
        }

        internal bool Applies(Type type) => type.IsClass && !type.IsAbstract && filter(type);

        internal IEnumerable<Attribute> TypeAttributes(object[] declared)
        {
            if (!declared.OfType<ExportAttribute>().Any())
            {
                foreach (var export in exports)
                {
                    yield return new ExportAttribute(export);
                }
            }
            if (creationPolicy.HasValue && !declared.OfType<PartCreationPolicyAttribute>().Any())
            {
                yield return new PartCreationPolicyAttribute(creationPolicy.Value);
            }
        }

        /// <summary>
        /// The selector picks among the public constructors, unless the type marks one itself.
        /// </summary>
        internal ConstructorInfo ImportingConstructor(Type type)
        {
            var constructors = type.GetConstructors();
            if (constructorSelector == null || constructors.Any(c => c.IsDefined(typeof(ImportingConstructorAttribute), false)))
            {
                return null;
            }
            return constructorSelector(constructors);
        }
    }

    /// <summary>The type as the rules show it: its own attributes plus the added ones.</summary>
    internal class ProjectedType : TypeDelegator
    {
        private readonly Attribute[] added;
        private readonly ConstructorInfo importingConstructor;

        public ProjectedType(Type type, List<PartBuilder> rules) : base(type)
        {
            var declared = type.GetCustomAttributes(false);
            added = rules.SelectMany(rule => rule.TypeAttributes(declared)).ToArray();
            importingConstructor = rules.Select(rule => rule.ImportingConstructor(type)).FirstOrDefault(c => c != null);
        }

        public override object[] GetCustomAttributes(bool inherit) =>
            typeImpl.GetCustomAttributes(inherit).Concat(added).ToArray();

        public override object[] GetCustomAttributes(Type attributeType, bool inherit)
        {
            var found = typeImpl.GetCustomAttributes(attributeType, inherit).Concat(added.Where(attributeType.IsInstanceOfType)).ToList();
            var result = Array.CreateInstance(attributeType, found.Count);
            for (int i = 0; i < found.Count; i++) { result.SetValue(found[i], i); }
            return (object[])result;
        }

        public override bool IsDefined(Type attributeType, bool inherit) =>
            typeImpl.IsDefined(attributeType, inherit) || added.Any(attributeType.IsInstanceOfType);

        public override ConstructorInfo[] GetConstructors(BindingFlags bindingAttr) =>
            typeImpl.GetConstructors(bindingAttr).Select(Project).ToArray();

        protected override ConstructorInfo GetConstructorImpl(BindingFlags bindingAttr, Binder binder, CallingConventions callConvention, Type[] types, ParameterModifier[] modifiers)
        {
            var constructor = typeImpl.GetConstructor(bindingAttr, binder, callConvention, types, modifiers);
            return constructor == null ? null : Project(constructor);
        }

        private ConstructorInfo Project(ConstructorInfo constructor) =>
            importingConstructor != null && constructor.MetadataToken == importingConstructor.MetadataToken ? new ImportingConstructorInfo(constructor) : constructor;
    }

    /// <summary>A constructor that the rules mark as the importing one.</summary>
    internal class ImportingConstructorInfo : ConstructorInfo
    {
        private readonly ConstructorInfo inner;
        private readonly Attribute marker = new ImportingConstructorAttribute();

        public ImportingConstructorInfo(ConstructorInfo inner)
        {
            this.inner = inner;
        }

        public override MethodAttributes Attributes => inner.Attributes;
        public override RuntimeMethodHandle MethodHandle => inner.MethodHandle;
        public override Type DeclaringType => inner.DeclaringType;
        public override string Name => inner.Name;
        public override Type ReflectedType => inner.ReflectedType;
        public override int MetadataToken => inner.MetadataToken;
        public override Module Module => inner.Module;
        public override CallingConventions CallingConvention => inner.CallingConvention;

        public override object[] GetCustomAttributes(bool inherit) => inner.GetCustomAttributes(inherit).Concat(new[] { marker }).ToArray();

        public override object[] GetCustomAttributes(Type attributeType, bool inherit) =>
            attributeType.IsInstanceOfType(marker) ? new[] { marker } : inner.GetCustomAttributes(attributeType, inherit);

        public override bool IsDefined(Type attributeType, bool inherit) => attributeType.IsInstanceOfType(marker) || inner.IsDefined(attributeType, inherit);

        public override MethodImplAttributes GetMethodImplementationFlags() => inner.GetMethodImplementationFlags();

        public override ParameterInfo[] GetParameters() => inner.GetParameters();

        public override object Invoke(BindingFlags invokeAttr, Binder binder, object[] parameters, CultureInfo culture) =>
            inner.Invoke(invokeAttr, binder, parameters, culture);

        public override object Invoke(object obj, BindingFlags invokeAttr, Binder binder, object[] parameters, CultureInfo culture) =>
            inner.Invoke(obj, invokeAttr, binder, parameters, culture);
    }
}
