/*
 * Groups what a signature carries: kind, signer's public key, algorithm, timestamp, account
 * selector and the verification bytes.
 */
using System;
using System.Security.Cryptography;
using MIBEVIA.Data.Abstract;

namespace MIBEVIA.Data
    {
    public class Signature
        {
        public SignatureKind Kind;
        public CredentialData SignerPublicKey;
        public object SignatureAlgorithm;
        public DateTime Timestamp;
        public byte[] AccountSelector;
        public byte[] VerifyData;
        }
    }
