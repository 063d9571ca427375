/*
 * Result record of public fields without logic. Elements is an untyped object list and Infos a
 * list of NotificationIndication; both stay null until assigned.
 */
using System;
using System.Collections.Generic;
using CFS.Commands.Database.Parameters;

namespace Applications.Chat.Data
{
    public class UriInfoResult
    {
        public String URI;
        public String SiteName;
        public String SiteURI;
        public String BaseURI;
        public String Title;
        public String Description;
        public String ImageURI;
        public String PublicationURI;
        public String IconRID;
        public String ManifestKind;
        public List<Object> Elements;
        public List<NotificationIndication> Infos;
    }
}
