using DORLERIA;
using DORLERIA.Converters;
using DORLERIA.Manifest;
using Applications.Chat.Converters;
using Applications.Chat.Data;
using Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
#nullable enable

namespace Applications.Chat.Services
{
    /*a!pssd1 M5161-01: path segment list decorator, splits path segment list in file-name and container-path frames.*/
    public class PathSegmentListDecorator
    {
        DORLERIA.Manifest.IManifestCache Cache { get; }
        public PathSegmentListDecorator /*initializer1 M5161-04: constructor.*/ (IManifestCache /*param1 M5161-05: arguments.*/ manifestcache/*^param1*/)/*^initializer1*/
        {
            Cache = manifestcache ?? throw new ArgumentNullException(nameof(manifestcache));
        }//^constructor.
        /// <summary>
        /// Segment 0 is never decorated. Segment j is looked up with the first j names after
        /// segment 0. For example, segments [r, a, b] give path [a, b]: j=1 looks up [a], and j=2
        /// looks up [a, b] as the last segment. The list is changed in place and returned.
        /// </summary>
        public async Task<ChatPathSegmentList> Decorate(ChatPathSegmentList /*arg1 M5161-06: incoming argument.*/ argument)
        {
            int nseg = argument.Segments.Count;
            string[] path /*a!path1 M5161-09: previous-context segment-list.*/ = argument.Segments.Skip(1).Select(s => s.Name).ToArray()/*^path1*/;
            int j/*a!j2 M5161-08: retrieve context entry.*/ = 1;/*^j2.*/
            while (j < nseg)
            {
                ChatPathSegment cs = argument.Segments[j];
                await DecorateSegment(cs, path.Take(j), j + 1 == nseg);
                j/*a!j1 M5161-08: advance to the next path context.*/ = j + 1;/*^j1.*/
            }//^while.
            return argument;
        }//^Decorate.
        private async Task<ChatPathSegment> /*a!fcn1 M5161-10: retrieve context.*/ DecorateSegment/*^fcn1*/(ChatPathSegment /*param1 M5161-13: arguments.*/ segment, IEnumerable<string> path, bool last)
        {
            string? dname = null, iconrid = null;
            // A null entry or manifest falls back to the segment name and a file or directory
            // icon.
            IManifestEntry /*a!entry1 M5161-12: retrieve entry corresponding to path given.*/ entry/*^entry1*/ = await Cache.GetEntry(path);
            if (entry != null) {
                IPublicationManifest? manifest = entry.Manifest;
                if (manifest != null) {
                    dname = manifest.DisplayName;
                    iconrid = ContentTypeSelector.GetIconFromManifestKind(manifest.ManifestKindText);
                }//^if.
            }//^if.
            dname = dname ?? segment.Name;
            // Names longer than 24 characters keep their first 10 and last 10 characters joined by
            // " .. ". For example, a 30-character name becomes 24 characters, and a name of
            // exactly 24 is kept as is.
            if (24 < dname.Length/*R5164-06 +16*/) {
                dname = dname[0..10] + " .. " + dname[^10..];
            }//^if.
            // Without a manifest icon, only the last segment is shown as a file; all others are
            // shown as directories.
            iconrid = iconrid ?? ContentTypeSelector.GetIconResource(last ? DORLERIA.Changes.Template.file : DORLERIA.Changes.Template.directory, segment.Name);
            segment.DisplayName = dname;
            segment.IconRID = iconrid;
            return segment;
        }//^DecorateSegment.
    }//^PathSegmentListDecorator.
}//^Applications.Chat.Services.
