using System.Collections.Generic;
using MIF.Abstract;
using MIF.Data;

namespace MIF
{
	/// <summary>
	/// Query format of management identifiers.
	/// </summary>
	public class MIQuery : MIPDU
	{
		/// <summary>
		/// The path of nodes that need to be dereferenced.
		/// </summary>
		public List<MISegment>	Path;

		public int Fetch;

		public int Offset;

		public string Filter;

		public MIQuery()
		{
		}

		/// <summary>
		/// Creates the path on first use and returns this so calls can be chained.
		/// </summary>
		public MIQuery WithSegment(string name)
        {
            Path = Path ?? new List<MISegment>();
            Path.Add(new MISegment(name));
            return this;
        }
	}
}
