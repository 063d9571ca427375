/*
 * Result of a management query, assembled through chained With methods that each return the same
 * instance. The lists stay null until something is added. WithRecordSet skips a null record set,
 * and WithErrorMessage keeps the earlier message when given null.
 */
using System.Collections.Generic;
using MIF.Abstract;
using MIF.Data;

namespace MIF
{
	public class MIResult : MIPDU
	{
		public string ContainerPath;

		public string ErrorMessage;

		public string Origin;

		public List<MIRecordSet> RecordSets;

		public List<MIResult> Results;

		public MIQuery OriginalQuery;

		public MIResult()
		{
		}

		public MIResult WithRecordSet(MIRecordSet rs)
		{
            if (rs != null)
            {
                RecordSets = RecordSets ?? new List<MIRecordSet>();
                RecordSets.Add(rs);
            }
            return this;
		}

        public MIResult WithErrorMessage(string message)
        {
            ErrorMessage = message ?? ErrorMessage;
            return this;
        }

        public MIResult WithNestedResult(MIResult sourceresult)
        {
            Results = Results ?? new List<MIResult>();
            Results.Add(sourceresult);
            return this;
        }

        public MIResult WithNestedResults(IEnumerable<MIResult> sourceresults)
        {
            Results = Results ?? new List<MIResult>();
            Results.AddRange(sourceresults);
            return this; 
        }
	}
}
