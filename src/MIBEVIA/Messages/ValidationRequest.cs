/*
 * A request carrying blocks, a balance as amounts and signatures, sent to a validator by
 * ValidatorProxy.Validate.
 */
using System.Collections.Generic;
using MIBEVIA.Data;
using MIBEVIA.Messages.Abstract;

namespace MIBEVIA.Messages
    {
    public class ValidationRequest : ServiceRequest
        {
        public List<Block> Blocks;
        public List<Amount> Balance;
        public List<Signature> Signatures;
        }
    }
