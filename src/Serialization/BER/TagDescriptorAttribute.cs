using System;

namespace Serialization.BER
{
	/// <summary>
	/// Tells how the content of a universal tag reads; tags without it are binary.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field)]
	public class TagDescriptorAttribute : Attribute
	{
		public TagDataFormat EncodeAs { get; set; }
	}
}
