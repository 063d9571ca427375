/*
 * Holds a block's Previous reference, Sequence and lists of records, signatures and attributes;
 * each With method creates its list on first use and returns the same block so calls chain.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using MIBEVIA.Data.Abstract;

namespace MIBEVIA.Data
    {
    public class Block
        {
        public byte[] Previous;
        public long Sequence;
        public List<Record> Records;
        public List<Signature> Signatures;
        public List<object> Attributes;

        public Block WithRecord(Record record)
            {
            Records = Records ?? new List<Record>();
            Records.Add(record);
            return this;
            }
        public Block WithSignature(Signature signature)
            => WithSignatures(new[] { signature });
        public Block WithSignatures(IEnumerable<Signature> signatures)
            {
            // Null or empty input leaves Signatures untouched, so it may stay null.
            if (signatures?.Any() ?? false)
                {
                Signatures = Signatures ?? new List<Signature>();
                Signatures.AddRange(signatures);
                }
            return this;
            }
        public Block WithAttribute(object attribute)
            {
            Attributes = Attributes ?? new List<object>();
            Attributes.Add(attribute);
            return this;
            }
        /// <summary>
        /// The index counts only attributes of type T: with "a", an Amount, "b",
        /// GetAttribute&lt;string&gt;(1) gives "b"; null when there are too few.
        /// </summary>
        public T GetAttribute<T>(int index = 0)
            where T : class
            => Attributes?.OfType<T>()?.Skip(index)?.FirstOrDefault();
        }
    }
