using MIBEVIA.Data;

namespace MIBEVIA.Services
{
    /// <summary>
    /// What a validation procedure needs of its context: the bailment rule and the balance.
    /// </summary>
    public interface IAccountValidationContext
    {
        bool AllowBailment { get; }
        void Add(Amount amount, int factor);
    }
}
