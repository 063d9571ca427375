/*
 * A validator's response, carrying only a list of signatures.
 */
using System.Collections.Generic;
using MIBEVIA.Data;
using MIBEVIA.Messages.Abstract;

namespace MIBEVIA.Messages
    {
    public class ValidationResponse : ServiceResponse
        {
        public List<Signature> Signatures;
        }
    }
