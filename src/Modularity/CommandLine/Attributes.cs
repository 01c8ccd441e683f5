using System;

namespace Modest.CommandLine
{
	/// <summary>
	/// Marks a property as a command-line option; a null name marks the positional files.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class ParameterAttribute : Attribute
	{
		/// <summary>Creates the attribute for the option "--name".</summary>
		public ParameterAttribute(string name)
		{
			Name = name;
		}

		/// <summary>The long name, or null for the positional files.</summary>
		public string Name { get; }
		/// <summary>What the value is called in the usage text.</summary>
		public string Placeholder { get; set; }
		/// <summary>The short name, used as "-S".</summary>
		public string Shortcut { get; set; }
		/// <summary>Whether the option may be given more than once.</summary>
		public bool AllowMultipleValues { get; set; }
	}

	/// <summary>
	/// Marks a Guid option whose value is an input toolchain's name, stored as its id.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class InputToolchainAttribute : Attribute
	{
	}
}
