using System;

namespace CyveNor.Data
{
	/// <summary>
	/// Marks an enum whose values are stored in the database as their char value
	/// </summary>
	[AttributeUsage(AttributeTargets.Enum)]
	public class CharEnumAttribute : Attribute
	{
		public bool Name { get; set; } = true;
	}
}
