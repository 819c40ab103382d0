/*
 * Outcome of a gateway login check. Ok fixes the success message, status 200 and category None;
 * Fail takes the message and category, with technical detail and status code optional because
 * failures before any response have no HTTP status.
 */
namespace EvraVio.Setup.Core.Contracts;

public enum LoginValidationErrorCategory
{
    None = 0,
    Unauthorized = 1,
    Timeout = 2,
    TlsOrCertificate = 3,
    Network = 4,
    UnexpectedResponse = 5,
    Unknown = 6
}

public sealed record LoginValidationResult(
    bool Success,
    string UserMessage,
    string? TechnicalMessage,
    int? StatusCode,
    LoginValidationErrorCategory Category)
{
    public static LoginValidationResult Ok()
        => new(true, "Login validado com sucesso.", null, 200, LoginValidationErrorCategory.None);

    public static LoginValidationResult Fail(
        string userMessage,
        LoginValidationErrorCategory category,
        string? technicalMessage = null,
        int? statusCode = null)
        => new(false, userMessage, technicalMessage, statusCode, category);
}
