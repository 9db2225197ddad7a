// A small stand-in for the Envelop IoC container library, written from its callers here
// (007's KernelModule and the program's bootstrapper): bindings, constructor injection,
// arrays of every binding of a service, auto-wired concrete classes and singletons.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Envelop
{
	/// <summary>
	/// Resolves a type as: a bound service -> its implementation (Get needs exactly one, GetAll takes all);
	/// T[] or IEnumerable&lt;T&gt; -> every implementation bound to T, in binding order; an unbound concrete
	/// class -> created by its public constructor with the most parameters that can all be resolved.
	/// </summary>
	public class Kernel
	{
		private readonly object _sync = new object();
		private readonly List<Binding> _bindings = new List<Binding>();
		private readonly Dictionary<Type, object> _singletons = new Dictionary<Type, object>();
		private readonly List<Type> _chain = new List<Type>();

		public Binding Bind<T>()
		{
			return Bind(typeof(T), typeof(T));
		}

		public Binding Bind(Type service, Type implementation)
		{
			if (service == null)
				throw new ArgumentNullException(nameof(service));
			CheckImplementation(service, implementation);
			var binding = new Binding(this, service, implementation);
			lock (_sync)
				_bindings.Add(binding);
			return binding;
		}

		internal void AddSingleton(object instance)
		{
			lock (_sync)
				_singletons[instance.GetType()] = instance;
		}

		public void Load(params Module[] modules)
		{
			foreach (var module in modules)
				module.LoadInto(this);
		}

		public T Get<T>()
		{
			return (T)Get(typeof(T));
		}

		public object Get(Type type)
		{
			lock (_sync)
				return Resolve(type);
		}

		public T[] GetAll<T>()
		{
			return (T[])GetAll(typeof(T));
		}

		/// <summary>
		/// Every implementation bound to the service, as a service[]; empty when none is bound.
		/// </summary>
		public Array GetAll(Type service)
		{
			lock (_sync)
			{
				var targets = Targets(service);
				var result = Array.CreateInstance(service, targets.Count);
				for (var i = 0; i < targets.Count; i++)
					result.SetValue(Create(targets[i].Implementation, targets[i].IsSingleton), i);
				return result;
			}
		}

		internal static void CheckImplementation(Type service, Type implementation)
		{
			if (implementation == null)
				throw new ArgumentNullException(nameof(implementation));
			if (!service.IsAssignableFrom(implementation))
				throw new ArgumentException($"{implementation.FullName} does not implement {service.FullName}.");
		}

		// One entry per implementation bound to the service; a repeated binding (say a module and an
		// assembly scan binding the same pair) counts once and is a singleton if either one is.
		private List<(Type Implementation, bool IsSingleton)> Targets(Type service)
		{
			return _bindings.Where(b => b.Service == service)
				.GroupBy(b => b.Implementation)
				.Select(g => (g.Key, g.Any(b => b.IsSingleton)))
				.ToList();
		}

		private object Resolve(Type type)
		{
			var targets = Targets(type);
			if (targets.Count == 1)
				return Create(targets[0].Implementation, targets[0].IsSingleton);
			if (targets.Count > 1)
				throw new InvalidOperationException($"{type.FullName} has {targets.Count} bindings ("
					+ string.Join(", ", targets.Select(t => t.Implementation.Name)) + "); ask for an array of it instead.");
			var element = ElementType(type);
			if (element != null)
				return GetAll(element);
			if (!IsCreatable(type))
				throw new InvalidOperationException($"No binding for {type.FullName}" + ChainText());
			// An unbound class that is the implementation of a singleton binding shares that instance.
			var singleton = _bindings.Any(b => b.Implementation == type && b.IsSingleton);
			return Create(type, singleton);
		}

		private object Create(Type implementation, bool singleton)
		{
			object instance;
			if (singleton && _singletons.TryGetValue(implementation, out instance))
				return instance;
			if (_chain.Contains(implementation))
				throw new InvalidOperationException("Circular dependency: "
					+ string.Join(" -> ", _chain.SkipWhile(t => t != implementation).Concat(new[] { implementation }).Select(t => t.Name)));
			if (!IsCreatable(implementation))
				throw new InvalidOperationException($"{implementation.FullName} cannot be created (not a concrete class)" + ChainText());

			_chain.Add(implementation);
			try
			{
				var constructor = PickConstructor(implementation);
				var arguments = constructor.GetParameters().Select(p => Resolve(p.ParameterType)).ToArray();
				try
				{
					instance = constructor.Invoke(arguments);
				}
				catch (TargetInvocationException e)
				{
					throw new InvalidOperationException($"The constructor of {implementation.FullName} failed: {e.InnerException.Message}", e.InnerException);
				}
			}
			finally
			{
				_chain.RemoveAt(_chain.Count - 1);
			}
			if (singleton)
				_singletons[implementation] = instance;
			return instance;
		}

		private ConstructorInfo PickConstructor(Type type)
		{
			var constructors = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).ToList();
			var chosen = constructors.FirstOrDefault(c => c.GetParameters().All(p => CanResolve(p.ParameterType, new HashSet<Type> { type })));
			if (chosen != null)
				return chosen;
			if (constructors.Count == 0)
				throw new InvalidOperationException($"{type.FullName} has no public constructor" + ChainText());
			var missing = constructors[0].GetParameters().Select(p => p.ParameterType)
				.Where(t => !CanResolve(t, new HashSet<Type> { type })).Select(t => t.Name);
			throw new InvalidOperationException($"No public constructor of {type.FullName} can be satisfied; "
				+ "the largest lacks " + string.Join(", ", missing) + ChainText());
		}

		private bool CanResolve(Type type, HashSet<Type> visiting)
		{
			if (_bindings.Any(b => b.Service == type) || ElementType(type) != null)
				return true;
			if (!IsCreatable(type))
				return false;
			// A type already being checked is left to Create, which names the cycle.
			if (!visiting.Add(type))
				return true;
			var result = type.GetConstructors().Any(c => c.GetParameters().All(p => CanResolve(p.ParameterType, visiting)));
			visiting.Remove(type);
			return result;
		}

		private static bool IsCreatable(Type type)
		{
			return type.IsClass && !type.IsAbstract && !type.ContainsGenericParameters
				&& type != typeof(string) && !typeof(Delegate).IsAssignableFrom(type);
		}

		// The element type of T[] or IEnumerable<T>, else null.
		private static Type ElementType(Type type)
		{
			if (type.IsArray && type.GetArrayRank() == 1)
				return type.GetElementType();
			if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>))
				return type.GetGenericArguments()[0];
			return null;
		}

		private string ChainText()
		{
			return _chain.Count == 0 ? "." : " (resolving " + string.Join(" -> ", _chain.Select(t => t.Name)) + ").";
		}
	}
}
