namespace MIBEVIA.Data
    {
    /// <summary>
    /// Who signs a block and for what. The number goes into the signed content and into the DER
    /// signature, so the values are fixed.
    /// </summary>
    public enum SignatureKind
        {
        Account = 1,
        Validator = 2,
        MinterCoin = 3,
        MinterTransition = 4,
        MinterAccountRegistration = 5,
        }
    }
