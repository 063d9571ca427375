/*
 * Abstract holder of the public fields that the bucket subclasses inherit, with no logic. String
 * fields stay null and DateTime fields stay DateTime.MinValue until a producer sets them.
 */
using System;
using DORLERIA.Publications;

namespace Applications.Chat.Data.Abstract
{
    public abstract class DashboardBucket
    {

        public String URI;
        public DateTime FirstSeen;
        public DateTime LastAccess;
        public DateTime PublicationDate;
        public String FileName;
        public String DisplayName;
        public String Description;
        public String ContentSummary;
        public String Author;
        public String Kind;
        public String IconRID;
        public String LogoURI;
        public String MainContentURI;
        public String ManifestKind;
    }
}
