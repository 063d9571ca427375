/*
 * Defines SchemeManifestException; its message constructor takes an optional inner exception,
 * which defaults to null.
 */
using System;

namespace MIBEVIA.Exceptions
    {
    public class SchemeManifestException : System.Exception
        {
        public SchemeManifestException()
            {
            }

        public SchemeManifestException(string message, System.Exception inner = null)
            : base(message, inner)
            {
            }
        }
    }
