using Common;
using System;
using System.Xml;

namespace Applications.Chat.Manifest
{
    class ManifestTemplateXmlDocument : XmlDocument
    {
        private ManifestTemplateXmlDocument()
        {
        }
        /// <summary>
        /// Any failure while opening the resource, not only a missing one, is reported as false.
        /// </summary>
        public static bool TemplateExists(string template)
        {
            bool exists = false;
            try
            { 
                // The stream is opened only to probe for it and is disposed at once.
                using (typeof(ManifestTemplateXmlDocument).Assembly.GetResourceStream(DeriveTemplateResourceName(template)))
                    exists = true;
            }
            catch (Exception)
            {
            }
            return exists;
        }
        public static ManifestTemplateXmlDocument OpenTemplate(string template)
        {
            // A null template is rejected here, before a resource name is built from it.
            if (null == template)
                throw new ArgumentException("E4382-15: manifest template required.");
            string resource = DeriveTemplateResourceName(template);
            var xmload = new ManifestTemplateXmlDocument();
            // Whitespace is not preserved, so formatting in the template resource does not reach
            // saved manifests.
            xmload.PreserveWhitespace = false;
            using (var schema = typeof(ManifestTemplateXmlDocument).Assembly.GetResourceStream(resource))
                xmload.Load(schema);
            return xmload;
        }
        private static string DeriveTemplateResourceName(string template)
        {
            // Template "UserManifest" maps to the resource name "UserManifest.xml".
            return template + ".xml";
        }
    }
}
