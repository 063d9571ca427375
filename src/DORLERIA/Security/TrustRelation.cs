namespace DORLERIA.Security
{
    public enum TrustRelation
    {
        /// <summary>
        /// User is the only relation a trust lookup can name.
        /// </summary>
        User
    }
}
