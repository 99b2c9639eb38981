/*
 * Wraps one engine module assembly together with its dependency references and a strippable flag.
 * It resolves those references to other registered modules through the link context's engine
 * stripping registry, and fails on any reference that is not registered.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Mono.Cecil;

namespace AlreTro.EngineStripping
{
	public class EngineModule
	{
		private readonly AssemblyDefinition _assembly;
		private readonly ReadOnlyCollection<AssemblyNameReference> _references;
		private readonly bool _strippable;

		public EngineModule(AssemblyDefinition assembly, IEnumerable<AssemblyNameReference> references, bool strippable)
		{
			_assembly = assembly;
			// A null list becomes an empty read-only list. Otherwise ToList makes a copy, so later
			// changes to the caller's sequence don't show here.
			_references = references == null
				? new ReadOnlyCollection<AssemblyNameReference>(new List<AssemblyNameReference>())
				: references.ToList().AsReadOnly();
			_strippable = strippable;
		}

		public AssemblyDefinition Assembly
		{
			get { return _assembly; }
		}

		public ReadOnlyCollection<AssemblyNameReference> AssemblyReferences
		{
			get { return _references; }
		}

		public bool Strippable
		{
			get { return _strippable; }
		}

		public IEnumerable<EngineModule> ResolvedReferences(UnityLinkContext context)
		{
			foreach (var reference in AssemblyReferences)
			{
				var module = context.EngineStripping.Resolve(reference);
				// Because this method is an iterator, the exception is raised while the caller
				// enumerates the results, not when the method is called.
				if (module == null)
					throw new AssemblyResolutionException(reference);
				yield return module;
			}
		}

		public override string ToString()
		{
			return "EngineModule : " + _assembly.Name.Name;
		}
	}
}
