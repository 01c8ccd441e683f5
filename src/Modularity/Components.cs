using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Modest
{
	/// <summary>
	/// A component that can be found by its id (in namespace Modest, where it does not clash with
	/// System.ComponentModel.IComponent).
	/// </summary>
	public interface IComponent
	{
		/// <summary>The component's id.</summary>
		Guid Id { get; }
		/// <summary>The component's display name.</summary>
		string Name { get; }
	}
}

namespace Modest.Modularity
{

	/// <summary>
	/// Thrown when a required component is not loaded.
	/// </summary>
	public sealed class MissingComponentException : Exception
	{
		/// <summary>Creates the exception for the missing component.</summary>
		public MissingComponentException(Guid componentId) : base("Missing component " + componentId + ".")
		{
			ComponentId = componentId;
		}

		/// <summary>The id of the missing component.</summary>
		public Guid ComponentId { get; }
	}

	/// <summary>
	/// The repository of loaded components.
	/// </summary>
	public sealed class Components : IEnumerable<IComponent>
	{
		readonly Dictionary<Guid, IComponent> components = new Dictionary<Guid, IComponent>();

		/// <summary>The single repository.</summary>
		public static Components Instance { get; } = new Components();

		/// <summary>Loads the components of a plug-in file beside the program; a file that is not installed is skipped.</summary>
		public void LoadPlugin(string fileName)
		{
			if (File.Exists(Path.Combine(AppContext.BaseDirectory, fileName)))
				LoadPlugin(Assembly.Load(Path.GetFileNameWithoutExtension(fileName)));
		}

		/// <summary>Loads the components an assembly exports.</summary>
		public void LoadPlugin(Assembly assembly)
		{
			lock (components)
				using (var container = new CompositionContainer(new AssemblyCatalog(assembly)))
					foreach (var component in container.GetExportedValues<IComponent>())
						components[component.Id] = component;
		}

		/// <summary>Gets a loaded component, or throws <see cref="MissingComponentException"/>.</summary>
		public IComponent GetRequired(Guid id)
		{
			lock (components)
				if (components.TryGetValue(id, out var component))
					return component;
			throw new MissingComponentException(id);
		}

		/// <summary>Enumerates the loaded components.</summary>
		public IEnumerator<IComponent> GetEnumerator()
		{
			lock (components)
				return components.Values.ToList().GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
