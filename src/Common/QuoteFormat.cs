namespace Common
{
    public enum QuoteFormat
    {
        /// <summary>
        /// 'text', a quote inside doubled: 'it''s'.
        /// </summary>
        SingleQuoteEscapeDuplicate
    }
}
