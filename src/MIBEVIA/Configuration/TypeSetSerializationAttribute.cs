using System;

namespace MIBEVIA.Configuration
{
	/// <summary>
	/// Names the serializer profile of a type set: a nested type set and its profile, or the
	/// profile and encoding of the set itself.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public class TypeSetSerializationAttribute : Attribute
	{
		public Type TypeSet { get; }
		public VXSerializerProfiles Profile { get; }
		public VXSerializerEncoding Encoding { get; }

		public TypeSetSerializationAttribute(Type typeset, VXSerializerProfiles profile)
		{
			TypeSet = typeset;
			Profile = profile;
		}

		public TypeSetSerializationAttribute(VXSerializerProfiles profile, VXSerializerEncoding encoding)
		{
			Profile = profile;
			Encoding = encoding;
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
