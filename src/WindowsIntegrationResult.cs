/*
 * Carries whether an integration step succeeded and a message describing it.
 */
namespace BrariVo;

public sealed record WindowsIntegrationResult(bool Success, string Message);
