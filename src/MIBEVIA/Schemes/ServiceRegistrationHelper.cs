/*
 * Converts a credential and service kind into a ServiceRegistrationRequest XML document, and turns
 * a ServiceRegistrationResponse document back into an object. SchemeManager uses both when
 * registering a service.
 */
using Common;
using Common.Stateful;
using System;
using System.Xml;
using System.Net.Http;
using System.Linq.Expressions;
using System.Reflection;
using static Common.StringExtensions;
using static MIBEVIA.Diagnostics.VxSchemeManagerVerboseTraceFlag;
using static MIBEVIA.Diagnostics.VxSchemeManagerEventsTraceFlag;
using MIBEVIA.Exceptions;
using MIBEVIA.Data;
using MIBEVIA.Data.Network;
using MIBEVIA.Data.Services;
using MIBEVIA.Security;
using System.Reflection.Metadata;
using MIBEVIA.Converters;
using Common.Collections;
using System.Xml.Serialization;

namespace MIBEVIA.Schemes
{
    public static class ServiceRegistrationHelper
    {
        public static XmlDocument CreateServiceRegistrationRequest(ICredential credential, ServiceKind kind)
        {
            // Gathers the request data, including the local machine name and entry assembly name,
            // then delegates to the overload below.
            var request = new ServiceRegistrationRequest {
                Credential = credential.ToBase64(),
                Kind = kind, 
                MachineName = Environment.MachineName, 
                ProgramAssemblyName = Assembly.GetEntryAssembly().GetName().FullName };
            return CreateServiceRegistrationRequest(credential, request);
        }
        public static XmlDocument CreateServiceRegistrationRequest(ICredential credential, ServiceRegistrationRequest request)
        {
            var dom = new XmlDocument();
            // The root carries Kind and, when known, MachineName. Its one Certificate child holds
            // the base64 credential.
            XmlElement root = dom.CreateElement("ServiceRegistrationRequest", SchemeManager.NamespaceURI);
            root.SetAttribute("Kind", request.Kind.ToString());
            if (request.MachineName != null) root.SetAttribute("MachineName", request.MachineName);
            dom.AppendChild(root);
            XmlElement cert = dom.CreateElement("Certificate", SchemeManager.NamespaceURI);
            cert.InnerText = credential.ToBase64();
            root.AppendChild(cert);
            return dom;
        }
        public static ServiceRegistrationResponse ParseServiceRegistrationResponse(XmlDocument dom)
        {
            // Never throws: any failure yields Disposition Unknown with the exception in Error.
            var response = new ServiceRegistrationResponse();
            try
            {
                XmlElement root = dom.DocumentElement;
                // The root must be ServiceRegistrationResponse in the scheme namespace; otherwise
                // nothing else is read.
                if (root == null || root.NamespaceURI != SchemeManager.NamespaceURI || root.LocalName != "ServiceRegistrationResponse") throw new ApplicationException("E5085-20: VXSR response invalid.");
                var dispstr = root.GetAttribute("Disposition");
                // Enum.TryParse also accepts numeric text, so "1" maps to whichever
                // ServiceDisposition member has that value.
                if (Enum.TryParse(dispstr, out ServiceDisposition disp)) response.Disposition = disp;
                else throw new ApplicationException("E5085-16: VXSR response bad disposition.");
                // DateTime.TryParse uses the current culture, which covers the "O" format
                // BuildServiceResponse writes.
                if (DateTime.TryParse(root.GetAttribute("ExpirationTime"), out var exptime)) response.ExpirationTime = exptime;
                else throw new ApplicationException("E5085-21: VXSR response bad expiration time."); 
            }
            catch (Exception x)
            {
                // Overwrites a disposition that was parsed before a later check failed.
                response.Disposition = ServiceDisposition.Unknown;
                response.Error = x;
            }
            return response;
        }
    }
}
