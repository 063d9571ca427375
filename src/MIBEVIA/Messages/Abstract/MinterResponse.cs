/*
 * Declares the abstract base for minter responses, which adds a list of signatures to
 * ServiceResponse.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using MIBEVIA.Data;

namespace MIBEVIA.Messages.Abstract
    {
    public abstract class MinterResponse : ServiceResponse
        {
        public List<Signature> Signatures;
        }
    }
