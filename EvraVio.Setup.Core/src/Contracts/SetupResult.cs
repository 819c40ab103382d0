/*
 * Outcome of an apply: Ok carries warnings and no errors, and Fail carries errors and no warnings.
 */
namespace EvraVio.Setup.Core.Contracts;

public sealed record SetupResult(
    bool Success,
    IReadOnlyList<string> Errors,
    IReadOnlyList<string> Warnings)
{
    public static SetupResult Ok(params string[] warnings)
        => new(true, Array.Empty<string>(), warnings);

    public static SetupResult Fail(params string[] errors)
        => new(false, errors, Array.Empty<string>());
}
