/*
 * Loads manifest templates stored as resources in this assembly, each named by its template name
 * plus ".xml". TemplateExists probes for the resource, and OpenTemplate loads it into a new
 * document with insignificant whitespace dropped. The private constructor means documents come
 * only from OpenTemplate.
 */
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
        public static bool TemplateExists(string template)
        {
            bool exists = false;
            try
            { 
                // Existence is decided only by whether opening the resource throws; the stream is
                // disposed at once and any exception counts as "not found".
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
            if (null == template)
                throw new ArgumentException("E4382-15: manifest template required.");
            string resource = DeriveTemplateResourceName(template);
            var document = new ManifestTemplateXmlDocument();
            document.PreserveWhitespace = false;
            using (var stream = typeof(ManifestTemplateXmlDocument).Assembly.GetResourceStream(resource))
                document.Load(stream);
            return document;
        }
        /// <summary>
        /// For example, template "UserManifest" maps to resource "UserManifest.xml".
        /// </summary>
        private static string DeriveTemplateResourceName(string template)
        {
            return template + ".xml";
        }
    }
}
