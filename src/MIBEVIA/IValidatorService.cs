using MIBEVIA.Messages;

namespace MIBEVIA
{
    /// <summary>
    /// A validator: checks an account's blocks and signs the last one with the final balance.
    /// </summary>
    public interface IValidatorService
    {
        Task<ValidationResponse> Validate(ValidationRequest request);
    }
}
