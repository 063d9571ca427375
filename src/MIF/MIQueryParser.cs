/*
 * Builds MIQuery objects whose Path is a list of segments, either from a slash-separated string or
 * from ready segments or names. A null, empty or whitespace string gives an empty path, and "/a"
 * splits into an empty segment followed by "a".
 */
using Common;
using MIF.Data;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MIF
{
    public class MIQueryParser
    {
        public static MIQuery Parse(string text) => new MIQuery()
        {
            Path = ParsePath(text).ToList()
        };

        public static MIQuery FromSegments(IEnumerable<MISegment> segments) => new MIQuery()
        {
            Path = segments.ToList()
        };

        public static MIQuery FromSegments(IEnumerable<string> names) => new MIQuery()
        {
            Path = names.Select(e=>new MISegment(){Name = e}).ToList()
        };

        static IEnumerable<MISegment> ParsePath(string text) =>
            string.IsNullOrWhiteSpace(text) ?
            Array.Empty<MISegment>() : text.Split('/').Select(p => new MISegment(p));
    }
}
