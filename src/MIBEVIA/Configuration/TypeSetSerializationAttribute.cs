using System;

namespace MIBEVIA.Configuration
{
	/// <summary>
	/// Names the serializer profile of a type set: a nested type set and its profile, or the
	/// profile and encoding of the set itself. Nothing reads it: the S4450 serializers encode
	/// every type set alike.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public class TypeSetSerializationAttribute : Attribute
	{
		public TypeSetSerializationAttribute(Type typeset, VXSerializerProfiles profile)
		{
		}

		public TypeSetSerializationAttribute(VXSerializerProfiles profile, VXSerializerEncoding encoding)
		{
		}
	}

	public enum VXSerializerProfiles
	{
		AccountBook,
		SLiP,
	}

	public enum VXSerializerEncoding
	{
		DER,
	}
}
